using System.Globalization;
using System.IO.Compression;
using System.Text;
using GaussianSplat.Data;
using ZstdSharp;

namespace GaussianSplat.Tests;

/// <summary>A splat as the tests write it: centre, colour, opacity and an isotropic size.</summary>
public record struct Splat(float X, float Y, float Z, float R, float G, float B, float Alpha = 0.99f, float Size = 0.02f);

/// <summary>Writes splat scenes as 3DGS binary PLY and as SPZ v2, v3 (gzip) and v4 (zstd), or decoded as SplatData.</summary>
public static class SplatFiles
{
    const float C0 = 0.2820948f;

    /// <summary>The splats as a reader leaves them in SplatData, unturned.</summary>
    public static SplatData Scene(IEnumerable<Splat> splats)
    {
        var list = splats.ToList();
        var data = new SplatData(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            data.Set(i, s.X, s.Y, s.Z, s.Size, s.Size, s.Size, 1, 0, 0, 0, s.R, s.G, s.B, s.Alpha);
        }
        return data;
    }

    /// <summary>A block of n x n x n splats filling the cube from <paramref name="min"/> with edge <paramref name="edge"/>.</summary>
    public static List<Splat> Block(int n, float minX, float minY, float minZ, float edge, float r = 0.8f, float g = 0.3f, float b = 0.2f)
    {
        var splats = new List<Splat>();
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                for (int k = 0; k < n; k++)
                    splats.Add(new Splat(minX + edge * i / (n - 1), minY + edge * j / (n - 1), minZ + edge * k / (n - 1), r, g, b));
        return splats;
    }

    /// <summary>
    /// A z-up scene: a floor of 40 x 40 splats tilted by <paramref name="tiltDegrees"/> about x, a
    /// block standing on it, and three single splats far off.
    /// </summary>
    public static List<Splat> Room(double tiltDegrees)
    {
        double t = tiltDegrees * Math.PI / 180;
        var splats = new List<Splat>();
        for (int i = 0; i < 40; i++)
            for (int j = 0; j < 40; j++)
            {
                double x = -2 + i * 0.1, y = -2 + j * 0.1;
                splats.Add(new Splat((float)x, (float)(y * Math.Cos(t)), (float)(y * Math.Sin(t)), 0.5f, 0.5f, 0.5f));
            }
        foreach (var s in Block(10, -0.5f, -0.5f, 0.2f, 1))
            splats.Add(s with { Y = (float)(s.Y * Math.Cos(t) - s.Z * Math.Sin(t)), Z = (float)(s.Y * Math.Sin(t) + s.Z * Math.Cos(t)) });
        splats.AddRange(Floaters);
        return splats;
    }

    public static readonly Splat[] Floaters =
    {
        new(30, 0, 5, 1, 1, 0), new(0, -30, 10, 0, 1, 1), new(-25, 20, 15, 1, 0, 1),
    };

    /// <summary>Turns z-up points into the y-down axes of a 3DGS PLY file: (x, y, z) -> (x, -z, y).</summary>
    public static List<Splat> YDown(IEnumerable<Splat> splats) => splats.Select(s => s with { Y = -s.Z, Z = s.Y }).ToList();

    /// <summary>Binary little-endian 3DGS PLY; with <paramref name="shDegree"/> the f_rest values are all <paramref name="sh"/>.</summary>
    public static string Ply(string path, IReadOnlyList<Splat> splats, int shDegree = 0, float sh = 0)
    {
        int rest = shDegree switch { 1 => 9, 2 => 24, 3 => 45, _ => 0 };
        var names = new[] { "x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2" }.Concat(Enumerable.Range(0, rest).Select(i => "f_rest_" + i))
            .Concat(new[] { "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" });
        var rows = splats.Select(s =>
        {
            float logSize = MathF.Log(s.Size);
            return new[] { s.X, s.Y, s.Z, (s.R - 0.5f) / C0, (s.G - 0.5f) / C0, (s.B - 0.5f) / C0 }.Concat(Enumerable.Repeat(sh, rest))
                .Concat(new[] { MathF.Log(s.Alpha / (1 - s.Alpha)), logSize, logSize, logSize, 1f, 0f, 0f, 0f }).Select(v => (double)v).ToArray();
        });
        return PlyOf(path, "binary_little_endian", ("vertex", string.Join(", ", names.Select(n => "float " + n)), rows.ToArray()));
    }

    /// <summary>
    /// A PLY file in <paramref name="format"/> ("ascii", "binary_little_endian", "binary_big_endian") with
    /// the given elements; properties read "float x, uchar red", and each row holds one value per property.
    /// </summary>
    public static string PlyOf(string path, string format, params (string Name, string Properties, double[][] Rows)[] elements)
    {
        var types = elements.Select(e => e.Properties.Split(", ").Select(p => p.Split(' ')[0]).ToArray()).ToArray();
        var header = new StringBuilder($"ply\nformat {format} 1.0\n");
        foreach (var e in elements)
            header.Append($"element {e.Name} {e.Rows.Length}\n").Append(string.Concat(e.Properties.Split(", ").Select(p => $"property {p}\n")));
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes(header.Append("end_header\n").ToString()));
        for (int e = 0; e < elements.Length; e++)
            foreach (var row in elements[e].Rows)
            {
                if (format == "ascii") w.Write(Encoding.ASCII.GetBytes(string.Join(" ", row.Select(v => v.ToString(CultureInfo.InvariantCulture))) + "\n"));
                else for (int k = 0; k < row.Length; k++)
                {
                    var bytes = types[e][k] switch
                    {
                        "uchar" => new[] { (byte)row[k] },
                        "short" => BitConverter.GetBytes((short)row[k]),
                        "double" => BitConverter.GetBytes(row[k]),
                        _ => BitConverter.GetBytes((float)row[k]),
                    };
                    if (format == "binary_big_endian") Array.Reverse(bytes);
                    w.Write(bytes);
                }
            }
        return path;
    }

    /// <summary>A plain Stanford mesh PLY: one triangle.</summary>
    public static string MeshPly(string path)
    {
        File.WriteAllText(path, "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\n" +
            "element face 1\nproperty list uchar int vertex_indices\nend_header\n0 0 0\n1 0 0\n0 1 0\n3 0 1 2\n");
        return path;
    }

    /// <summary>SPZ with 12 fractional position bits: v2 and v3 gzip-wrapped, v4 with zstd streams.</summary>
    public static string Spz(string path, IReadOnlyList<Splat> splats, int version)
    {
        int n = splats.Count;
        var positions = new byte[n * 9];
        var alpha = new byte[n];
        var colors = new byte[n * 3];
        var scales = new byte[n * 3];
        var rotations = new byte[n * (version >= 3 ? 4 : 3)];
        for (int i = 0; i < n; i++)
        {
            var s = splats[i];
            float[] p = { s.X, s.Y, s.Z }, c = { s.R, s.G, s.B };
            for (int k = 0; k < 3; k++)
            {
                int fixedPoint = (int)MathF.Round(p[k] * 4096);
                positions[i * 9 + k * 3] = (byte)fixedPoint;
                positions[i * 9 + k * 3 + 1] = (byte)(fixedPoint >> 8);
                positions[i * 9 + k * 3 + 2] = (byte)(fixedPoint >> 16);
                colors[i * 3 + k] = (byte)Math.Clamp(MathF.Round(255 * ((c[k] - 0.5f) / C0 * 0.15f + 0.5f)), 0, 255);
                scales[i * 3 + k] = (byte)Math.Clamp(MathF.Round((MathF.Log(s.Size) + 10) * 16), 0, 255);
            }
            alpha[i] = (byte)MathF.Round(s.Alpha * 255);
            if (version >= 3) BitConverter.GetBytes(3u << 30).CopyTo(rotations, i * 4); // w largest, x y z zero
            else rotations[i * 3] = rotations[i * 3 + 1] = rotations[i * 3 + 2] = 128;
        }
        return SpzOf(path, version, n, 0, positions, alpha, colors, scales, rotations);
    }

    /// <summary>SPZ of raw streams with 12 fractional position bits: v1 to v3 gzip-wrapped, v4 with zstd streams behind a TOC.</summary>
    public static string SpzOf(string path, int version, int count, int shDegree, params byte[][] streams)
    {
        var header = new byte[version >= 4 ? 32 : 16];
        BitConverter.GetBytes(0x5053474Eu).CopyTo(header, 0);
        BitConverter.GetBytes((uint)version).CopyTo(header, 4);
        BitConverter.GetBytes((uint)count).CopyTo(header, 8);
        header[12] = (byte)shDegree;
        header[13] = 12;
        if (version < 4)
        {
            using var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest);
            gz.Write(header);
            foreach (var stream in streams) gz.Write(stream);
            return path;
        }
        header[15] = (byte)streams.Length;
        BitConverter.GetBytes(32u).CopyTo(header, 16);
        using var compressor = new Compressor();
        var packed = streams.Select(s => compressor.Wrap(s).ToArray()).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write(header);
        for (int i = 0; i < streams.Length; i++) { w.Write((ulong)packed[i].Length); w.Write((ulong)streams[i].Length); }
        foreach (var p in packed) w.Write(p);
        return path;
    }
}

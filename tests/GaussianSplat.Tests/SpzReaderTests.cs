using GaussianSplat.Data;
using GaussianSplat.IO;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The SPZ rules the import rests on: each version's layout, missing SH and truncation.</summary>
public class SpzReaderTests
{
    /// <summary>
    /// The streams of two splats at (1.5, -2, 0.25), coloured (255, 128, 0) at alpha 128 and 255, scaled
    /// (1, e^-2, e^-2) and turned a quarter about z; with SH, degree 1 bytes 100, 103, 106, ...
    /// </summary>
    private static byte[][] Streams(int version, bool sh)
    {
        byte[] Twice(params byte[] bytes) => bytes.Concat(bytes).ToArray();
        var positions = version == 1
            ? new[] { 1.5f, -2, 0.25f }.SelectMany(v => BitConverter.GetBytes((Half)v)).ToArray()
            : new[] { 6144, -8192, 1024 }.SelectMany(v => BitConverter.GetBytes(v).Take(3)).ToArray();
        // v1 and v2 keep x, y, z as bytes around 127.5; v3 on keeps w as largest and z = 1/sqrt(2) in the low 10 bits.
        var rotation = version < 3 ? new byte[] { 128, 128, 218 } : BitConverter.GetBytes(3u << 30 | 511);
        var streams = new[] { Twice(positions), new byte[] { 128, 255 }, Twice(255, 128, 0), Twice(160, 128, 128), Twice(rotation) };
        return sh ? streams.Append(Enumerable.Range(0, 18).Select(k => (byte)(100 + 3 * k)).ToArray()).ToArray() : streams;
    }

    private static SplatData Read(int version, byte[][] streams)
    {
        var path = SplatFiles.SpzOf(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".spz"), version, 2, 1, streams);
        try { return SpzReader.Read(path); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void EveryVersionDecodesPositionColourScaleRotationAndSh(int version)
    {
        var data = Read(version, Streams(version, sh: true));

        Assert.Equal(new[] { 1.5f, -2, 0.25f, 1.5f, -2, 0.25f }, data.Positions);
        Assert.Equal(new[] { 0x800080FFu, 0xFF0080FFu }, data.Colors);
        Assert.Equal(Math.Exp(-4), data.Covariances[0], 3);
        Assert.Equal(1, data.Covariances[3], 3);
        Assert.Equal(1, data.ShDegree);
        Assert.Equal(Enumerable.Range(0, 18).Select(k => (sbyte)MathF.Round((100 + 3 * k - 128) / 128f * 127)), data.Sh!);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(4)]
    public void MissingShBytesLeaveDegreeZero(int version)
    {
        var data = Read(version, Streams(version, sh: false));

        Assert.Equal(0, data.ShDegree);
        Assert.Null(data.Sh);
        Assert.Equal(1.5f, data.Positions[3]);
    }

    [Theory]
    [InlineData(2, "SPZ data truncated.")]
    [InlineData(4, "SPZ v4 streams smaller than expected.")]
    public void AShortRotationStreamIsRefused(int version, string message)
    {
        var streams = Streams(version, sh: false);
        streams[4] = streams[4][..^1];

        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Read(version, streams)).Message);
    }
}

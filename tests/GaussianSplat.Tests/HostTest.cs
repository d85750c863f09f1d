using System.IO.Compression;
using GaussianSplat.Doc;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaussianSplat.Tests;

/// <summary>
/// Starts the stand-in host with a settings folder of the test's own, loads the plug-in as example/
/// does, and runs typed commands, returning what they print.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _out = new();
    protected readonly string Folder = Directory.CreateTempSubdirectory("gaussian-splat-").FullName;

    protected HostTest()
    {
        Console.SetOut(_out);
        Start(Folder);
    }

    /// <summary>A new start of the host, reading the settings in <paramref name="settingsFolder"/>.</summary>
    protected static void Start(string settingsFolder)
    {
        StandInHost.Reset();
        StandInHost.SettingsFolder = settingsFolder;
        Assert.True(StandInHost.Load(new GaussianSplatPlugIn()));
    }

    protected string Run(string script)
    {
        _out.GetStringBuilder().Clear();
        RhinoApp.RunScript(script, false);
        return _out.ToString();
    }

    protected string PathOf(string name) => Path.Combine(Folder, name);

    protected static RhinoDoc Doc => RhinoDoc.ActiveDoc!;

    protected static List<SplatProxyObject> Splats => Doc.Objects.OfType<SplatProxyObject>().ToList();

    /// <summary>An n x n x n block of unit size with three far-off single splats, imported unleveled and zoomed to.</summary>
    protected Transform ImportBlock(int n)
    {
        var file = SplatFiles.Ply(PathOf("block.ply"), SplatFiles.YDown(SplatFiles.Block(n, 0, 0, 0, 1).Concat(SplatFiles.Floaters)));
        Run($"-SplatImport \"{file}\" LevelFloor=No Enter Zoom Extents");
        return BoxToWorld(Assert.Single(Splats));
    }

    /// <summary>The Drag from the box's +X face handle to the box's centre, halfway in.</summary>
    protected static string DragXFaceHalfway(Transform box) =>
        $"Drag {Pixel(box * new Point3d(1, 0.5, 0.5))} {Pixel(box * new Point3d(0.5, 0.5, 0.5))}";

    protected static Transform BoxToWorld(SplatProxyObject splat)
    {
        Assert.True(splat.TryGetBoxToWorld(out var boxToWorld));
        return boxToWorld;
    }

    /// <summary>The view pixel of a world point, as the host's Drag and DoubleClick take it.</summary>
    protected static string Pixel(Point3d world)
    {
        var p = Doc.Views.ActiveView.ActiveViewport.WorldToClient(world);
        return $"{(int)Math.Round(p.X)},{(int)Math.Round(p.Y)}";
    }

    /// <summary>Runs the script, which ends in a capture command, and returns the picture's RGBA pixels.</summary>
    protected byte[] Capture(string script = "ViewCaptureToFile")
    {
        var file = PathOf("view.png");
        if (!script.EndsWith("ViewCaptureToFile")) script += " ViewCaptureToFile";
        Run(script + $" \"{file}\"");
        var png = File.ReadAllBytes(file);
        int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        using var z = new ZLibStream(new MemoryStream(png, 41, length), CompressionMode.Decompress);
        var rows = new MemoryStream();
        z.CopyTo(rows);
        var raw = rows.ToArray();
        var rgba = new byte[640 * 480 * 4];
        for (int y = 0; y < 480; y++) Array.Copy(raw, y * (640 * 4 + 1) + 1, rgba, y * 640 * 4, 640 * 4);
        return rgba;
    }

    protected static (int R, int G, int B) At(byte[] rgba, string pixel)
    {
        var xy = pixel.Split(',').Select(int.Parse).ToArray();
        int i = (xy[1] * 640 + xy[0]) * 4;
        return (rgba[i], rgba[i + 1], rgba[i + 2]);
    }

    public void Dispose()
    {
        StandInHost.Reset();
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}

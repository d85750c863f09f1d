using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 10: the splats drawn by the plug-in's own OpenGL renderer, through the opengl32 stand-in.</summary>
public class DisplayTests : HostTest
{
    /// <summary>The stand-in view looks along this direction.</summary>
    private static readonly Vector3d View = new Vector3d(-30, 40, -25) / new Vector3d(-30, 40, -25).Length;

    private static readonly Point3d Red = Point3d.Origin, Green = Red + 3 * View, Blue = new(0, 0, 1.5);

    /// <summary>Whether the pixel of the world point, moved by dx, dy, has about this colour.</summary>
    private static bool Is(byte[] frame, Point3d world, int r, int g, int b, int dx = 0, int dy = 0)
    {
        var xy = Pixel(world).Split(',').Select(int.Parse).ToArray();
        var c = At(frame, $"{xy[0] + dx},{xy[1] + dy}");
        return Math.Abs(c.R - r) < 40 && Math.Abs(c.G - g) < 40 && Math.Abs(c.B - b) < 40;
    }

    private void Import(string name, IEnumerable<Splat> splats, int shDegree = 0)
    {
        var file = SplatFiles.Ply(PathOf(name), SplatFiles.YDown(splats), shDegree, 1.5f);
        Run($"SplatSettings AutoCropOnImport=Off LevelOnImport=Off Enter Import \"{file}\" SelNone Zoom Extents");
    }

    [Fact]
    public void SplatsDrawInTheirColoursNearerOverFartherOrAsPoints()
    {
        // Green stands right behind red as the view sees it; the faint fourth splat keeps the box's
        // outline off the others' centres.
        Import("rgb.ply", new[] { new Splat((float)Red.X, (float)Red.Y, (float)Red.Z, 1, 0, 0, 0.99f, 0.3f),
            new Splat((float)Green.X, (float)Green.Y, (float)Green.Z, 0, 1, 0, 0.99f, 0.3f), new Splat(0, 0, 1.5f, 0, 0, 1, 0.99f, 0.3f),
            new Splat(0.8f, -0.8f, 2.2f, 0.6f, 0.6f, 0.6f, 0.3f, 0.05f) });

        var splats = Capture();
        Assert.True(Is(splats, Red, 255, 0, 0));
        Assert.True(Is(splats, Blue, 0, 0, 255));
        Assert.False(Is(splats, Red, 160, 160, 160, 3, -3));
        Assert.Equal((160, 160, 160), At(splats, "2,2"));
        Assert.Contains("splat rendering available, mode=Splats, scale=1\n", Run("SplatInfo"));

        var points = Capture("SplatSettings Display=Points Enter");
        Assert.True(Is(points, Red, 255, 0, 0));
        Assert.True(Is(points, Red, 160, 160, 160, 3, -3));
    }

    [Fact]
    public void ViewDependentColourFollowsTheMaximumShDegree()
    {
        Import("sh.ply", new[] { new Splat(0, 0, 0, 0.5f, 0.5f, 0.5f, 0.99f, 0.3f) }, shDegree: 1);

        var withSh = At(Capture(), Pixel(Point3d.Origin));
        var without = At(Capture("SplatSettings ViewDependentColor=0 Enter"), Pixel(Point3d.Origin));

        Assert.Equal((128, 128, 128), without);
        Assert.NotEqual(without, withSh);
    }

    [Fact]
    public void HiddenFloatersAreLeftOutAndTheCropHandlesDrawOverTheSplats()
    {
        var floater = new Point3d(4, 0, 0.5);
        Import("floater.ply", SplatFiles.Block(10, 0, 0, 0, 1).Append(new Splat(4, 0, 0.5f, 1, 0, 1, 0.99f, 0.3f)));
        var box = BoxToWorld(Splats[0]);
        Assert.True(Is(Capture(), floater, 255, 0, 255));

        Assert.True(Is(Capture("SelAll SplatCrop Floaters=Hide Enter"), floater, 160, 160, 160));

        var cropping = Capture("SelAll SplatCrop 'ViewCaptureToFile");
        Run("Enter");
        Assert.True(Is(cropping, box * new Point3d(0, 0.5, 0.5), 255, 200, 0));
        // The rotate knob's stem, from the top face's centre towards the knob beyond +X.
        Assert.True(Is(cropping, box * new Point3d(0.9, 0.5, 1.0), 0, 200, 255));
    }
}

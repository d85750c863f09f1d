using GaussianSplat.Data;
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The placement rules the import, SplatLevel and SplatCrop rest on.</summary>
public class PlacementTests
{
    [Fact]
    public void LevelingNeedsAHundredVisibleOpaqueSplats()
    {
        var floor = Enumerable.Range(0, 100).Select(i => new Splat(i % 10, i / 10, 0, 1, 1, 1)).ToList();
        var oneHidden = new byte[100];
        oneHidden[0] = 1;

        Assert.True(Placement.TryLevel(SplatFiles.Scene(floor), null, Transform.Identity, out _, out _));
        Assert.False(Placement.TryLevel(SplatFiles.Scene(floor), oneHidden, Transform.Identity, out _, out _));
        floor[0] = floor[0] with { Alpha = 0.2f };
        Assert.False(Placement.TryLevel(SplatFiles.Scene(floor), null, Transform.Identity, out _, out _));
    }

    [Fact]
    public void TheBoxTrimsTheSameShareFromEachSideAndHoldsTheRest()
    {
        // 199 splats along x in 0..1 and one far out at each end, in a model scaled by 2.
        var line = Enumerable.Range(0, 199).Select(i => new Splat(i / 198f, 0, 0, 1, 1, 1)).Append(new(-50, 0, 0, 1, 1, 1)).Append(new(50, 0, 0, 1, 1, 1));
        var model = Transform.Scale(Point3d.Origin, 2);

        var box = Placement.WorldAlignedBox(SplatFiles.Scene(line), null, model, 0.005);
        Assert.Equal(0, (box * Point3d.Origin).X, 1);
        Assert.Equal(1, (box * new Point3d(1, 0, 0)).X, 1);

        // Three splats are too few to trim: all three stay inside.
        var three = new[] { new Splat(0, 0, 0, 1, 1, 1), new Splat(1, 1, 1, 1, 1, 1), new Splat(2, 2, 2, 1, 1, 1) };
        Assert.True(Placement.WorldAlignedBox(SplatFiles.Scene(three), null, model, 0.005).TryGetInverse(out var localToBox));
        Assert.All(three, s =>
        {
            var p = localToBox * new Point3d(s.X, s.Y, s.Z);
            Assert.True(p.X is > 0 and < 1 && p.Y is > 0 and < 1 && p.Z is > 0 and < 1, p.ToString());
        });
    }
}

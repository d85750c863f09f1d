/*
 * Imports a PLY with leveling at import turned off, runs SplatLevel on all selected objects, and
 * checks its message and the model transform it leaves.
 */
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 5 (SplatLevel).</summary>
public class LevelTests : HostTest
{
    [Fact]
    public void ATiltedFloorEndsOnZZero()
    {
        // Room(10) tilts the floor by 10° about x, and YDown stores it in y-down file axes, so the
        // expected report is a 10.0° tilt.
        var file = SplatFiles.Ply(PathOf("room.ply"), SplatFiles.YDown(SplatFiles.Room(10)));
        Run($"-SplatImport \"{file}\" LevelFloor=No Enter");

        Assert.Contains("room.ply: floor leveled (tilt 10.0°) to the XY plane.", Run("SelAll SplatLevel"));

        var splat = Assert.Single(Splats);
        Assert.True(splat.TryGetModelTransform(out var model));
        var positions = Data.SplatCache.TryGet(splat.SourcePath)!.Data.Positions;
        // The first 1600 positions are Room's 40 x 40 floor grid. The block and the floaters that
        // follow them are not checked.
        for (int i = 0; i < 1600; i++)
            Assert.Equal(0, (model * new Point3d(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2])).Z, 2);
    }

    [Fact]
    public void AShapelessCloudHasNoFloor()
    {
        var random = new Random(7);
        var blob = Enumerable.Range(0, 2000).Select(_ => new Splat(random.NextSingle(), random.NextSingle(), random.NextSingle(), 0.2f, 0.6f, 0.9f));
        var file = SplatFiles.Ply(PathOf("blob.ply"), blob.ToList());
        Run($"-SplatImport \"{file}\" LevelFloor=No Enter");
        Assert.True(Splats[0].TryGetModelTransform(out var before));

        Assert.Contains("blob.ply: no floor found.", Run("SelAll SplatLevel"));
        Assert.True(Splats[0].TryGetModelTransform(out var after));
        Assert.Equal(before, after);
    }
}

/*
 * Calls AutoCrop.Compute directly, with no host running, on scenes built by SplatFiles. Each test
 * reads two things from the result: Hidden, one entry per splat in input order where zero means
 * kept, and the Kept count. Together the tests pin down which splats are kept, that a higher
 * strength hides at least as much as a lower one, and how non-finite centres are handled.
 */
using GaussianSplat.Data;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The floater rule that the auto-crop, the conduit's mask and SplatToPointCloud rest on.</summary>
public class AutoCropTests
{
    [Fact]
    public void TheDenseBlockIsKeptAndFarOffSinglesAreHidden()
    {
        // Block(15, …) gives 15 × 15 × 15 = 3375 splats and comes first, and the floaters are
        // appended after it. The index alone therefore tells a block splat from a floater.
        var result = AutoCrop.Compute(SplatFiles.Scene(SplatFiles.Block(15, 0, 0, 0, 1).Concat(SplatFiles.Floaters)), CropStrength.Medium);

        Assert.Equal(3375, result.Kept);
        // The first 3375 entries are the block, all kept; every later entry is a floater and must
        // be hidden.
        Assert.All(result.Hidden.Take(3375), h => Assert.Equal(0, h));
        Assert.All(result.Hidden.Skip(3375), h => Assert.NotEqual(0, h));
    }

    [Fact]
    public void AHigherStrengthHidesAtLeastWhatALowerOneHides()
    {
        // A block in a thinning halo: the sparser the neighbourhood, the lower the strength that hides it.
        var random = new Random(3);
        // r = 1 + 3·u·v lies in [1, 4) and leans towards 1, so the halo thins outwards. The angle
        // a and b = acos(2w − 1) give a uniform direction on the sphere.
        var halo = Enumerable.Range(0, 600).Select(i =>
        {
            double r = 1 + 3 * random.NextDouble() * random.NextDouble(), a = random.NextDouble() * 2 * Math.PI, b = Math.Acos(2 * random.NextDouble() - 1);
            return new Splat((float)(r * Math.Sin(b) * Math.Cos(a)), (float)(r * Math.Sin(b) * Math.Sin(a)), (float)(r * Math.Cos(b)), 1, 1, 1);
        });
        var data = SplatFiles.Scene(SplatFiles.Block(15, -0.5f, -0.5f, -0.5f, 1).Concat(halo));

        var low = AutoCrop.Compute(data, CropStrength.Low);
        var medium = AutoCrop.Compute(data, CropStrength.Medium);
        var high = AutoCrop.Compute(data, CropStrength.High);

        // Checks nesting for each splat: anything Low hides, Medium hides, and anything Medium
        // hides, High hides.
        for (int i = 0; i < data.Count; i++)
        {
            Assert.True(low.Hidden[i] == 0 || medium.Hidden[i] != 0);
            Assert.True(medium.Hidden[i] == 0 || high.Hidden[i] != 0);
        }
        Assert.True(low.Kept > high.Kept);
        // Running Compute again on the same data gives identical Hidden, so the result is
        // deterministic.
        Assert.Equal(medium.Hidden, AutoCrop.Compute(data, CropStrength.Medium).Hidden);
    }

    [Fact]
    public void NonFiniteAndFarOutCentresAreHiddenAndAScatteredSceneKeepsTheRest()
    {
        // Indices 1 (NaN), 3 (infinity) and 5 (3e38) must be hidden. Indices 0, 2 and 4 lie within
        // 1.2 of the origin.
        var splats = new List<Splat> { new(0, 0, 0, 1, 0, 0), new(float.NaN, 0, 0, 1, 0, 0), new(1.2f, 0, 0, 0, 1, 0),
            new(0, float.PositiveInfinity, 0, 0, 0, 1), new(0, 0, 1.2f, 0, 0, 1), new(3e38f, 0, 0, 1, 1, 1) };

        var result = AutoCrop.Compute(SplatFiles.Scene(splats), CropStrength.High);

        Assert.Equal(new byte[] { 0, 1, 0, 1, 0, 1 }, result.Hidden.Select(h => (byte)(h == 0 ? 0 : 1)));
        Assert.Equal(3, result.Kept);
    }
}

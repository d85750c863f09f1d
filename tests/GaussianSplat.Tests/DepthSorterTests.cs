using GaussianSplat.Render;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The draw order the renderer blends in.</summary>
public class DepthSorterTests
{
    [Fact]
    public void SplatsSortBackToFrontWithNonFiniteOnesFirstAndAPoseIsSortedOnce()
    {
        // The pose is the view matrix's z row: eye z = world z - 10, so z = 1 is the farthest.
        var sorter = new DepthSorter(new[] { 0, 0, 3, float.NaN, 0, 0, 0, 0, 1, 0, 0, 2 }, 4);
        uint[]? order = null;

        sorter.Request(0, 0, 1, -10, synchronous: true);
        Assert.True(sorter.TryGetNewer(0, o => order = o.ToArray()));
        Assert.Equal(new uint[] { 1, 2, 3, 0 }, order);

        // The same pose at another length is not sorted again; a zoom or a turn is.
        sorter.Request(0, 0, 2, -20, synchronous: true);
        Assert.Equal(1, sorter.Version);
        sorter.Request(0, 0, 1, -5, synchronous: true);
        sorter.Request(0, 0, -1, -5, synchronous: true);
        Assert.Equal(3, sorter.Version);
        Assert.True(sorter.TryGetNewer(1, o => order = o.ToArray()));
        Assert.Equal(new uint[] { 0, 3, 2 }, order!.Where(i => i != 1));
    }
}

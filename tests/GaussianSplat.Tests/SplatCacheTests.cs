/*
 * A missing source makes GetOrBeginLoad return null and print one report. Invalidate lets the next
 * lookup report again.
 */
using GaussianSplat.Data;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The cache every redraw asks for its splats.</summary>
public class SplatCacheTests
{
    [Fact]
    public void AMissingFileIsReportedOnceUntilInvalidated()
    {
        var path = SplatCache.Normalize(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ply"));
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is captured to count the reports and is restored in the finally.
        Console.SetOut(output);
        // Split yields one more piece than there are matches.
        int Reports() => output.ToString().Split("source file not found").Length - 1;
        try
        {
            Assert.Null(SplatCache.GetOrBeginLoad(path));
            Assert.Null(SplatCache.GetOrBeginLoad(path));
            Assert.Equal(1, Reports());

            SplatCache.Invalidate(path);
            Assert.Null(SplatCache.GetOrBeginLoad(path));
            Assert.Equal(2, Reports());
        }
        finally { Console.SetOut(console); }
    }
}

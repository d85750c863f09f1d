/*
 * Drives SplatSettings and SplatInfo through the host. Start restarts the host on a folder, so a
 * value counts as saved only if it survives a restart there.
 */
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 1 (plug-in load) and job 6 (SplatSettings).</summary>
public class PlugInTests : HostTest
{
    [Fact]
    public void SavedSettingsComeBackAtTheNextStart()
    {
        Run("SplatSettings SplatScale=0.5 Display=Points Enter");

        // Starting in another folder shows the defaults, so the saved values belong to the test
        // folder rather than to the process.
        Start(PathOf("elsewhere"));
        Assert.Contains("mode=Splats, scale=1", Run("SplatInfo"));
        Start(Folder);
        Assert.Contains("mode=Points, scale=0.5", Run("SplatInfo"));
    }

    [Fact]
    public void AStoredShDegreeAboveThreeLoadsAsThree()
    {
        File.WriteAllText(PathOf("GaussianSplat.settings"), "MaxShDegree=7\n");
        Start(Folder);
        Assert.Contains("ViewDependentColor=3 ", Run("SplatSettings Escape"));
    }

    [Fact]
    public void OptionsApplyAtOnceAndOnlyEnterSavesThem()
    {
        Assert.Contains("scale=0.25", Run("SplatSettings SplatScale=0.25 Escape SplatInfo"));
        Start(Folder);
        Assert.Contains("scale=1", Run("SplatInfo"));

        Run("SplatSettings SplatScale=0.25 Enter");
        Start(Folder);
        Assert.Contains("scale=0.25", Run("SplatInfo"));
    }

    [Fact]
    public void SnapDetailRebuildsTheSnapPatches()
    {
        var file = SplatFiles.Ply(PathOf("dense.ply"), SplatFiles.Block(42, 0, 0, 0, 4));
        Run($"SplatSettings AutoCropOnImport=Off Enter Import \"{file}\"");
        // Reads the number after snapPoints= in the SplatInfo output, up to the next space.
        int SnapPoints() => int.Parse(Run("SplatInfo").Split("snapPoints=")[1].Split(' ')[0]);

        int medium = SnapPoints();
        Run("SplatSettings SnapDetail=Off Enter");
        Assert.Equal(0, SnapPoints());
        Run("SplatSettings SnapDetail=High Enter");
        // High must add points over the count taken right after import, yet it cannot exceed one
        // point per splat of the 42³ block.
        Assert.InRange(SnapPoints(), medium + 1, 42 * 42 * 42);
    }
}

using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 7 (SplatCrop) and job 8 (double-click).</summary>
public class CropTests : HostTest
{
    [Fact]
    public void DraggingTheXFaceHandleHalfwayInHalvesTheBoxAlongX()
    {
        var box = ImportBlock(15);

        // Drag carries two pixels, the +X face handle then the box centre, and Enter commits the
        // change.
        Run($"SelAll SplatCrop {DragXFaceHalfway(box)} Enter");

        var after = BoxToWorld(Splats[0]);
        // The x extent halves, within 3% to allow for whole-pixel drag positions. The origin and
        // the y and z extents stay put.
        Assert.Equal(box.M00 / 2, after.M00, box.M00 * 0.03);
        Assert.Equal(box.M03, after.M03, 1e-6);
        Assert.Equal(box.M11, after.M11, 1e-6);
        Assert.Equal(box.M22, after.M22, 1e-6);
    }

    [Fact]
    public void EachOptionDoesWhatItsNameSays()
    {
        var box = ImportBlock(15);

        // 3,378 is the 3375 block splats plus the three far-off singles that ImportBlock adds.
        Assert.Contains("Auto-crop (Medium) kept 3,375 of 3,378 splats.", Run("SelAll SplatCrop Auto Enter"));
        // Takes the text after the High message and reads its first word as the kept count, with
        // the thousands commas removed.
        var high = Run("SelAll SplatCrop Strength=High Auto Enter").Split("Auto-crop (High) kept ")[1];
        Assert.InRange(int.Parse(high.Split(' ')[0].Replace(",", "")), 0, 3375);
        Assert.Equal(Data.CropStrength.High, Splats[0].Crop.Strength);

        Run("SelAll SplatCrop Floaters=Show Enter");
        Assert.False(Splats[0].Crop.Floaters);

        // A quarter turn about the vertical axis lays the box's x edge along world y.
        Run("SelAll SplatCrop Rotate 90 Enter");
        var turned = BoxToWorld(Splats[0]);
        Assert.Equal(0, turned.M00, 1e-6);
        Assert.Equal(box.M00, turned.M10, 1e-6);

        // Reset fits every splat, the far-off ones included, and shows the floaters.
        Run("SelAll SplatCrop Floaters=Hide Reset Enter");
        var reset = BoxToWorld(Splats[0]);
        Assert.InRange(reset.M00, 55, 60);
        Assert.False(Splats[0].Crop.Floaters);
    }

    [Fact]
    public void EscapeLeavesTheObjectAsItWas()
    {
        var box = ImportBlock(15);
        var id = Splats[0].Id;
        var crop = Splats[0].Crop.ToString();

        // A drag, a strength change and a rotation are all made, then Escape. The object keeps its
        // id and its box, and its crop text is unchanged.
        Run($"SelAll SplatCrop {DragXFaceHalfway(box)} Strength=High Rotate 30 Escape");

        Assert.Equal(id, Splats[0].Id);
        Assert.Equal(box, BoxToWorld(Splats[0]));
        Assert.Equal(crop, Splats[0].Crop.ToString());
    }

    [Fact]
    public void TheCropIsStoredInTextAndReadBackByTheObject()
    {
        ImportBlock(15);

        Run("SelAll SplatCrop Strength=Low Floaters=Hide Enter");

        Assert.Equal(Data.CropStrength.Low, Splats[0].Crop.Strength);
        Assert.True(Splats[0].Crop.Floaters);
        Assert.Contains("crop=[Strength=Low, Floaters=Hide]", Run("SplatInfo"));
        // Text that does not parse leaves the defaults.
        var attributes = Splats[0].Attributes.Duplicate();
        // "Extreme" is not one of the strengths, so the object falls back to Medium and Show.
        attributes.SetUserString("GaussianSplat.Crop", "Strength=Extreme");
        Doc.Objects.ModifyAttributes(Splats[0], attributes, true);
        Assert.Equal("Strength=Medium, Floaters=Show", Splats[0].Crop.ToString());
    }

    [Fact]
    public void DoubleClickOnASelectedSplatsBoxOpensTheCropPrompt()
    {
        var box = ImportBlock(15);
        const string prompt = "Drag a face handle to crop";
        string center = Pixel(box * new Point3d(0.5, 0.5, 0.5));

        // No prompt when nothing is selected, nor at pixel 2,2, which is outside the box. Only a
        // selected box double-clicked at its centre opens the prompt, and Enter then closes it.
        Assert.DoesNotContain(prompt, Run($"SelNone DoubleClick {center}"));
        Assert.DoesNotContain(prompt, Run("SelAll DoubleClick 2,2"));
        Assert.Contains(prompt, Run($"SelAll DoubleClick {center} Enter"));
    }
}

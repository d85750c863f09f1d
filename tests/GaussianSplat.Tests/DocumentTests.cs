/*
 * Covers SplatToPointCloud and a SaveAs then Open round trip, both on a 16-block imported through
 * HostTest. The point cloud test halves the box first and checks each point lies inside it. The
 * round trip checks the splat object comes back with its path, name, crop and box.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 9 (SplatToPointCloud) and job 11 (reopen).</summary>
public class DocumentTests : HostTest
{
    [Fact]
    public void SplatToPointCloudAddsTheColouredSplatsInsideTheCropBox()
    {
        var box = ImportBlock(16);
        Run($"SelAll SplatCrop {DragXFaceHalfway(box)} Enter");
        // The inverse maps each cloud point into box coordinates, where inside means every
        // coordinate is in [0, 1].
        Assert.True(BoxToWorld(Splats[0]).TryGetInverse(out var worldToBox));

        Assert.Contains("Created 1 point cloud(s).", Run("SelAll SplatToPointCloud"));

        var cloud = (PointCloud)Assert.Single(Doc.Objects, o => o.Geometry is PointCloud).Geometry;
        // Halving x keeps 8 of the 16 layers, so 8 × 16 × 16 = 2048 points. The far-off singles
        // fall outside the box.
        Assert.Equal(8 * 16 * 16, cloud.Count);
        Assert.All(cloud, p =>
        {
            var inBox = worldToBox * p.Location;
            Assert.True(inBox.X is >= 0 and <= 1 && inBox.Y is >= 0 and <= 1 && inBox.Z is >= 0 and <= 1);
            // Every point has the same colour. G may take either of two neighbouring values.
            Assert.Equal((204, 51), (p.Color.R, p.Color.B));
            Assert.InRange(p.Color.G, 76, 77);
        });
    }

    [Fact]
    public void SaveAsThenOpenRestoresTheSplatObjects()
    {
        var box = ImportBlock(16);
        Run("SelAll SplatToPointCloud");
        var path = Splats[0].SourcePath;
        var file = PathOf("scene.3dm");

        // Both commands go in one script; the host tokenizer keeps the quoted path as one token.
        Run($"SaveAs \"{file}\" Open \"{file}\"");

        var splat = Assert.Single(Splats);
        Assert.Equal(path, splat.SourcePath);
        Assert.Equal("block.ply", splat.Attributes.Name);
        Assert.True(splat.Crop.Floaters);
        var reopened = BoxToWorld(splat);
        // All 16 transform entries are compared to 9 decimal places; i / 4 is the row and i % 4
        // the column.
        for (int i = 0; i < 16; i++) Assert.Equal(box[i / 4, i % 4], reopened[i / 4, i % 4], 9);
        Assert.Single(Doc.Objects, o => o is PointCloudObject);
        // Exactly two objects: the restored splat object and the point cloud.
        Assert.Equal(2, Doc.Objects.Count());
        var drawn = At(Capture(), Pixel(box * new Point3d(0.5, 0.5, 0.5)));
        Assert.True(drawn.R > drawn.G + 60, drawn.ToString());
    }
}

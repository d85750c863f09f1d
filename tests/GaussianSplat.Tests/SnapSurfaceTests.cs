/*
 * SnapSurface.Append adds three faces to the mesh for each accepted splat, so dividing a face
 * count by three gives the number of patches.
 */
using GaussianSplat.Doc;
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The snap patches SplatProxyObject adds to its mesh.</summary>
public class SnapSurfaceTests
{
    [Fact]
    public void OnlyOpaqueVisibleSplatsOfUsualSizeInsideTheBoxGetAPatch()
    {
        // Only the first splat qualifies: the second has alpha 0.3, the third is hidden by the
        // mask, the fourth sits at x = 1.5 and the fifth has size 1.
        var data = SplatFiles.Scene(new[]
        {
            new Splat(0.5f, 0.5f, 0.5f, 1, 1, 1), new Splat(0.6f, 0.5f, 0.5f, 1, 1, 1, Alpha: 0.3f),
            new Splat(0.4f, 0.5f, 0.5f, 1, 1, 1), new Splat(1.5f, 0.5f, 0.5f, 1, 1, 1),
            new Splat(0.5f, 0.6f, 0.5f, 1, 1, 1, Size: 1),
        });
        var mesh = new Mesh();

        SnapSurface.Append(mesh, data, Transform.Identity, new byte[] { 0, 0, 1, 0, 0 }, SnapDetail.Low);

        Assert.Equal(3, mesh.Faces.Count);
        Assert.Equal(new Point3d(0.5, 0.5, 0.5), new Point3d(mesh.Vertices[0]));
    }

    [Theory]
    [InlineData(SnapDetail.Off, 0)]
    [InlineData(SnapDetail.Low, 20_000)]
    public void TheDetailCapsThePatches(SnapDetail detail, int patches)
    {
        // The 28³ block holds 21,952 splats, and the 20,001 taken from it are one more than the
        // Low cap.
        var data = SplatFiles.Scene(SplatFiles.Block(28, 0.1f, 0.1f, 0.1f, 0.8f).Take(20_001));
        var mesh = new Mesh();

        SnapSurface.Append(mesh, data, Transform.Identity, new byte[data.Count], detail);

        Assert.Equal(patches * 3, mesh.Faces.Count);
    }
}

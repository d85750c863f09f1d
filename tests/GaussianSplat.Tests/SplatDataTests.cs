/*
 * Checks the covariance that SplatData.Set builds from scales and quaternion, PackColor's byte
 * order and clamping, and AxisConversion's mapping of the file's up axis to z.
 */
using GaussianSplat.Data;
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The splat record every reader fills: covariance, colour packing and the file axes.</summary>
public class SplatDataTests
{
    /// <summary>
    /// In the first case the quaternion has length 2 yet acts as a 45° turn about z. Scales 1, 2, 3
    /// give xx = yy = (1 + 4)/2 = 2.5, xy = (1 - 4)/2 = -1.5 and zz = 9.
    /// </summary>
    [Theory]
    // 45° about z at twice unit length, about y, and about x; a zero quaternion counts as no turn.
    [InlineData(1.8477591, 0, 0, 0.7653669, 2.5, -1.5, 0, 2.5, 0, 9)]
    [InlineData(0.9238795, 0, 0.3826834, 0, 5, 0, 4, 4, 0, 5)]
    [InlineData(0.9238795, 0.3826834, 0, 0, 1, 0, 0, 6.5, -2.5, 6.5)]
    [InlineData(0, 0, 0, 0, 1, 0, 0, 4, 0, 9)]
    public void TheCovarianceIsTheTurnedSquareOfTheScales(float qw, float qx, float qy, float qz,
        double xx, double xy, double xz, double yy, double yz, double zz)
    {
        var data = new SplatData(1);
        data.Set(0, 0, 0, 0, 1, 2, 3, qw, qx, qy, qz, 1, 1, 1, 1);

        var expected = new[] { xx, xy, xz, yy, yz, zz };
        for (int k = 0; k < 6; k++) Assert.Equal(expected[k], data.Covariances[k], 4);
    }

    [Fact]
    public void ColoursPackRedLowAlphaHighAndClamp()
    {
        Assert.Equal(0x800000FFu, SplatData.PackColor(1, 0, 0, 0.5f));
        // Here -0.2 and -1 clamp to 0, while 1.44 and 2 clamp to 1, giving 0xFF for green and
        // alpha.
        Assert.Equal(0xFF00FF00u, SplatData.PackColor(-0.2f, 1.44f, -1, 2));
    }

    [Theory]
    [InlineData(UpAxis.ZUp, 0, 0, 1)]
    [InlineData(UpAxis.YUp, 0, 1, 0)]
    [InlineData(UpAxis.YDown, 0, -1, 0)]
    public void TheFileUpBecomesZAndTheAxesStayRightHanded(UpAxis up, double x, double y, double z)
    {
        var t = SplatData.AxisConversion(up);

        Assert.Equal(Vector3d.ZAxis, t * new Vector3d(x, y, z));
        Assert.Equal(Vector3d.XAxis, t * Vector3d.XAxis);
        // X × Y must still give the turned Z, so the conversion turns the axes without mirroring
        // them.
        Assert.Equal(t * Vector3d.ZAxis, Vector3d.CrossProduct(t * Vector3d.XAxis, t * Vector3d.YAxis));
    }
}

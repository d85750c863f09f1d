/*
 * Each test writes a PLY through SplatFiles.PlyOf to a fresh temporary path, reads it with
 * PlyReader.Read and deletes it, then checks the SplatData fields or the exception message.
 */
using GaussianSplat.Data;
using GaussianSplat.IO;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>The PLY rules the import rests on: formats, colour sources, defaults, SH order and errors.</summary>
public class PlyReaderTests
{
    private const string Splat3dgs = "float f_dc_0, float f_dc_1, float f_dc_2, float opacity, " +
        "float scale_0, float scale_1, float scale_2, float rot_0, float rot_1, float rot_2, float rot_3";

    /// <summary>Writes a PLY of these elements to a temporary file and reads it back.</summary>
    private static SplatData Read(string format, params (string, string, double[][])[] elements)
    {
        var path = SplatFiles.PlyOf(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ply"), format, elements);
        try { return PlyReader.Read(path); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("ascii")]
    [InlineData("binary_little_endian")]
    [InlineData("binary_big_endian")]
    public void EveryFormatSkipsTheElementsBeforeVertexAndDecodesTheSplats(string format)
    {
        // The colour is 0.5 + C0·f_dc with C0 = 0.2820948, so c yields a channel of 1.0 and -c
        // yields 0.0.
        double c = 0.5 / 0.2820948;
        // Rotation w, x, y, z = (1, 0, 0, 1), unnormalised: a quarter turn about z, so x and y trade spreads.
        var data = Read(format, ("camera", "float focal, uchar id", new[] { new double[] { 500, 7 } }),
            ("vertex", "double x, float y, short z, " + Splat3dgs, new double[][]
            {
                new[] { 1.5, -2.25, -3, c, 0, -c, 0, Math.Log(2), 0, Math.Log(0.5), 1, 0, 0, 1 },
                new double[] { 0, 0, 7, 0, 0, 0, 10, 0, 0, 0, 1, 0, 0, 0 },
            }));

        // The camera element comes first and must be skipped. Here x is a double and z a short, so
        // each property has to be read at its own width.
        Assert.Equal(new[] { 1.5f, -2.25f, -3, 0, 0, 7 }, data.Positions);
        // Row one has colour (1, 0.5, 0) and opacity 0, whose sigmoid is 0.5, so it packs as alpha
        // 0x80, blue 0x00, green 0x80 and red 0xFF. Row two is grey, with opacity 10 giving an
        // alpha near 1.
        Assert.Equal(new[] { 0x800080FFu, 0xFF808080u }, data.Colors);
        // The scales e^ln2 = 2, 1 and 0.5 square to 4, 1 and 0.25. The quarter turn then swaps the
        // x and y spreads, giving xx 1, yy 4 and zz 0.25.
        var expected = new[] { 1, 0, 0, 4, 0, 0.25 };
        for (int k = 0; k < 6; k++) Assert.Equal(expected[k], data.Covariances[k], 5);
        Assert.Equal(0, data.ShDegree);
    }

    [Fact]
    public void WithoutDcTheUcharColourIsUsedAndMissingPropertiesTakeTheirDefaults()
    {
        var data = Read("binary_little_endian", ("vertex", "float x, float y, float z, uchar red, uchar green, uchar blue",
            new[] { new double[] { 0, 0, 0, 255, 51, 0 } }));

        // Without f_dc the uchar channels give the colour, and without opacity the splat packs as
        // fully opaque.
        Assert.Equal(0xFF0033FFu, data.Colors[0]);
        var expected = new[] { 1e-4, 0, 0, 1e-4, 0, 1e-4 };
        for (int k = 0; k < 6; k++) Assert.Equal(expected[k], data.Covariances[k], 8);
    }

    [Theory]
    [InlineData(1, 9)]
    [InlineData(2, 24)]
    [InlineData(3, 45)]
    public void FRestGivesTheShDegreeInChannelMajorOrder(int degree, int rest)
    {
        var properties = "float x, float y, float z, " + string.Join(", ", Enumerable.Range(0, rest).Select(j => "float f_rest_" + j));
        // The value j/64 makes each coefficient distinct. For degree 1, blue of coefficient 1 is
        // file index 7, so Sh[5] = round(7/64 × 127) = 14.
        var data = Read("binary_little_endian", ("vertex", properties, new[] { new double[] { 0, 0, 0 }.Concat(Enumerable.Range(0, rest).Select(j => j / 64.0)).ToArray() }));

        Assert.Equal(degree, data.ShDegree);
        // The file holds all red coefficients, then all green, then all blue; SplatData keeps r, g, b per coefficient.
        for (int c = 0; c < rest / 3; c++)
            for (int ch = 0; ch < 3; ch++)
                Assert.Equal((sbyte)Math.Round((ch * rest / 3 + c) / 64.0 * 127), data.Sh![c * 3 + ch]);
    }

    [Theory]
    [InlineData("face", "float x, float y, float z", "PLY has no 'vertex' element.")]
    [InlineData("vertex", "float x, float y", "PLY vertex has no x/y/z.")]
    [InlineData("vertex", "float x, float y, float z", "Unexpected end of PLY data.")]
    public void AFileWithoutPositionsOrWithTooFewValuesIsRefused(string element, string properties, string message)
    {
        // Every row has only two values. The first case has no vertex element, the second declares
        // no z, and the third declares z but runs out of data.
        var error = Assert.ThrowsAny<Exception>(() => Read("ascii", (element, properties, new[] { new double[] { 1, 2 } })));
        Assert.Equal(message, error.Message);
    }
}

/*
 * Covers each way a splat file enters the document: File > Import through the host's importer
 * list, scripted -SplatImport, and interactive SplatImport. It also checks the refusal and error
 * messages and what SplatInfo prints. Each test writes its files into the test's own folder and
 * reads the result back from the SplatProxyObjects and the console text.
 */
using GaussianSplat.Doc;
using Rhino.Geometry;
using Xunit;

namespace GaussianSplat.Tests;

/// <summary>Job 2 (File > Import), job 3 (SplatImport) and job 4 (SplatInfo).</summary>
public class ImportTests : HostTest
{
    /// <summary>
    /// One PLY case and SPZ versions 2, 3 and 4, all holding the same room.
    /// </summary>
    [Theory]
    [InlineData("ply", 0)]
    [InlineData("spz", 2)]
    [InlineData("spz", 3)]
    [InlineData("spz", 4)]
    public void ImportAddsOneSplatObjectPlacedZUp(string format, int version)
    {
        // The same z-up room, written in each format's own axes: PLY y-down, SPZ y-up.
        var room = SplatFiles.Room(0);
        // A z-up point (x, y, z) becomes (x, z, −y) in SPZ's y-up axes. PLY goes through YDown
        // instead.
        var file = format == "ply"
            ? SplatFiles.Ply(PathOf("room.ply"), SplatFiles.YDown(room))
            : SplatFiles.Spz(PathOf("room.spz"), room.Select(s => s with { Y = s.Z, Z = -s.Y }).ToList(), version);

        // The count is printed with a thousands separator.
        Assert.Contains("2,603 splats", Run($"Import \"{file}\""));

        var splat = Assert.Single(Splats);
        Assert.True(splat.TryGetModelTransform(out var model));
        // The cache is looked up by the object's source path, and Positions holds x, y, z for each
        // splat in turn.
        var data = Data.SplatCache.TryGet(splat.SourcePath)!.Data;
        // Splat 1599 is the floor's far corner (1.9, 1.9, 0), the last the block's top (0.5, 0.5, 1.2).
        var floor = model * new Point3d(data.Positions[1599 * 3], data.Positions[1599 * 3 + 1], data.Positions[1599 * 3 + 2]);
        int top = 2599 * 3;
        var block = model * new Point3d(data.Positions[top], data.Positions[top + 1], data.Positions[top + 2]);
        // With the floor corner at (1.9, 1.9, 0) and the block top at (0.5, 0.5, 1.2), the height
        // difference is 1.2 and the x difference 1.9 − 0.5 = 1.4. Both are checked to 2 decimals
        // in world space.
        Assert.Equal(1.2, block.Z - floor.Z, 2);
        Assert.Equal(1.4, floor.X - block.X, 2);
    }

    [Fact]
    public void AMeshPlyIsRefusedOnceAndNothingIsAdded()
    {
        var output = Run($"Import \"{SplatFiles.MeshPly(PathOf("mesh.ply"))}\"");

        // Splitting on the message and skipping the text before its first occurrence leaves one
        // piece per occurrence. Single proves the refusal is printed exactly once.
        Assert.Single(output.Split("is not a Gaussian splat PLY").Skip(1));
        Assert.Empty(Doc.Objects);
    }

    [Fact]
    public void ScriptedImportTakesAQuotedNameAndTheUpAxisChangesThePlacement()
    {
        // The space in "a b.ply" tests quoting: the host tokenizer keeps the quoted name as one
        // token and drops the quotes.
        var file = SplatFiles.Ply(PathOf("a b.ply"), SplatFiles.YDown(SplatFiles.Block(10, 0, 0, 0, 1)));
        // The first import is taken as z-up. The second uses the default y-down axis.
        Run($"SplatSettings AutoCropOnImport=Off Enter -SplatImport \"{file}\" UpAxis=ZUp LevelFloor=No Enter");
        Run($"-SplatImport \"{file}\" LevelFloor=No Enter");

        Assert.Equal(2, Splats.Count);
        Assert.Equal(new[] { "a b.ply", "a b.ply" }, Splats.Select(s => s.Attributes.Name));
        // Taken as z-up the file's y stays world y; taken as y-down, its default, the file's y points down.
        Vector3d FileY(SplatProxyObject splat)
        {
            Assert.True(splat.TryGetModelTransform(out var model));
            return model * Vector3d.YAxis;
        }
        // Under z-up, file Y maps to world Y. Under the y-down default it maps to world −Z.
        Assert.Equal(Vector3d.YAxis, FileY(Splats[0]));
        Assert.Equal(-Vector3d.ZAxis, FileY(Splats[1]));
    }

    [Fact]
    public void InteractiveImportTakesTheFileFromTheDialog()
    {
        var file = SplatFiles.Ply(PathOf("room.ply"), SplatFiles.YDown(SplatFiles.Room(0)));

        // Interactive mode still takes the file name as the next token, and Enter accepts the
        // options.
        Assert.Contains("imported room.ply", Run($"SplatImport \"{file}\" Enter"));
        Assert.Single(Splats);
        // SourcePath is stored in the form SplatCache.Normalize gives.
        Assert.Equal(Data.SplatCache.Normalize(file), Splats[0].SourcePath);
    }

    [Fact]
    public void AMissingOrUnreadableFileFailsWithItsReason()
    {
        // 64 zero bytes fail SPZ's magic check. The PLY header declares 5 vertices, but no data
        // follows end_header.
        File.WriteAllBytes(PathOf("broken.spz"), new byte[64]);
        File.WriteAllText(PathOf("short.ply"), "ply\nformat binary_little_endian 1.0\nelement vertex 5\nproperty float x\n" +
            "property float y\nproperty float z\nproperty float opacity\nproperty float scale_0\nproperty float rot_0\nend_header\n");

        // Every failure prints its reason, and none of the three adds an object.
        Assert.Contains("file not found", Run($"-SplatImport \"{PathOf("missing.ply")}\" Enter"));
        Assert.Contains("could not read broken.spz: Not an SPZ file (bad magic).", Run($"Import \"{PathOf("broken.spz")}\""));
        Assert.Contains("could not read short.ply: Unexpected end of PLY data.", Run($"Import \"{PathOf("short.ply")}\""));
        Assert.Empty(Doc.Objects);
    }

    [Fact]
    public void SplatInfoPrintsEachSplatObject()
    {
        // Block(3, …) gives 27 splats, written with SH degree 2.
        var file = SplatFiles.Ply(PathOf("sh.ply"), SplatFiles.YDown(SplatFiles.Block(3, 1, 2, 3, 1)), shDegree: 2);
        Run($"SplatSettings AutoCropOnImport=Off LevelOnImport=Off Enter Import \"{file}\"");

        var output = Run("SplatInfo");

        // The line gives the normalized path, the splat count, the SH degree, the default crop and
        // one snap point per splat.
        Assert.Contains($"sh.ply: path='{Data.SplatCache.Normalize(file)}' loaded=27 sh=2 crop=[Strength=Medium, Floaters=Show] " +
            "snapPoints=27 origin=(", output);
        // The regex accepts a sign on each zero coordinate, since -0.000 is printed for negative
        // zero.
        Assert.Matches(@"origin=\(-?0\.000,-?0\.000,-?0\.000\)", output);
        Assert.Contains("1 splat object(s).", output);
    }
}

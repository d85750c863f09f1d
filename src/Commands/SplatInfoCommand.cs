/*
 * Prints the splat display state and last recorded error, then one line per splat proxy in the
 * document. Each line gives the proxy's path, loaded splat count, SH degree, crop settings, snap
 * point count and model origin.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using GaussianSplat.Render;

namespace GaussianSplat.Commands;

public class SplatInfoCommand : Command
{
    public override string EnglishName => "SplatInfo";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        string status = $"Gaussian Splat: splat rendering {(SplatConduit.CanRenderSplats ? "available" : "unavailable")}, mode={(SplatConduit.UseSplatRendering ? "Splats" : "Points")}, scale={SplatConduit.SplatScale}";
        string? last = SplatConduit.LastError;
        RhinoApp.WriteLine(status + (last != null ? ", last error: " + last : ""));

        int count = 0;
        foreach (var obj in doc.Objects)
        {
            if (obj is not SplatProxyObject splat) continue;
            count++;
            // Only reads the cache: an unloaded asset shows as loaded=no and sh=-1 and is not
            // loaded here.
            var asset = SplatCache.TryGet(splat.SourcePath);
            splat.TryGetModelTransform(out Transform m);
            // Snap points are derived as (mesh faces - 6) / 3, so 36 faces gives 10, and geometry
            // that is not a mesh counts as 6 faces, giving 0. The origin is the model transform's
            // translation column.
            RhinoApp.WriteLine($"  {splat.Attributes.Name}: path='{splat.SourcePath}' loaded={(asset != null ? asset.Data.Count.ToString("N0") : "no")} " +
                $"sh={(asset != null ? asset.Data.ShDegree : -1)} crop=[{splat.Crop}] " +
                $"snapPoints={(((splat.Geometry as Rhino.Geometry.Mesh)?.Faces.Count ?? 6) - 6) / 3} " +
                $"origin=({m.M03:F3},{m.M13:F3},{m.M23:F3})");
        }
        RhinoApp.WriteLine($"  {count} splat object(s).");
        return Result.Success;
    }
}

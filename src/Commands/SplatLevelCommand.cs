/*
 * Levels the selected splat proxies so that each detected floor lies on the world XY plane. For
 * each proxy with a readable model transform, it takes the decoded asset from SplatCache, loading
 * the file on the spot if it is absent. It can mask floater splats using the proxy's crop
 * settings, then asks Placement.TryLevel for a leveling transform and applies it in place.
 * Failures are reported and skipped per object, and the result is Success only when at least one
 * object was leveled.
 */
namespace GaussianSplat.Commands;

using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System;
using GaussianSplat.Data;
using GaussianSplat.Doc;

public class SplatLevelCommand : Rhino.Commands.Command
{
    public override string EnglishName => "SplatLevel";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select gaussian splats to level");
        go.GeometryFilter = ObjectType.Mesh;
        // The mesh filter narrows the pick, and the custom filter keeps only splat proxy objects,
        // so ordinary meshes cannot be selected.
        go.SetCustomGeometryFilter((obj, _, _) => obj is SplatProxyObject);
        // Requires at least one object, with no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Rhino.Commands.Result.Success) return go.CommandResult();
        int leveled = 0;
        foreach (var objRef in go.Objects())
        {
            if (objRef.Object() is not SplatProxyObject proxy ||
                !proxy.TryGetModelTransform(out var model)) continue;
            var asset = SplatCache.TryGet(proxy.SourcePath);
            if (asset is null)
            {
                // On a cache miss, load the file on this thread and register it so later lookups
                // reuse it. A load error is reported and only that object is skipped.
                try { asset = SplatCache.Add(proxy.SourcePath, SplatCache.LoadFile(proxy.SourcePath)); }
                catch (Exception ex) { RhinoApp.WriteLine($"Could not load {proxy.SourcePath}: {ex.Message}"); continue; }
            }
            var crop = proxy.Crop;
            // When floater cropping is on, block until the auto-crop result for the proxy's
            // strength is ready, so its hidden mask keeps floaters out of the floor fit. Otherwise
            // every splat is considered.
            var hidden = crop.Floaters ? asset.GetAutoCrop(crop.Strength, true)!.Hidden : null;
            if (!Placement.TryLevel(asset.Data, hidden, model, out var level, out double tilt))
            {
                RhinoApp.WriteLine($"{proxy.Attributes.Name}: no floor found.");
                continue;
            }
            // Passing true deletes the original, so the object is transformed in place rather than
            // copied.
            doc.Objects.Transform(objRef, level, true);
            RhinoApp.WriteLine($"{proxy.Attributes.Name}: floor leveled (tilt {tilt:F1}°) to the XY plane.");
            leveled++;
        }
        doc.Views.Redraw();
        return leveled > 0 ? Rhino.Commands.Result.Success : Rhino.Commands.Result.Nothing;
    }
}

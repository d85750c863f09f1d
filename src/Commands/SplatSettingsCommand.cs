/*
 * Edits the splat display and import settings as command-line options and writes each change
 * straight into SplatConduit's static settings, redrawing while the prompt stays open. A
 * SnapDetail change also rebuilds every splat proxy in the document. Enter ends the loop and
 * persists the settings through the plug-in, while Cancel returns before persisting.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using GaussianSplat.Render;

namespace GaussianSplat.Commands;

/// <summary>Display settings as command options (point scale + which renderer draws gaussian objects).</summary>
public class SplatSettingsCommand : Command
{
    public override string EnglishName => "SplatSettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Option bounds are scale 0.01 to 10 and SH degree 0 to 3. Each toggle lists its false
        // label first, so Display true means Splats.
        var scale = new OptionDouble(SplatConduit.SplatScale, 0.01, 10.0);
        var display = new OptionToggle(SplatConduit.UseSplatRendering, "Points", "Splats");
        var sh = new OptionInteger(SplatConduit.MaxShDegree, 0, 3);
        var autoCrop = new OptionToggle(SplatConduit.AutoCropOnImport, "Off", "On");
        var leveled = new OptionToggle(SplatConduit.LevelOnImport, "Off", "On");
        var go = new GetOption();
        go.SetCommandPrompt("Gaussian splat settings");
        go.AcceptNothing(true);
        go.AddOptionDouble("SplatScale", ref scale);
        go.AddOptionToggle("Display", ref display);
        go.AddOptionInteger("ViewDependentColor", ref sh, "Max spherical harmonics degree (0 = off)");
        go.AddOptionToggle("AutoCropOnImport", ref autoCrop);
        go.AddOptionToggle("LevelOnImport", ref leveled);
        int optDetail = go.AddOptionEnumList("SnapDetail", SplatConduit.SnapDetail);

        while (true)
        {
            var res = go.Get();
            if (res != GetResult.Option)
            {
                // Cancel returns before PersistDisplaySettings; values already written during the
                // loop remain in SplatConduit.
                if (res == GetResult.Cancel) return Result.Cancel;
                break;
            }
            // Every option pick writes back all values, not just the one picked.
            SplatConduit.SplatScale = (float)scale.CurrentValue;
            SplatConduit.UseSplatRendering = display.CurrentValue;
            SplatConduit.MaxShDegree = sh.CurrentValue;
            SplatConduit.AutoCropOnImport = autoCrop.CurrentValue;
            SplatConduit.LevelOnImport = leveled.CurrentValue;
            // Only a SnapDetail pick triggers the rebuild, which loads and rebuilds every splat
            // object.
            if (go.OptionIndex() == optDetail)
            {
                SplatConduit.SnapDetail = (SnapDetail)go.Option()!.CurrentListOptionIndex;
                RebuildSnapSurfaces(doc);
            }
            doc.Views.Redraw();
        }

        GaussianSplatPlugIn.Instance?.PersistDisplaySettings();
        doc.Views.Redraw();
        return Result.Success;
    }

    private static void RebuildSnapSurfaces(RhinoDoc doc)
    {
        // Proxies are collected first so that Rebuild is never called while doc.Objects is being
        // enumerated.
        var splats = new System.Collections.Generic.List<SplatProxyObject>();
        foreach (var o in doc.Objects)
            if (o is SplatProxyObject s) splats.Add(s);

        int rebuilt = 0;
        foreach (var splat in splats)
        {
            RhinoApp.SetCommandPrompt($"Rebuilding snap surface {rebuilt + 1}/{splats.Count}...");
            var asset = SplatCache.TryGet(splat.SourcePath);
            // Assets missing from the cache are loaded and cached; a splat whose file fails to
            // load is skipped and not counted.
            if (asset == null)
            {
                try { asset = SplatCache.Add(splat.SourcePath, SplatCache.LoadFile(splat.SourcePath)); }
                catch (System.Exception ex) { RhinoApp.WriteLine("Could not load " + splat.SourcePath + ": " + ex.Message); continue; }
            }
            if (splat.Rebuild(doc, asset)) rebuilt++;
        }
        // A budget of 0 is reported as no snapping.
        int budget = SnapSurface.Budget(SplatConduit.SnapDetail);
        RhinoApp.WriteLine($"SnapDetail={SplatConduit.SnapDetail} " +
            $"({(budget > 0 ? $"up to {budget:N0} snap points per splat object" : "no snapping")}) " +
            $"applied to {rebuilt} splat object(s).");
        doc.Views.Redraw();
    }
}

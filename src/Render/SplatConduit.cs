using System.Drawing;
using GaussianSplat.Commands;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace GaussianSplat.Render;

/// <summary>
/// Draws the proxies: real 3D Gaussian splats when the viewport uses an OpenGL
/// pipeline, or splat-coloured points (fallback). Each proxy carries its own
/// transform, so many splats can be placed in the scene at once.
/// </summary>
internal sealed class SplatConduit : DisplayConduit
{
    public static SplatConduit Instance { get; } = new SplatConduit();

    /// <summary>
    /// Covariance multiplier: 0.5 follows the reference renderers' notion of
    /// sigma; 1.0 (default) gives slightly overlapping discs, which reads as a
    /// solid surface.
    /// </summary>
    public static float SplatScale { get; set; } = 1.0f;

    public static bool UseSplatRendering { get; set; } = true;

    /// <summary>SH bands to evaluate (0..3). 0 = DC colour only.</summary>
    public static int MaxShDegree { get; set; } = 3;

    public static bool AutoCropOnImport { get; set; } = true;
    public static bool LevelOnImport { get; set; } = true;
    public static SnapDetail SnapDetail { get; set; } = SnapDetail.Medium;

    /// <summary>Live in-dialog preview override: proxy serial → candidate crop
    /// (box-to-local transform + settings). Wins over the proxy's stored crop for just
    /// that frame; nothing is committed (undo stays clean).</summary>
    public static Dictionary<uint, (Transform BoxToLocal, CropSettings Crop)> CropPreview { get; } = new();

    /// <summary>Live crop-to gizmo preview: serial → candidate model transform
    /// (drawn as an orange box). Empty outside the gizmo.</summary>
    public static Dictionary<uint, Transform> CropModel { get; } = new();

    /// <summary>Item per visible proxy, gathered once per frame.</summary>
    internal readonly record struct Item(
        SplatProxyObject Proxy,
        SplatAsset Asset,
        Transform Model,          // displayed transform
        Transform LocalToBox,     // where the saved crop box sits
        AutoCropResult? Mask,     // null unless the floaters crop is on
        CropStrength Strength);

    private readonly Dictionary<(uint Serial, Guid Viewport), (int Id, DepthSorter Sorter)> _sorters = new();
    private readonly List<Item> _visible = new();
    private int _frame;

    public static bool CanRenderSplats { get; private set; } = true;

    protected override void DrawForeground(DrawEventArgs e)
    {
        // Crop handles stay visible in every viewport.
        foreach (var (serial, (boxToLocal, _)) in CropPreview)
        {
            if (!CropModel.TryGetValue(serial, out var model)) continue;
            var combined = model * boxToLocal;
            var col = Color.FromArgb(255, 200, 0);
            SplatProxyObject.DrawBox(e.Display, combined, col, 2);
            for (int h = 0; h < SplatCropCommand.HandleCount; h++)
            {
                bool hot = h == SplatCropCommand.HotHandle;
                var hp = combined * SplatCropCommand.HandleInBox(h);
                if (h == SplatCropCommand.RotateHandle)
                {
                    // Rotate knob (beyond the +X face, at the top): stem from the top centre +
                    // cyan round point so it reads distinct from the other knobs.
                    var rot = Color.FromArgb(0, 200, 255);
                    e.Display.DrawLine(combined * new Point3d(0.5, 0.5, 1.0), hp, rot, 2);
                    e.Display.DrawPoint(hp, PointStyle.RoundSimple, hot ? 8 : 6,
                        hot ? Color.Red : rot);
                }
                else e.Display.DrawPoint(hp, PointStyle.X, hot ? 7 : 5,
                    hot ? Color.Red : col);
            }
        }
    }

    public static string? LastError { get; internal set; }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Periodic housekeeping: drop sorters/GPU orders for proxies that are gone. It runs ahead
        // of the bail-outs below, so it still runs once every proxy is deleted or hidden.
        if (++_frame % 600 == 0 && _sorters.Count > 0) Housekeeping();

        // Bail out before clearing the item list when no proxy exists anywhere, so a document
        // without splats pays nothing per frame.
        if (SplatProxyObject.LiveSerials.Count == 0) return;

        var doc = e.RhinoDoc;
        var vp = e.Viewport;

        _visible.Clear();
        foreach (var serial in SplatProxyObject.LiveSerials)
        {
            // A proxy can stay in LiveSerials after deletion or belong to another open document;
            // both are filtered here so only this document's drawable proxies are collected.
            if (RhinoObject.FromRuntimeSerialNumber(serial) is not SplatProxyObject p ||
                p.IsDeleted || p.Document is null || p.Document.RuntimeSerialNumber != doc.RuntimeSerialNumber ||
                !p.Visible || !p.IsActiveInViewport(vp)) continue;

            int li = p.Attributes.LayerIndex;
            // A layer index outside the table is not treated as hidden; only a valid index whose
            // layer is off skips the proxy.
            if (li >= 0 && li < doc.Layers.Count && !doc.Layers[li].IsVisible) continue;
            if (!p.TryGetTransforms(out var model, out var boxToLocal)) continue;

            // Nonblocking: draw what is ready.
            var asset = SplatCache.GetOrBeginLoad(p.SourcePath);
            if (asset is null) continue;

            var crop = p.Crop;
            // An active crop preview replaces both the crop box placement and the settings for
            // this frame only; the stored crop is left untouched.
            if (CropPreview.TryGetValue(serial, out var pv)) { boxToLocal = pv.BoxToLocal; crop = pv.Crop; }
            // The item stores the inverse of the box placement, so a singular crop transform hides
            // the proxy instead of drawing it with a bad mask.
            if (!boxToLocal.TryGetInverse(out var localToBox)) continue;

            // Floaters crop needs the neighbour cloud; skip (show nothing) until built.
            AutoCropResult? mask = null;
            if (crop.Floaters)
            {
                mask = asset.GetAutoCrop(crop.Strength, false);
                // With the floaters crop on, a proxy whose mask is not built yet is skipped
                // entirely rather than drawn uncropped.
                if (mask is null) continue;
            }

            _visible.Add(new Item(p, asset, model, localToBox, mask, crop.Strength));
        }
        if (_visible.Count == 0) return;

        bool splatted = false;
        if (UseSplatRendering && CanRenderSplats && e.Display.IsOpenGL)
        {
            // Once this throws, CanRenderSplats stays false for the session, so every later frame
            // goes straight to points.
            try { splatted = DrawSplats(e, vp); }
            catch (Exception ex)
            {
                // Shader/FBO failure must not blank the viewport or repeat every frame.
                CanRenderSplats = false;
                LastError = ex.ToString();
                RhinoApp.WriteLine("Gaussian Splat: OpenGL rendering disabled: " + ex.Message);
            }
        }
        // DrawSplats returns false only when no renderer exists; per-item failures inside it are
        // already drawn as points.
        if (!splatted) DrawPoints(e);
    }

    private unsafe bool DrawSplats(DrawEventArgs e, RhinoViewport vp)
    {
        var r = SplatRenderer.ForCurrentContext();
        if (r is null)
        {
            CanRenderSplats = false;
            LastError ??= GL.LoadError ?? "No current OpenGL context.";
            RhinoApp.WriteLine("Gaussian Splat: " + LastError);
            return false;
        }

        var affine = e.Display.GetOpenGLWorldToCamera(false);
        // The camera matrix layout is detected rather than assumed: an affine matrix has 0,0,0,1
        // in its fourth column when stored column-major.
        bool colMajor = IsColumnMajor(affine);
        var view = FromGL(affine, colMajor);
        var proj = FromGL(e.Display.GetOpenGLCameraToClip(), colMajor);

        // Real framebuffer size.
        int* vpRect = stackalloc int[4];
        GL.glGetIntegerv(GL.VIEWPORT, vpRect);
        int w = vpRect[2], h = vpRect[3];
        // Returns true so the caller does not fall back to points for a zero-sized framebuffer.
        if (w <= 0 || h <= 0) return true; // nothing to draw this frame

        float gamma = FrameGamma(e);
        // The scope is disposed at method exit, after every item is drawn.
        using var glState = GlStateScope.Begin();

        foreach (var it in _visible)
        {
            var modelview = view * it.Model;
            var sorter = GetSorter(it.Proxy.RuntimeSerialNumber, vp.Id, it.Asset);
            sorter.LastUsed = DateTime.UtcNow;
            // Only the third row of the modelview is passed, which is enough for view-space depth.
            // The costlier sort is allowed only when the display is not in dynamic redraw.
            sorter.Request(modelview.M20, modelview.M21, modelview.M22, modelview.M23,
                synchronous: !e.Display.IsDynamicDisplay);

            if (!r.Draw(it, sorter, vp.Id, modelview, proj, w, h, SplatScale, gamma, MaxShDegree))
            {
                // Fallback: this splat failed to draw this frame, so show it as
                // plain colored points instead of leaving the viewport blank.
                e.Display.PushModelTransform(it.Model);
                e.Display.DrawPointCloud(it.Asset.FallbackCloud, 2);
                e.Display.PopModelTransform();
            }
        }
        return true;
    }

    // ---------------------------------------------------------------------
    // Gamma: when linear workflow post-processing is on, the frame buffer is
    // gamma-corrected again at the end, so the shader is given that gamma to
    // compensate. The display attributes involved are read via reflection.
    // ---------------------------------------------------------------------
    private static readonly System.Reflection.PropertyInfo? _lwUsage =
        typeof(DisplayPipelineAttributes).GetProperty("LinearWorkflowUsage");
    private static readonly System.Reflection.PropertyInfo? _attrPostProcess =
        typeof(DisplayPipelineAttributes).GetProperty("PostProcessFrameBuffer");
    private static readonly System.Reflection.PropertyInfo? _attrPreGamma =
        typeof(DisplayPipelineAttributes).GetProperty("PreProcessGamma");

    /// <summary>Exponent handed to the splat shader. 1 = linear workflow
    /// post-processing off (pass-through); otherwise the frame-buffer gamma
    /// Rhino will apply.</summary>
    private static float FrameGamma(DrawEventArgs e)
    {
        var attr = e.Display.DisplayPipelineAttributes;
        // If any reflected property is missing, the shader gets gamma 1 and passes colour through
        // unchanged.
        if (attr is null || _lwUsage is null || _attrPostProcess is null || _attrPreGamma is null)
            return 1f;

        bool post; float pre;

        // When the attributes' linear-workflow usage says Ignore, read the
        // document's render settings instead.
        if (System.Convert.ToInt32(_lwUsage.GetValue(attr)) == 0
            && e.RhinoDoc is not null)
        {
            var workflow = e.RhinoDoc.RenderSettings.LinearWorkflow;
            post = workflow.PostProcessFrameBuffer; pre = workflow.PostProcessGamma;
        }
        else
        {
            post = (bool)_attrPostProcess.GetValue(attr)!;
            pre = (float)_attrPreGamma.GetValue(attr)!;
        }
        // Gammas at or below 0.1, and NaN, fall back to 1 so the shader never gets a degenerate
        // exponent.
        if (!post || !(pre > 0.1f)) return 1f;
        return pre;
    }

    private void DrawPoints(DrawEventArgs e)
    {
        foreach (var it in _visible)
        {
            e.Display.PushModelTransform(it.Model);
            e.Display.DrawPointCloud(it.Asset.FallbackCloud, 2);
            e.Display.PopModelTransform();
        }
    }

    /// <summary>
    /// Depth sorters are per (proxy, viewport): each viewport sorts by its own
    /// eye. Keyed by serial+viewport; re-created when the asset reloads.
    /// </summary>
    private DepthSorter GetSorter(uint serial, Guid viewportId, SplatAsset asset)
    {
        var key = (serial, viewportId);
        // A sorter is reused only while the asset id matches; after a reload the same key gets a
        // fresh sorter sized to the new data.
        if (_sorters.TryGetValue(key, out var existing) && existing.Id == asset.Id) return existing.Sorter;
        var s = new DepthSorter(asset.Data.Positions, asset.Data.Count);
        _sorters[key] = (asset.Id, s);
        return s;
    }

    private void Housekeeping()
    {
        // Drop CPU sorters for proxies that are gone or that have not been
        // drawn for a minute.
        var now = DateTime.UtcNow;
        var stale = new List<(uint, Guid)>();
        foreach (var kv in _sorters)
        {
            bool exists = false;
            foreach (var s in SplatProxyObject.LiveSerials)
                if (s == kv.Key.Serial) { exists = true; break; }
            // The inner scan is linear in the number of live proxies per sorter, which is
            // acceptable at a 600-frame interval. A sorter idle more than 60 seconds is dropped
            // even if its proxy still exists.
            if (!exists || (now - kv.Value.Sorter.LastUsed).TotalSeconds > 60) stale.Add(kv.Key);
        }
        foreach (var k in stale) _sorters.Remove(k);

        if (CanRenderSplats && SplatRenderer.ForCurrentContext() is { } r)
        {
            // GPU pair orders are keyed by (serial, viewport) exactly like the sorters.
            foreach (var key in r.OrderKeys)
                if (!_sorters.ContainsKey(key)) r.ReleaseOrder(key.Serial, key.Viewport);
            var usedIds = new HashSet<int>();
            foreach (var kv in _sorters) usedIds.Add(kv.Value.Id);
            // Assets no longer referenced by any remaining sorter are released by id.
            r.CollectUnused(usedIds);
        }
    }

    private static bool IsColumnMajor(float[] affine)
        => affine[3] == 0 && affine[7] == 0 && affine[11] == 0 && affine[15] == 1;

    private static Transform FromGL(float[] a, bool colMajor)
    {
        var t = new Transform();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                t[r, c] = colMajor ? a[c * 4 + r] : a[r * 4 + c];
        return t;
    }
}

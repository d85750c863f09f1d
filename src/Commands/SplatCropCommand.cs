/*
 * Lets the user reshape a splat's crop box interactively, then rebuilds the object with the
 * result. RunCommand picks the splat and stores the working box, settings and model transform in
 * SplatConduit's tables, keyed by runtime serial. It then loops over a custom GetPoint whose mouse
 * handlers hit-test seven handles and resize or spin the box relative to where the drag began.
 * Options run auto-crop, change strength or floaters, rotate by a typed angle, or reset. Enter
 * commits through Rebuild, and Cancel returns without it. The tables and the shared HotHandle are
 * cleared in a finally block, and a mouse callback starts the command when a selected splat's box
 * is double-clicked.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using GaussianSplat.Render;

namespace GaussianSplat.Commands;

/// <summary>
/// Interactive crop adjustment for a selected splat. Handles on the box faces resize the crop
/// box live, and a side handle rotates it. Pressing Enter rebuilds the splat object with the
/// result. Double-clicking a splat in the viewport runs this command.
/// </summary>
public class SplatCropCommand : Command
{
    public override string EnglishName => "SplatCrop";

    /// <summary>
    /// Index of the handle under the cursor or being dragged, kept as static state shared outside
    /// the getter; -1 means none.
    /// </summary>
    internal static int HotHandle = -1;
    internal const int RotateHandle = 6; // handle 6: the rotate handle, shown beside the box

    /// <summary>
    /// A new instance is made for each pick. It keeps the box as it was at mouse-down in _startBox
    /// and replaces BoxToLocal on every drag move, so each move is recomputed from the start rather
    /// than accumulated.
    /// </summary>
    private sealed class CropGetPoint : GetPoint
    {
        private readonly Transform _model;
        private readonly uint _serial;
        private readonly CropSettings _crop;
        private Transform _startBox;

        /// <summary>
        /// Maps the unit cube into the model's local frame; model * BoxToLocal takes unit-cube
        /// points to world.
        /// </summary>
        public Transform BoxToLocal { get; private set; }
        /// <summary>
        /// Handle grabbed at mouse-down, or -1 when the press missed every handle.
        /// </summary>
        private int _active = -1;

        public CropGetPoint(Transform model, Transform boxToLocal, uint serial, CropSettings crop)
        {
            _model = model; BoxToLocal = boxToLocal; _serial = serial; _crop = crop;
        }

        /// <summary>
        /// Projects each handle to client pixels and returns the nearest one closer than 14 pixels,
        /// or -1 if none is. On equal distance the lower index wins because the comparison is
        /// strict.
        /// </summary>
        private int HandleAt(RhinoViewport vp, System.Drawing.Point screen)
        {
            Transform bl2w = _model * BoxToLocal;
            int best = -1;
            double bestDist = 14.0; // pixels
            for (var k = 0; k < HandleCount; k++)
            {
                var p = vp.WorldToClient(bl2w * HandleInBox(k));
                double d = Math.Sqrt((p.X - screen.X) * (p.X - screen.X) + (p.Y - screen.Y) * (p.Y - screen.Y));
                if (d < bestDist) { bestDist = d; best = k; }
            }
            return best;
        }

        protected override void OnMouseDown(GetPointMouseEventArgs e)
        {
            _active = HandleAt(e.Viewport, e.WindowPoint);
            // Snapshot of the box at press time; both drag branches compute from this, not from
            // the live BoxToLocal.
            _startBox = BoxToLocal;
            HotHandle = _active;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // Hover path: with no grabbed handle or the button up, only the highlighted handle
            // changes, and the view redraws only when it differs from the last one.
            if (_active < 0 || !e.LeftButtonDown)
            {
                int h = HandleAt(e.Viewport, e.WindowPoint);
                if (h != HotHandle) { HotHandle = h; e.Viewport.ParentView.Redraw(); }
                base.OnMouseMove(e);
                return;
            }

            if (_active == RotateHandle)
            {
                // spin about world z through the box center: track the mouse angle around the
                // center and apply the delta since the drag started (the handle follows along)
                Transform bl2w = _model * _startBox;
                var center = bl2w * new Point3d(0.5, 0.5, 0.5);
                var handle = bl2w * HandleInBox(RotateHandle);
                var handlePlane = new Plane(handle, Vector3d.ZAxis);
                if (e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line rotLine) &&
                    Intersection.LinePlane(rotLine, handlePlane, out double tr))
                {
                    // The mouse ray is cut with a horizontal plane through the handle, and both
                    // vectors are flattened to XY, so only the heading around the center counts. A
                    // zero-length vector has no angle and is skipped.
                    var v0 = handle - center;
                    var v1 = rotLine.PointAt(tr) - center;
                    v0.Z = 0.0;
                    v1.Z = 0.0;
                    if (v0.Length > 0.0 && v1.Length > 0.0)
                    {
                        // Angle from the start handle to the mouse. For example, a handle at
                        // heading 0 and the mouse at heading pi/2 give a delta of pi/2, a quarter
                        // turn counterclockwise seen from +z.
                        double delta = Math.Atan2(v1.Y, v1.X) - Math.Atan2(v0.Y, v0.X);
                        BoxToLocal = RotateBox(_model, _startBox, delta);
                        SplatConduit.CropPreview[_serial] = (BoxToLocal, _crop);
                        e.Viewport.ParentView.Redraw();
                    }
                }
                base.OnMouseMove(e);
                return;
            }

            // Face handles are numbered 2*axis+high; for example, handle 3 is axis 1 (Y), high
            // face.
            int axis = _active / 2;
            bool high = _active % 2 == 1;
            Transform bl2wDrag = _model * _startBox;
            var handlePt = bl2wDrag * HandleInBox(_active);
            var dir = new Vector3d(0, 0, 0); dir[axis] = 1.0;
            // Line through the grabbed handle along the box axis in world space. Multiplying a
            // Vector3d by a Transform uses only its linear part, so dir follows the box's scale
            // and rotation.
            var crossLine = new Line(handlePt, handlePt + bl2wDrag * dir);
            // The view ray and the axis line are treated as infinite. Their closest point on the
            // axis line is taken back into start-box coordinates, where its axis component t is
            // where the dragged face should go.
            if (e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line line) &&
                Intersection.LineLine(line, crossLine, out double _, out double tc, 0.0, false) &&
                bl2wDrag.TryGetInverse(out Transform w2bl))
            {
                double t = (w2bl * crossLine.PointAt(tc))[axis];
                Transform drag = Transform.Identity;
                // High face: scale that axis by t so the box spans old [0, t]. For example, t =
                // 0.6 keeps the lower 60 percent and t = 1.5 grows the box by half. The 0.002
                // floor keeps the scale positive so the box cannot collapse or flip.
                if (high)
                {
                    t = Math.Max(t, 0.002);
                    drag[axis, axis] = t;
                }
                else
                {
                    // Low face: new coordinate u maps to t + (1 - t) u, so the box spans old [t,
                    // 1]. For example, t = 0.25 gives scale 0.75 and offset 0.25, and a negative t
                    // extends the box past its old face. The 0.998 cap keeps 1 - t positive.
                    t = Math.Min(t, 0.998);
                    drag[axis, axis] = 1.0 - t;
                    drag[axis, 3] = t;
                }
                // drag acts first, in the start box's own unit coordinates, before _startBox maps
                // them to local.
                BoxToLocal = _startBox * drag;
                SplatConduit.CropPreview[_serial] = (BoxToLocal, _crop);
                e.Viewport.ParentView.Redraw();
            }
            base.OnMouseMove(e);
        }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // A preselected splat is used first; otherwise the user picks one, filtered to meshes that
        // are splat proxies.
        var splat = doc.Objects.GetSelectedObjects(false, false).OfType<SplatProxyObject>().FirstOrDefault();
        if (splat == null)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select gaussian splat to crop");
            go.GeometryFilter = ObjectType.Mesh;
            go.SetCustomGeometryFilter((obj, _, _) => obj is SplatProxyObject);
            if (go.Get() != GetResult.Object) return Result.Cancel;
            splat = go.Object(0).Object() as SplatProxyObject;
        }
        if (splat == null || !splat.TryGetTransforms(out Transform model, out Transform boxToLocal)) return Result.Failure;

        // The asset is needed for auto-crop, reset and the final rebuild, so a missing cache entry
        // is loaded and added; a load error ends the command.
        SplatAsset asset = SplatCache.TryGet(splat.SourcePath);
        if (asset == null)
        {
            try { asset = SplatCache.Add(splat.SourcePath, SplatCache.LoadFile(splat.SourcePath)); }
            catch (Exception ex) { RhinoApp.WriteLine("Could not load " + splat.SourcePath + ": " + ex.Message); return Result.Failure; }
        }
        var crop = splat.Crop;
        uint serial = splat.RuntimeSerialNumber;
        doc.Objects.UnselectAll();
        // These entries hold the working box, settings and model per runtime serial; the finally
        // block removes them on every exit path.
        SplatConduit.CropPreview[serial] = (boxToLocal, crop);
        SplatConduit.CropModel[serial] = model;
        doc.Views.Redraw();

        try
        {
            while (true)
            {
                // Each round's getter starts from the current boxToLocal, so drags, rotations and
                // option changes carry into the next round.
                var gp = new CropGetPoint(model, boxToLocal, serial, crop);
                gp.SetCommandPrompt("Drag a face handle to crop or the side handle to rotate. Press Enter to accept");
                gp.AcceptNothing(true);
                gp.PermitObjectSnap(false);
                gp.PermitOrthoSnap(false);
                int optAuto = gp.AddOption("Auto");
                int optStrength = gp.AddOptionEnumList("Strength", crop.Strength);
                var floaters = new OptionToggle(crop.Floaters, "Show", "Hide");
                int optFloaters = gp.AddOptionToggle("Floaters", ref floaters);
                int optRotate = gp.AddOption("Rotate");
                int optReset = gp.AddOption("Reset");

                // onMouseUp: true makes a drag return its Point on release, after which the
                // dragged box is adopted.
                var res = gp.Get(onMouseUp: true);
                // Cancel returns without reaching Rebuild, and the finally block still clears the
                // tables.
                if (res == GetResult.Cancel) return Result.Cancel;
                if (res == GetResult.Nothing) break;                       // Enter accepts
                if (res == GetResult.Point) boxToLocal = gp.BoxToLocal;
                else if (res == GetResult.Option)
                {
                    int idx = gp.OptionIndex();
                    if (idx == optAuto)
                    {
                        RhinoApp.SetCommandPrompt("Auto-cropping...");
                        // Auto-crop's hidden mask drives a box fitted to the kept splats, and
                        // Floaters is switched on alongside it.
                        var result = asset.GetAutoCrop(crop.Strength, true);
                        boxToLocal = Placement.WorldAlignedBox(asset.Data, result.Hidden, model, 0.005);
                        crop.Floaters = true;
                        RhinoApp.WriteLine(string.Format("Auto-crop ({0}) kept {1:N0} of {2:N0} splats.",
                            crop.Strength, result.Kept, asset.Data.Count));
                    }
                    else if (idx == optStrength) crop.Strength = (CropStrength)gp.Option()!.CurrentListOptionIndex;
                    else if (idx == optFloaters) crop.Floaters = floaters.CurrentValue;
                    else if (idx == optRotate)
                    {
                        double deg = 0.0;
                        // The prompt starts at 0 degrees each time, and a non-success result
                        // leaves the box unchanged.
                        if (RhinoGet.GetNumber("Rotation angle about the vertical axis (degrees)", false, ref deg) == Result.Success)
                            boxToLocal = RotateBox(model, boxToLocal, RhinoMath.ToRadians(deg));
                    }
                    else if (idx == optReset)
                    {
                        // Reset fits a box to all splats, with no hidden mask, and turns Floaters
                        // off.
                        boxToLocal = Placement.WorldAlignedBox(asset.Data, null, model, 0.0);
                        crop.Floaters = false;
                    }
                    // Every option refreshes the preview, including ones that changed only crop
                    // settings.
                    SplatConduit.CropPreview[serial] = (boxToLocal, crop);
                    doc.Views.Redraw();
                }
            }
        }
        finally
        {
            // Runs on Cancel, Enter and exceptions alike, so no stale table entry or highlighted
            // handle outlives the command.
            SplatConduit.CropPreview.Remove(serial);
            SplatConduit.CropModel.Remove(serial);
            HotHandle = -1;
        }

        // Commit: rebuild the splat object with the final crop box and settings.
        splat.Rebuild(doc, asset, boxToLocal, crop);
        doc.Views.Redraw();
        return Result.Success;
    }

    // face handles: index 2*axis+high at the center of each box face (handle 6 is the rotate
    // handle, placed beyond the box's +X face at the top)
    internal static Point3d HandleInBox(int k)
    {
        if (k == RotateHandle) return new Point3d(1.3, 0.5, 1.0);
        // Face handle: the coordinate on axis k/2 is set to 0 or 1 and the other two stay at 0.5;
        // for example, k = 5 gives (0.5, 0.5, 1).
        var p = new Point3d(0.5, 0.5, 0.5);
        p[k / 2] = k % 2;
        return p;
    }
    internal const int HandleCount = 7; // 6 faces + the rotate handle

    // Spin the crop box about world +z through its center, expressed back in the model's
    // local frame.
    internal static Transform RotateBox(Transform model, Transform boxToLocal, double angleRadians)
    {
        // A non-invertible model leaves the box unchanged, since the rotated box could not be
        // taken back into the local frame.
        if (!model.TryGetInverse(out Transform modelInv)) return boxToLocal;
        Transform bl2w = model * boxToLocal;
        var center = bl2w * new Point3d(0.5, 0.5, 0.5);
        // The rotation multiplies from the left, so it spins the world-placed box about its own
        // world center, and modelInv returns the result to the local frame. The center stays
        // fixed, so repeated calls spin the box in place.
        return modelInv * Transform.Rotation(angleRadians, Vector3d.ZAxis, center) * bl2w;
    }
}

/// <summary>Double-clicking a splat in the viewport opens the crop adjustment.</summary>
internal sealed class SplatDoubleClick : MouseCallback
{
    protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
        // Ignored while any command runs, which also keeps it from starting the crop command
        // during itself.
        if (Command.InCommand()) return;
        var doc = e.View?.Document;
        if (doc == null) return;
        // Only an already selected splat reacts.
        var splat = doc.Objects.GetSelectedObjects(false, false).OfType<SplatProxyObject>().FirstOrDefault();
        if (splat == null || !splat.TryGetBoxToWorld(out Transform bl2w)) return;

        // only when the double-click lands on the (selected) splat's own box
        var vp = e.View!.ActiveViewport;
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        // Screen rectangle around the eight projected corners. Bits 0, 1 and 2 of k give x, y and
        // z, so k = 6 is corner (0, 1, 1). The rectangle can exceed the box's projected outline,
        // so clicks just beside the box also count.
        for (int k = 0; k < 8; k++)
        {
            var p = vp.WorldToClient(bl2w * new Point3d(k & 1, (k >> 1) & 1, (k >> 2) & 1));
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        var sp = e.ViewportPoint;
        if (sp.X < minX || sp.X > maxX || sp.Y < minY || sp.Y > maxY) return;

        e.Cancel = true; // no rename-on-double-click
        // never start the command nested inside another command/double-click — defer to the UI thread
        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.RunScript("_SplatCrop", false)));
    }
}

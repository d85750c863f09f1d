using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GaussianSplat.Data;
using GaussianSplat.Render;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace GaussianSplat.Doc
{
    /// <summary>
    /// Document object of one splat scene. Its mesh is what the document keeps and what snapping
    /// sees: vertices 0-7 are the crop box corners k = (k&amp;1, k&gt;&gt;1&amp;1, k&gt;&gt;2&amp;1) of the unit
    /// cube, then the six box faces, then the snap patches. The mesh is built in model-local space and
    /// moved to world by the model transform, so Rhino's own moves carry the splats with it; the
    /// splats themselves are drawn by SplatConduit.
    /// </summary>
    public class SplatProxyObject : CustomMeshObject
    {
        const string PathKey = "GaussianSplat.Path";
        const string LocalBoxKey = "GaussianSplat.LocalBox";
        const string CropKey = "GaussianSplat.Crop";

        /// <summary>Serials of the proxies that are in a document.</summary>
        public static HashSet<uint> LiveSerials { get; } = new HashSet<uint>();

        /// <summary>Rhino creates the duplicate of a custom object through this constructor.</summary>
        public SplatProxyObject() { }

        public SplatProxyObject(Mesh mesh) : base(mesh) { }

        /// <summary>The normalized source path, the SplatCache key.</summary>
        public string SourcePath => Attributes.GetUserString(PathKey) ?? "";

        /// <summary>A copy read from the user string; changes are stored by Rebuild.</summary>
        public CropSettings Crop => CropSettings.Parse(Attributes.GetUserString(CropKey));

        public static bool HasSplatMetadata(RhinoObject obj) =>
            !string.IsNullOrEmpty(obj.Attributes.GetUserString(PathKey)) &&
            TryParseTransform(obj.Attributes.GetUserString(LocalBoxKey), out _);

        /// <summary>Unit box to world, from the corners at the box origin (vertex 0) and one step
        /// along each box axis (vertices 1, 2 and 4).</summary>
        public bool TryGetBoxToWorld(out Transform boxToWorld)
        {
            boxToWorld = Transform.Identity;
            if (Geometry is not Mesh mesh || mesh.Vertices.Count < 8) return false;
            var origin = mesh.Vertices.Point3dAt(0);
            for (int axis = 0; axis < 3; axis++)
            {
                var edge = mesh.Vertices.Point3dAt(1 << axis) - origin;
                boxToWorld[0, axis] = edge.X;
                boxToWorld[1, axis] = edge.Y;
                boxToWorld[2, axis] = edge.Z;
            }
            boxToWorld.M03 = origin.X;
            boxToWorld.M13 = origin.Y;
            boxToWorld.M23 = origin.Z;
            return true;
        }

        /// <summary>Model (local to world) is box-to-world times the inverse of the stored box-to-local.</summary>
        public bool TryGetTransforms(out Transform model, out Transform boxToLocal)
        {
            model = Transform.Identity;
            if (!TryParseTransform(Attributes.GetUserString(LocalBoxKey), out boxToLocal) ||
                !TryGetBoxToWorld(out var boxToWorld) || !boxToLocal.TryGetInverse(out var localToBox))
                return false;
            model = boxToWorld * localToBox;
            return true;
        }

        public bool TryGetModelTransform(out Transform model) => TryGetTransforms(out model, out _);

        /// <summary>Rebuilds the mesh with the stored box and crop at the current SnapDetail.</summary>
        public bool Rebuild(RhinoDoc doc, SplatAsset asset) =>
            TryGetTransforms(out _, out var boxToLocal) && Rebuild(doc, asset, boxToLocal, Crop);

        /// <summary>Replaces this object by one with a new mesh and the given box and crop.</summary>
        public bool Rebuild(RhinoDoc doc, SplatAsset asset, Transform boxToLocal, CropSettings crop)
        {
            if (!TryGetModelTransform(out var model)) return false;
            var replacement = new SplatProxyObject(BuildMesh(asset, model, boxToLocal, crop));
            if (!doc.Objects.Replace(new ObjRef(this), replacement)) return false;
            var attributes = replacement.Attributes.Duplicate();
            SetUserStrings(attributes, SourcePath, boxToLocal, crop);
            return doc.Objects.ModifyAttributes(replacement, attributes, true);
        }

        internal static Mesh BuildMesh(SplatAsset asset, Transform model, Transform boxToLocal, CropSettings crop)
        {
            var mesh = new Mesh();
            for (int k = 0; k < 8; k++) mesh.Vertices.Add(boxToLocal * Corner(k));
            // The six box faces: z = 0, z = 1, y = 0, y = 1, x = 0, x = 1.
            mesh.Faces.AddFace(0, 2, 3, 1);
            mesh.Faces.AddFace(4, 5, 7, 6);
            mesh.Faces.AddFace(0, 1, 5, 4);
            mesh.Faces.AddFace(2, 6, 7, 3);
            mesh.Faces.AddFace(0, 4, 6, 2);
            mesh.Faces.AddFace(1, 3, 7, 5);
            var hidden = crop.Floaters ? asset.GetAutoCrop(crop.Strength, true)!.Hidden : null;
            SnapSurface.Append(mesh, asset.Data, boxToLocal, hidden!, SplatConduit.SnapDetail);
            mesh.Transform(model);
            return mesh;
        }

        internal static void SetUserStrings(ObjectAttributes attributes, string path, Transform boxToLocal, CropSettings crop)
        {
            attributes.SetUserString(PathKey, path);
            attributes.SetUserString(LocalBoxKey, string.Join(" ",
                Enumerable.Range(0, 16).Select(i => boxToLocal[i / 4, i % 4].ToString("R", CultureInfo.InvariantCulture))));
            attributes.SetUserString(CropKey, crop.ToString());
        }

        /// <summary>Draws the twelve edges of the unit box mapped by <paramref name="boxToWorld"/>.</summary>
        public static void DrawBox(DisplayPipeline display, Transform boxToWorld, Color color, int thickness)
        {
            for (int k = 0; k < 8; k++)
                for (int axis = 0; axis < 3; axis++)
                    if ((k & (1 << axis)) == 0)
                        display.DrawLine(boxToWorld * Corner(k), boxToWorld * Corner(k | (1 << axis)), color, thickness);
        }

        protected override void OnAddToDocument(RhinoDoc doc)
        {
            LiveSerials.Add(RuntimeSerialNumber);
            base.OnAddToDocument(doc);
        }

        protected override void OnDeleteFromDocument(RhinoDoc doc)
        {
            LiveSerials.Remove(RuntimeSerialNumber);
            base.OnDeleteFromDocument(doc);
        }

        /// <summary>Only the box outline; the splats are the conduit's.</summary>
        protected override void OnDraw(DrawEventArgs e)
        {
            if (TryGetBoxToWorld(out var boxToWorld))
                DrawBox(e.Display, boxToWorld, IsSelected(false) > 0 ? Color.Yellow : Color.Black, 1);
        }

        static Point3d Corner(int k) => new Point3d(k & 1, (k >> 1) & 1, (k >> 2) & 1);

        static bool TryParseTransform(string? text, out Transform transform)
        {
            transform = Transform.Identity;
            var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 16) return false;
            for (int i = 0; i < 16; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
                transform[i / 4, i % 4] = v;
            }
            return true;
        }
    }
}

/*
 * Converts selected splat proxies into document point clouds, keeping only splats inside each
 * object's crop box. When the Floaters setting is on, it also drops splats outside the auto-crop
 * mask. Points are collected in the model's local frame with their base colors, moved to world by
 * the model transform, and added with the proxy's attributes minus its splat user strings.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using GaussianSplat.Data;
using GaussianSplat.Doc;

namespace GaussianSplat.Commands;

public class SplatToPointCloudCommand : Command
{
    public override string EnglishName => "SplatToPointCloud";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select gaussian splats");
        go.GeometryFilter = ObjectType.Mesh;
        go.SetCustomGeometryFilter((obj, _, _) => obj is SplatProxyObject);
        // At least one object, with no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Result.Success) return go.CommandResult();

        int created = 0;
        foreach (ObjRef r in go.Objects())
        {
            if (r.Object() is not SplatProxyObject splat) continue;
            if (!splat.TryGetTransforms(out Transform m, out Transform boxToLocal)) continue;
            // The inverse of boxToLocal takes local positions into unit-cube coordinates for the
            // [0, 1] containment test; objects without one are skipped.
            if (!boxToLocal.TryGetInverse(out Transform inv)) continue;

            var asset = SplatCache.TryGet(splat.SourcePath);
            if (asset == null)
            {
                try { asset = SplatCache.Add(splat.SourcePath, SplatCache.LoadFile(splat.SourcePath)); }
                catch (System.Exception ex) { RhinoApp.WriteLine("Could not load " + splat.SourcePath + ": " + ex.Message); continue; }
            }

            var crop = splat.Crop;
            byte[]? hidden = crop.Floaters ? asset.GetAutoCrop(crop.Strength, true).Hidden : null;
            var data = asset.Data;
            var pts = new List<Point3d>();
            var cols = new List<System.Drawing.Color>();
            for (int i = 0; i < data.Count; i++)
            {
                // A non-zero mask byte marks a splat that auto-crop hides.
                if (hidden != null && hidden[i] != 0) continue;
                var local = new Point3d(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]);
                var box = inv * local;
                // Bounds are inclusive, so splats lying exactly on a face are kept.
                if (box.X < 0 || box.Y < 0 || box.Z < 0 || box.X > 1 || box.Y > 1 || box.Z > 1) continue;
                uint rgba = data.Colors[i];
                pts.Add(local);
                // Packed color has red in the low byte, green next and blue third; the top byte is
                // ignored and alpha is forced to 255. For example, 0x00FF8040 gives R 0x40, G
                // 0x80, B 0xFF.
                cols.Add(System.Drawing.Color.FromArgb(255, (int)(rgba & 0xFF), (int)((rgba >> 8) & 0xFF), (int)((rgba >> 16) & 0xFF)));
            }

            var cloud = new PointCloud();
            cloud.AddRange(pts, cols);
            cloud.Transform(m);
            var atts = splat.Attributes.Duplicate();
            // Removing these keys keeps the copied attributes from carrying the splat's path, box
            // and crop onto the point cloud.
            atts.DeleteUserString("GaussianSplat.Path");
            atts.DeleteUserString("GaussianSplat.LocalBox");
            atts.DeleteUserString("GaussianSplat.Crop");
            doc.Objects.AddPointCloud(cloud, atts);
            created++;
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine($"Created {created} point cloud(s).");
        // Returns Nothing rather than Success when every object was skipped.
        return created > 0 ? Result.Success : Result.Nothing;
    }
}

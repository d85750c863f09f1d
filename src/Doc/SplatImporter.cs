using System;
using System.IO;
using GaussianSplat.Data;
using GaussianSplat.Render;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GaussianSplat.Doc
{
    /// <summary>
    /// Reads a splat file into the cache and adds one SplatProxyObject for it.
    /// </summary>
    public static class SplatImporter
    {
        /// <summary>3DGS PLY files are y-down, SPZ files y-up; anything else is taken as z-up.</summary>
        public static UpAxis DefaultUpAxis(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ply": return UpAxis.YDown;
                case ".spz": return UpAxis.YUp;
                default: return UpAxis.ZUp;
            }
        }

        public static Guid Import(RhinoDoc doc, string path) =>
            Import(doc, path, DefaultUpAxis(path), true, SplatConduit.LevelOnImport);

        /// <summary>Returns the new object's id, or Guid.Empty with the reason written.</summary>
        public static Guid Import(RhinoDoc doc, string path, UpAxis up, bool select, bool level)
        {
            string name = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine($"Gaussian Splat: file not found: {path}");
                return Guid.Empty;
            }
            SplatAsset asset;
            try { asset = SplatCache.Add(path, SplatCache.LoadFile(path)); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Gaussian Splat: could not read {name}: {ex.Message}");
                return Guid.Empty;
            }

            var model = SplatData.AxisConversion(up);
            // With auto-crop the floaters at Medium are hidden and the box wraps the rest with a 0.005
            // margin, as the crop command's Auto does; otherwise the box fits every splat, as Reset does.
            var crop = new CropSettings { Floaters = SplatConduit.AutoCropOnImport };
            var hidden = crop.Floaters ? asset.GetAutoCrop(crop.Strength, true)!.Hidden : null;
            var leveling = Transform.Identity;
            double tilt = 0;
            bool leveled = level && Placement.TryLevel(asset.Data, hidden, model, out leveling, out tilt);
            if (leveled) model = leveling * model;
            var boxToLocal = Placement.WorldAlignedBox(asset.Data, hidden, model, crop.Floaters ? 0.005 : 0.0);

            var proxy = new SplatProxyObject(SplatProxyObject.BuildMesh(asset, model, boxToLocal, crop));
            var attributes = new ObjectAttributes { Name = name };
            SplatProxyObject.SetUserStrings(attributes, asset.Path, boxToLocal, crop);
            proxy.Attributes = attributes;
            doc.Objects.AddRhinoObject(proxy);
            if (select) proxy.Select(true);
            RhinoApp.WriteLine($"Gaussian Splat: imported {name}: {asset.Data.Count:N0} splats, SH degree {asset.Data.ShDegree}" +
                (leveled ? $", floor leveled (tilt {tilt:F1}°)." : "."));
            return proxy.Id;
        }
    }
}

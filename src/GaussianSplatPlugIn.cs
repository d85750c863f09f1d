using System;
using System.IO;
using GaussianSplat.Commands;
using GaussianSplat.Data;
using GaussianSplat.Doc;
using GaussianSplat.IO;
using GaussianSplat.Render;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace GaussianSplat
{
  /// <summary>
  /// Imports .spz and .ply files; a .ply that is not a splat file is passed back to the host's
  /// importer instead of being read here.
  /// </summary>
  public class GaussianSplatPlugIn : FileImportPlugIn
  {
    public static GaussianSplatPlugIn? Instance { get; private set; }

    private Commands.SplatDoubleClick? _doubleClick;

    /// <summary>
    /// Re-entrancy guard for the PLY fallback below. See ReadFile.
    /// </summary>
    private bool _delegating;

    public GaussianSplatPlugIn()
    {
      // The last constructed instance is published so other code can reach the plug-in's settings.
      Instance = this;
    }

    /// <summary>
    /// Loads at startup so the saved display settings and the double-click handler are in place
    /// before any splat is drawn or clicked.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // Display settings are plug-in wide.
      SplatConduit.SplatScale         = (float)Settings.GetDouble("SplatScale", 1.0);
      SplatConduit.UseSplatRendering  = Settings.GetBool("UseSplatRendering", true);
      // A stored degree outside 0 to 3 is clamped, so a hand-edited setting cannot ask for more
      // harmonic bands than are supported.
      SplatConduit.MaxShDegree        = Math.Clamp(Settings.GetInteger("MaxShDegree", 3), 0, 3);
      SplatConduit.AutoCropOnImport   = Settings.GetBool("AutoCropOnImport", true);
      SplatConduit.LevelOnImport      = Settings.GetBool("LevelOnImport", true);
      SplatConduit.SnapDetail         = Settings.GetEnumValue<Doc.SnapDetail>("SnapDetail", Doc.SnapDetail.Medium);
      SplatConduit.Instance.Enabled   = true;

      // Repair document-owned native render proxies after undo/redo.
      Doc.ProxyRestorer.Enable();

      // Double-click handler. Single instance, persists for the session.
      _doubleClick = new SplatDoubleClick { Enabled = true };

      return LoadReturnCode.Success;
    }

    /// <summary>
    /// Persists display settings across sessions.
    /// </summary>
    public void PersistDisplaySettings()
    {
      Settings.SetDouble("SplatScale",        SplatConduit.SplatScale);
      Settings.SetBool("UseSplatRendering",   SplatConduit.UseSplatRendering);
      Settings.SetInteger("MaxShDegree",      SplatConduit.MaxShDegree);
      Settings.SetBool("AutoCropOnImport",    SplatConduit.AutoCropOnImport);
      Settings.SetBool("LevelOnImport",       SplatConduit.LevelOnImport);
      Settings.SetEnumValue<Doc.SnapDetail>("SnapDetail", SplatConduit.SnapDetail);

      // Only the Set calls above are written out; settings changed without a call to this method
      // are lost at the end of the session.
      SaveSettings();
    }

    protected override FileTypeList AddFileTypes(FileReadOptions options)
    {
      var types = new FileTypeList();
      types.AddFileType("Gaussian Splat SPZ (*.spz)", "spz");
      types.AddFileType("Gaussian Splat PLY (*.ply)", "ply");
      return types;
    }

    protected override bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options)
    {
      // doc.Import can route the same PLY back to this reader; returning false here lets the host
      // move on to its own PLY reader instead of recursing.
      if (_delegating)
        return false;

      // PLY is dual-use: Gaussian splats (scale/rot/opacity) and meshes
      // (Stanford). Splat-looking PLYs import as splats; everything else is
      // handed back to Rhino's own import, so mesh imports keep working.
      if (Path.GetExtension(filename).Equals(".ply", StringComparison.OrdinalIgnoreCase) &&
          !PlyReader.IsSplatPly(filename))
      {
        _delegating = true;
        try
        {
          // Success from the host's reader ends the import; if it fails the flag is still cleared
          // before the message below is written.
          if (doc.Import(filename))
            return true;
        }
        finally { _delegating = false; }

        RhinoApp.WriteLine($"Gaussian Splat: {Path.GetFileName(filename)} is not a Gaussian splat PLY (no scale/rot/opacity properties). Use Import with the \"Stanford PLY\" file type for meshes.");
        return false;
      }

      var id = SplatImporter.Import(doc, filename);
      // An empty id means the splat import failed, which the host sees as a failed read.
      return id != Guid.Empty;
    }
  }
}

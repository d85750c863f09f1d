/*
 * Imports a gaussian splat file into the document. The path comes from a file dialog when the
 * command runs interactively, or from the command line when it is scripted. The user then picks
 * the file's up axis and whether to level the floor, and all three are passed to
 * SplatImporter.Import. The command succeeds only when the importer returns a non-empty object id.
 */
namespace GaussianSplat.Commands;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using System;
using GaussianSplat.Data;
using GaussianSplat.Doc;

public class SplatImportCommand : Rhino.Commands.Command
{
    public override string EnglishName => "SplatImport";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        string path = string.Empty;
        if (mode == RunMode.Interactive)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import Gaussian Splat",
                Filter = "Gaussian Splats (*.ply;*.spz)|*.ply;*.spz|All files (*.*)|*.*",
            };
            if (!dlg.ShowOpenDialog()) return Rhino.Commands.Result.Cancel;
            path = dlg.FileName;
        }
        else
        {
            var rc = RhinoGet.GetString("File name", false, ref path);
            if (rc != Rhino.Commands.Result.Success) return rc;
            // Scripted file names may arrive wrapped in quotes, so surrounding quote characters
            // are stripped before use.
            path = path.Trim('"');
        }

        var opt = new GetOption();
        opt.SetCommandPrompt("Up axis of the file");
        opt.AcceptNothing(true);
        // The up-axis list starts at the value SplatImporter.DefaultUpAxis gives for this path.
        // The chosen list index is later cast straight back to UpAxis, so the list position must
        // equal the enum value.
        var up = SplatImporter.DefaultUpAxis(path);
        int upIndex = opt.AddOptionEnumList("UpAxis", up);
        var level = new OptionToggle(Render.SplatConduit.LevelOnImport, "No", "Yes");
        opt.AddOptionToggle("LevelFloor", ref level);
        GetResult getopt;
        // Repeat while the user clicks options. The toggle updates itself through its reference,
        // so only the enum list choice is tracked by hand.
        while (true)
        {
            getopt = opt.Get();
            if (getopt != GetResult.Option) break;
            if (opt.OptionIndex() == upIndex) up = (UpAxis)opt.Option().CurrentListOptionIndex;
        }
        // Only Cancel aborts. Pressing Enter, which is accepted as nothing, imports with the
        // current choices.
        if (getopt == GetResult.Cancel) return Rhino.Commands.Result.Cancel;

        var id = SplatImporter.Import(doc, path, up, true, level.CurrentValue);
        return id != System.Guid.Empty ? Rhino.Commands.Result.Success : Rhino.Commands.Result.Failure;
    }
}

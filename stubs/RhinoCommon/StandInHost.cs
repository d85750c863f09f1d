// The stand-in host: Rhino's own part. It loads a plug-in, keeps the document and its view, and runs
// commands from one token stream fed by the input it is given and by RhinoApp.RunScript.
using System.Collections.Concurrent;
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.Runtime
{
  public static class StandInHost
  {
    private static readonly LinkedList<string> _tokens = new();
    private static readonly ConcurrentQueue<Action> _uiQueue = new();
    private static readonly Dictionary<string, Command> _commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(FileImportPlugIn PlugIn, FileTypeList Types)> _importers = new();
    private static TextReader? _input;

    static StandInHost() { RhinoDoc.ActiveDoc = new RhinoDoc(); }

    /// <summary>Where plug-in settings files are kept.</summary>
    public static string SettingsFolder { get; set; } =
      Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify), "RhinoStandIn");

    /// <summary>Loads a constructed plug-in: its commands, its settings file, OnLoad, its file types.</summary>
    public static bool Load(PlugIn plugIn)
    {
      foreach (var type in plugIn.GetType().Assembly.GetTypes())
        if (type.IsPublic && !type.IsAbstract && type.IsSubclassOf(typeof(Command)))
        {
          var command = (Command)Activator.CreateInstance(type)!;
          _commands[command.EnglishName] = command;
        }
      plugIn.SettingsFile = Path.Combine(SettingsFolder, plugIn.GetType().Assembly.GetName().Name + ".settings");
      plugIn.Settings.Load(plugIn.SettingsFile);
      string error = "";
      if (plugIn.Load(ref error) != LoadReturnCode.Success)
      {
        Console.WriteLine($"Unable to load {plugIn.GetType().Name}: {error}");
        return false;
      }
      if (plugIn is FileImportPlugIn importer) _importers.Add((importer, importer.FileTypes(new FileReadOptions())));
      return true;
    }

    /// <summary>Forgets the loaded plug-ins and starts a new document, as a restart of Rhino does.</summary>
    public static void Reset()
    {
      foreach (var obj in RhinoDoc.ActiveDoc!.Objects) RhinoDoc.ActiveDoc.Objects.Delete(obj, true);
      _commands.Clear();
      _importers.Clear();
      _tokens.Clear();
      _uiQueue.Clear();
      _input = null;
      DisplayConduit.Active.Clear();
      MouseCallback.Active.Clear();
      RhinoDoc.ClearEvents();
      RhinoApp.ClearEvents();
      RhinoDoc.ActiveDoc = new RhinoDoc();
    }

    /// <summary>Runs the commands read from <paramref name="input"/> until it ends.</summary>
    public static void Run(TextReader input)
    {
      _input = input;
      while (RunNext()) { }
    }

    internal static bool RunScript(string script)
    {
      int before = _tokens.Count;
      foreach (var token in Tokenize(script).Reverse()) _tokens.AddFirst(token);
      while (_tokens.Count > before && RunNext()) { }
      return true;
    }

    internal static void Post(Action action) => _uiQueue.Enqueue(action);

    /// <summary>A command typed with a leading ' at a prompt runs inside the command that asked.</summary>
    internal static void RunTransparent(string name) => Execute(RhinoDoc.ActiveDoc!, name);

    /// <summary>The next token of the stream, or null at the end of input.</summary>
    internal static string? NextToken()
    {
      while (_tokens.Count == 0)
      {
        var line = _input?.ReadLine();
        if (line == null) return null;
        foreach (var token in Tokenize(line)) _tokens.AddLast(token);
      }
      var next = _tokens.First!.Value;
      _tokens.RemoveFirst();
      return next;
    }

    internal static System.Drawing.Point ParsePixel(string? token)
    {
      var xy = (token ?? "").Split(',');
      return xy.Length == 2 && int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) &&
        int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ? new(x, y) : new(-1, -1);
    }

    /// <summary>File > Import: the import plug-ins that list the extension are asked in turn.</summary>
    internal static bool Import(RhinoDoc doc, string path)
    {
      if (!File.Exists(path))
      {
        Console.WriteLine("File not found: " + path);
        return false;
      }
      var extension = Path.GetExtension(path).TrimStart('.');
      foreach (var (plugIn, types) in _importers.ToList())
        for (int i = 0; i < types.Types.Count; i++)
          if (types.Types[i].Extension.Equals(extension, StringComparison.OrdinalIgnoreCase) &&
              plugIn.Read(path, i, doc, new FileReadOptions()))
            return true;
      return false;
    }

    private static IEnumerable<string> Tokenize(string text)
    {
      var token = new System.Text.StringBuilder();
      bool quoted = false, any = false;
      foreach (char c in text + " ")
      {
        if (c == '"') { quoted = !quoted; any = true; }
        else if (char.IsWhiteSpace(c) && !quoted)
        {
          if (any) yield return token.ToString();
          token.Clear();
          any = false;
        }
        else { token.Append(c); any = true; }
      }
    }

    private static bool RunNext()
    {
      var token = NextToken();
      if (token == null) return false;
      var doc = RhinoDoc.ActiveDoc!;
      try { Execute(doc, token); }
      catch (Exception e) { Console.WriteLine($"{token} failed: {e.GetType().Name}: {e.Message}"); }
      while (_uiQueue.TryDequeue(out var action)) action();
      RhinoApp.RaiseIdle();
      RhinoDoc.ActiveDoc!.Views.Redraw();
      return true;
    }

    /// <summary>A leading "-" runs the command scripted, a leading "_" is dropped.</summary>
    private static void Execute(RhinoDoc doc, string token)
    {
      var name = token.TrimStart('_');
      var mode = RunMode.Interactive;
      if (name.StartsWith('-')) { mode = RunMode.Scripted; name = name[1..].TrimStart('_'); }
      var view = doc.Views.ActiveView;
      switch (name.ToLowerInvariant())
      {
        case "import": doc.Import(NextToken() ?? ""); break;
        case "saveas": SaveAs(doc, NextToken() ?? ""); break;
        case "open": Open(doc, NextToken() ?? ""); break;
        case "selall": foreach (var obj in doc.Objects) obj.Select(true); break;
        case "selnone": doc.Objects.UnselectAll(); break;
        case "zoom":
          if ("Extents".Equals(NextToken(), StringComparison.OrdinalIgnoreCase)) view.ZoomExtents();
          break;
        case "viewcapturetofile": view.CaptureToFile(NextToken() ?? ""); break;
        case "doubleclick":
          var args = new MouseCallbackEventArgs(view, ParsePixel(NextToken()));
          foreach (var callback in MouseCallback.Active.ToList()) if (!args.Cancel) callback.DoubleClick(args);
          break;
        default:
          if (_commands.TryGetValue(name, out var command)) command.Run(doc, mode);
          else Console.WriteLine("Unknown command: " + token);
          break;
      }
    }

    /// <summary>Writes the objects through Rhino3dm; a custom mesh object is written as its mesh.</summary>
    private static void SaveAs(RhinoDoc doc, string path)
    {
      using var file = new File3dm();
      foreach (var obj in doc.Objects)
      {
        if (obj.Geometry is Mesh mesh) file.Objects.AddMesh(mesh, obj.Attributes);
        else if (obj.Geometry is PointCloud cloud) file.Objects.AddPointCloud(cloud, obj.Attributes);
      }
      if (!file.Write(path, 8)) Console.WriteLine("Unable to write " + path);
    }

    /// <summary>Clears the document and adds each mesh and point cloud as a plain object.</summary>
    private static void Open(RhinoDoc doc, string path)
    {
      using var file = File.Exists(path) ? File3dm.Read(path) : null;
      if (file == null) { Console.WriteLine("Unable to open " + path); return; }
      foreach (var obj in doc.Objects) doc.Objects.Delete(obj, true);
      foreach (var item in file.Objects)
      {
        if (item.Geometry is Mesh mesh) doc.Objects.AddMesh(mesh.DuplicateMesh(), item.Attributes.Duplicate());
        else if (item.Geometry is PointCloud cloud) doc.Objects.AddPointCloud((PointCloud)cloud.Duplicate(), item.Attributes.Duplicate());
      }
      RhinoDoc.RaiseEndOpenDocument(doc, path);
    }
  }
}

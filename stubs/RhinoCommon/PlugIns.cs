// Stand-in for RhinoCommon's plug-in classes (Rhino.PlugIns, Rhino.PersistentSettings,
// Rhino.FileIO.FileReadOptions). StandInHost loads a plug-in as Rhino does.
using System.Globalization;

namespace Rhino
{
  /// <summary>Plug-in settings, kept in the host's settings file as one key=value line each.</summary>
  public class PersistentSettings
  {
    private readonly Dictionary<string, string> _values = new();

    public double GetDouble(string key, double defaultValue) =>
      _values.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    public bool GetBool(string key, bool defaultValue) =>
      _values.TryGetValue(key, out var s) && bool.TryParse(s, out var v) ? v : defaultValue;
    public int GetInteger(string key, int defaultValue) =>
      _values.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    public T GetEnumValue<T>(string key, T defaultValue) where T : struct, Enum =>
      _values.TryGetValue(key, out var s) && Enum.TryParse<T>(s, out var v) ? v : defaultValue;

    public void SetDouble(string key, double value) => _values[key] = value.ToString("R", CultureInfo.InvariantCulture);
    public void SetBool(string key, bool value) => _values[key] = value.ToString();
    public void SetInteger(string key, int value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);
    public void SetEnumValue<T>(string key, T value) where T : struct, Enum => _values[key] = value.ToString();

    internal void Load(string path)
    {
      _values.Clear();
      if (!File.Exists(path)) return;
      foreach (var line in File.ReadAllLines(path))
      {
        int eq = line.IndexOf('=');
        if (eq > 0) _values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
      }
    }

    internal void Save(string path)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      File.WriteAllLines(path, _values.Select(kv => kv.Key + "=" + kv.Value));
    }
  }
}

namespace Rhino.FileIO
{
  /// <summary>
  /// Carries no settings in this stub, whereas Rhino's FileReadOptions holds flags such as whether
  /// the file is being opened or imported.
  /// </summary>
  public class FileReadOptions
  {
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success = 1 }

  public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }

  public abstract class PlugIn
  {
    internal string SettingsFile = "";

    public PersistentSettings Settings { get; } = new();

    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    /// <summary>Writes the settings to the host's settings file.</summary>
    public void SaveSettings() => Settings.Save(SettingsFile);

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
  }

  public abstract class FileImportPlugIn : PlugIn
  {
    protected abstract FileTypeList AddFileTypes(Rhino.FileIO.FileReadOptions options);

    protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, Rhino.FileIO.FileReadOptions options);

    internal FileTypeList FileTypes(Rhino.FileIO.FileReadOptions options) => AddFileTypes(options);

    internal bool Read(string filename, int index, RhinoDoc doc, Rhino.FileIO.FileReadOptions options) =>
      ReadFile(filename, index, doc, options);
  }

  public class FileTypeList
  {
    internal readonly List<(string Description, string Extension)> Types = new();

    public int AddFileType(string description, string extension)
    {
      Types.Add((description, extension.TrimStart('.')));
      return Types.Count - 1;
    }
  }
}

// Stand-in for RhinoCommon's command-line input (Rhino.Input, Rhino.Input.Custom) and the parts of
// Rhino.UI that the plug-in uses. Every prompt reads the host's token stream: Enter, Escape,
// Name=Value or Name Value for an option, or a transparent command such as 'ViewCaptureToFile; GetPoint
// also takes "x,y,z" and the stand-in's "Drag x0,y0 x1,y1" in view pixels.
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Input
{
  public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Point = 6, Object = 12 }

  public static class RhinoGet
  {
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
      var token = Read(prompt, acceptNothing, out var rc);
      if (token != null) outputString = token;
      return rc;
    }

    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
    {
      while (true)
      {
        var token = Read($"{prompt} <{outputNumber.ToString(CultureInfo.InvariantCulture)}>", acceptNothing, out var rc);
        if (token == null) return rc;
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { outputNumber = v; return rc; }
        Console.WriteLine("Number expected: " + token);
      }
    }

    private static string? Read(string prompt, bool acceptNothing, out Result rc)
    {
      Console.WriteLine(prompt + ":");
      var token = StandInHost.NextToken();
      rc = Result.Success;
      if (token == null || token.Equals("Escape", StringComparison.OrdinalIgnoreCase)) rc = Result.Cancel;
      else if (token.Equals("Enter", StringComparison.OrdinalIgnoreCase)) rc = acceptNothing ? Result.Nothing : Result.Cancel;
      else return token;
      return null;
    }
  }
}

namespace Rhino.Input.Custom
{
  public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

  public class OptionToggle
  {
    internal readonly string Off, On;
    public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
    public bool CurrentValue { get; set; }
  }

  public class OptionDouble
  {
    internal readonly double Lower, Upper;
    public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public double CurrentValue { get; set; }
  }

  public class OptionInteger
  {
    internal readonly int Lower, Upper;
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public int CurrentValue { get; set; }
  }

  public class CommandLineOption
  {
    internal string[]? ListValues;
    internal OptionToggle? Toggle;
    internal OptionDouble? Number;
    internal OptionInteger? Integer;

    internal CommandLineOption(string englishName, int index) { EnglishName = englishName; Index = index; }

    public string EnglishName { get; }
    public int Index { get; }
    public int CurrentListOptionIndex { get; internal set; } = -1;

    internal bool HasValue => ListValues != null || Toggle != null || Number != null || Integer != null;

    public override string ToString() =>
      ListValues != null ? $"{EnglishName}={ListValues[CurrentListOptionIndex]}"
      : Toggle != null ? $"{EnglishName}={(Toggle.CurrentValue ? Toggle.On : Toggle.Off)}"
      : Number != null ? $"{EnglishName}={Number.CurrentValue.ToString(CultureInfo.InvariantCulture)}"
      : Integer != null ? $"{EnglishName}={Integer.CurrentValue}"
      : EnglishName;

    /// <summary>Toggles take their words, lists their member names, numbers invariant text within the limits.</summary>
    internal bool TrySet(string value)
    {
      bool Is(string word) => word.Equals(value, StringComparison.OrdinalIgnoreCase);
      if (ListValues != null)
      {
        int i = Array.FindIndex(ListValues, Is);
        if (i >= 0) CurrentListOptionIndex = i;
        return i >= 0;
      }
      if (Toggle != null)
      {
        if (!Is(Toggle.Off) && !Is(Toggle.On)) return false;
        Toggle.CurrentValue = Is(Toggle.On);
        return true;
      }
      if (Number != null)
      {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || d < Number.Lower || d > Number.Upper) return false;
        Number.CurrentValue = d;
        return true;
      }
      if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < Integer!.Lower || n > Integer.Upper) return false;
      Integer.CurrentValue = n;
      return true;
    }
  }

  public abstract class GetBaseClass
  {
    private string _prompt = "";
    private bool _acceptNothing;
    private readonly List<CommandLineOption> _options = new();
    private CommandLineOption? _option;
    internal GetResult LastResult = GetResult.NoResult;

    public void SetCommandPrompt(string prompt) => _prompt = prompt;
    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    /// <summary>Option indices start at 1, as in Rhino.</summary>
    public int AddOption(string englishName) => Add(new CommandLineOption(englishName, _options.Count + 1));

    public int AddOptionEnumList<T>(string englishName, T defaultValue) where T : struct, Enum =>
      Add(new CommandLineOption(englishName, _options.Count + 1)
      {
        ListValues = Enum.GetNames<T>(),
        CurrentListOptionIndex = Array.IndexOf(Enum.GetValues<T>(), defaultValue),
      });

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
      Add(new CommandLineOption(englishName, _options.Count + 1) { Toggle = toggleValue });

    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
      Add(new CommandLineOption(englishName, _options.Count + 1) { Number = numberValue });

    public int AddOptionInteger(string englishName, ref OptionInteger intValue) =>
      Add(new CommandLineOption(englishName, _options.Count + 1) { Integer = intValue });

    /// <summary>
    /// The prompt argument is dropped here; Rhino shows it when asking for the option's value.
    /// </summary>
    public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) =>
      AddOptionInteger(englishName, ref intValue);

    public CommandLineOption? Option() => _option;
    public int OptionIndex() => _option?.Index ?? -1;

    public Result CommandResult() => LastResult switch
    {
      GetResult.Cancel => Result.Cancel,
      GetResult.Nothing => Result.Nothing,
      GetResult.NoResult => Result.Failure,
      _ => Result.Success,
    };

    private int Add(CommandLineOption option)
    {
      _options.Add(option);
      return option.Index;
    }

    /// <summary>Prints the prompt with its options and reads tokens until one answers it;
    /// <paramref name="other"/> answers the tokens that are not options.</summary>
    internal GetResult Prompt(Func<string, GetResult?>? other = null)
    {
      _option = null;
      while (true)
      {
        Console.WriteLine(_prompt + (_options.Count > 0 ? " ( " + string.Join("  ", _options) + " )" : "") + ":");
        var token = StandInHost.NextToken();
        if (token == null || token.Equals("Escape", StringComparison.OrdinalIgnoreCase)) return LastResult = GetResult.Cancel;
        if (token.Equals("Enter", StringComparison.OrdinalIgnoreCase))
          return LastResult = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
        if (token.StartsWith('\''))
        {
          StandInHost.RunTransparent(token[1..]);
          continue;
        }

        int eq = token.IndexOf('=');
        var name = eq < 0 ? token : token[..eq];
        var option = _options.Find(o => o.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (option != null)
        {
          var value = !option.HasValue ? "" : eq < 0 ? StandInHost.NextToken() : token[(eq + 1)..];
          if (value == null) return LastResult = GetResult.Cancel;
          if (!option.HasValue || option.TrySet(value))
          {
            _option = option;
            return LastResult = GetResult.Option;
          }
          Console.WriteLine($"Invalid value for {option.EnglishName}: {value}");
          continue;
        }
        if (other?.Invoke(token) is { } result) return LastResult = result;
        Console.WriteLine("Unknown command option: " + token);
      }
    }
  }

  public class GetOption : GetBaseClass
  {
    public GetResult Get() => Prompt();
  }

  /// <summary>Takes the preselected objects that pass the filters; there is no picking.</summary>
  public class GetObject : GetBaseClass
  {
    private GetObjectGeometryFilter? _filter;
    private readonly List<ObjRef> _objects = new();

    public ObjectType GeometryFilter { get; set; }

    public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _filter = filter;

    public GetResult Get() => GetMultiple(1, 1);

    /// <summary>
    /// Only preselected objects are taken, so without enough of them the prompt here can end only
    /// in an option, Enter or Escape; Rhino lets the user pick objects instead.
    /// </summary>
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      _objects.Clear();
      foreach (var obj in RhinoDoc.ActiveDoc!.Objects.GetSelectedObjects(false, false))
      {
        if (maximumNumber > 0 && _objects.Count == maximumNumber) break;
        if ((GeometryFilter == ObjectType.None || (obj.ObjectType & GeometryFilter) != 0) &&
            (_filter == null || _filter(obj, obj.Geometry, ComponentIndex.Unset)))
          _objects.Add(new ObjRef(obj));
      }
      if (_objects.Count > 0 && _objects.Count >= minimumNumber) return LastResult = GetResult.Object;
      _objects.Clear();
      return Prompt();
    }

    public ObjRef Object(int index) => _objects[index];
    public ObjRef[] Objects() => _objects.ToArray();
  }

  public class GetPointMouseEventArgs : EventArgs
  {
    internal GetPointMouseEventArgs(RhinoViewport viewport, System.Drawing.Point windowPoint, bool leftButtonDown)
    {
      Viewport = viewport; WindowPoint = windowPoint; LeftButtonDown = leftButtonDown;
    }

    public RhinoViewport Viewport { get; }
    public System.Drawing.Point WindowPoint { get; }
    public bool LeftButtonDown { get; }
  }

  public class GetPoint : GetBaseClass
  {
    /// <summary>
    /// Both snap switches have empty bodies here, so they change nothing; in Rhino they turn object
    /// snaps and ortho on or off while the point is picked.
    /// </summary>
    public void PermitObjectSnap(bool permit) { }
    public void PermitOrthoSnap(bool permit) { }

    public GetResult Get() => Get(false);

    /// <summary>A typed "x,y,z" is a world point. "Drag x0,y0 x1,y1" presses the left button at x0,y0
    /// and, when the point is taken on mouse up, moves to x1,y1 before releasing it.</summary>
    public GetResult Get(bool onMouseUp) => Prompt(token =>
    {
      // A drag raises one mouse down and, on mouse up, one move; Rhino raises a move for each
      // motion of the cursor.
      if (token.Equals("Drag", StringComparison.OrdinalIgnoreCase))
      {
        var viewport = RhinoDoc.ActiveDoc!.Views.ActiveView.ActiveViewport;
        var from = StandInHost.ParsePixel(StandInHost.NextToken());
        var to = StandInHost.ParsePixel(StandInHost.NextToken());
        OnMouseDown(new GetPointMouseEventArgs(viewport, from, true));
        if (onMouseUp) OnMouseMove(new GetPointMouseEventArgs(viewport, to, true));
        return GetResult.Point;
      }
      // A typed point here raises no mouse events and its coordinates are only checked, not kept,
      // so the caller learns just that a point was given.
      var xyz = token.Split(',');
      return xyz.Length == 3 && xyz.All(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        ? GetResult.Point : null;
    });

    protected virtual void OnMouseDown(GetPointMouseEventArgs e) { }
    protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }
  }
}

namespace Rhino.UI
{
  /// <summary>The dialog takes the next token as the chosen file name; Escape cancels it.</summary>
  public class OpenFileDialog
  {
    public string Title { get; set; } = "";
    public string Filter { get; set; } = "";
    public string FileName { get; set; } = "";

    /// <summary>
    /// Filter is never applied and the typed name is not checked against the disk here, unlike
    /// Rhino's dialog, which lists files through the filter.
    /// </summary>
    public bool ShowOpenDialog()
    {
      Console.WriteLine(Title + ": file name:");
      var token = StandInHost.NextToken();
      if (token == null || token.Equals("Escape", StringComparison.OrdinalIgnoreCase)) return false;
      FileName = token;
      return true;
    }
  }

  public class MouseCallbackEventArgs : System.ComponentModel.CancelEventArgs
  {
    internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point viewportPoint) { View = view; ViewportPoint = viewportPoint; }

    public RhinoView? View { get; }
    public System.Drawing.Point ViewportPoint { get; }
  }

  public abstract class MouseCallback
  {
    internal static readonly List<MouseCallback> Active = new();

    public bool Enabled
    {
      get => Active.Contains(this);
      set { Active.Remove(this); if (value) Active.Add(this); }
    }

    protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }

    internal void DoubleClick(MouseCallbackEventArgs e) => OnMouseDoubleClick(e);
  }
}

// Stand-in for RhinoCommon's Rhino.Commands and RhinoApp. Commands are run by StandInHost from its
// token stream.
using Rhino.Commands;
using Rhino.Runtime;

namespace Rhino.Commands
{
  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

  public enum RunMode { Interactive = 0, Scripted = 1 }

  public abstract class Command
  {
    private static int _running;

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>True while a command runs.</summary>
    public static bool InCommand() => _running > 0;

    internal Result Run(RhinoDoc doc, RunMode mode)
    {
      _running++;
      try { return RunCommand(doc, mode); }
      finally { _running--; }
    }
  }
}

namespace Rhino
{
  public static class RhinoApp
  {
    /// <summary>Raised by the host after each top-level command.</summary>
    public static event EventHandler? Idle;

    public static void WriteLine(string message) => Console.WriteLine(message);

    public static void SetCommandPrompt(string prompt) => Console.WriteLine(prompt);

    /// <summary>Runs the script's commands from the front of the host's token stream; a command that
    /// asks for more input than the script holds reads on from the stream.</summary>
    public static bool RunScript(string script, bool echo) => StandInHost.RunScript(script);

    /// <summary>Queues the call for the host, which runs it after the current top-level command.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args) => StandInHost.Post(() => method.DynamicInvoke(args));

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    internal static void ClearEvents() => Idle = null;
  }
}

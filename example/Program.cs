// The start: does Rhino's part and no more. It constructs the plug-in, has the stand-in host load it
// as Rhino does at startup, and runs the commands typed on standard input until the input ends.
using GaussianSplat;
using Rhino.Runtime;

if (StandInHost.Load(new GaussianSplatPlugIn()))
  StandInHost.Run(Console.In);

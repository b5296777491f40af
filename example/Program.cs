// Loads the plug-in on the stand-in host as the mod loader does and prints what it registered.
// Usage: dotnet run --project example [-- --root DIR] [--without riskofoptions|survariants]
//        [<survivor> [<pick> <pick>]]  to play a run on that survivor with those crew picks
using System;
using System.Linq;
using Example;

var root = AppContext.BaseDirectory;
var rootAt = Array.IndexOf(args, "--root");
if (rootAt >= 0) root = args[rootAt + 1];
var without = args.Where((a, i) => i > 0 && args[i - 1] == "--without").Select(a => a.ToLowerInvariant()).ToList();

Host.Load(root, !without.Contains("riskofoptions"), !without.Contains("survariants"));
var play = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToArray();
if (play.Length == 0) Host.Describe(Console.Out);
else Host.Play(Console.Out, play[0], play.Skip(1).ToArray());

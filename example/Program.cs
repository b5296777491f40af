// Loads the plug-in on the stand-in host as the mod loader does and prints what it registered.
// Usage: dotnet run --project example [-- --root DIR] [--without riskofoptions|survariants]
using System;
using System.Linq;
using Example;

var root = AppContext.BaseDirectory;
var rootAt = Array.IndexOf(args, "--root");
if (rootAt >= 0) root = args[rootAt + 1];
var without = args.Where((a, i) => i > 0 && args[i - 1] == "--without").Select(a => a.ToLowerInvariant()).ToList();

Host.Load(root, !without.Contains("riskofoptions"), !without.Contains("survariants"));
Host.Describe(Console.Out);

using System;
using System.Diagnostics;
using System.IO;
using Example;
using Xunit;

namespace CommandoDrone.Tests;

/// <summary>
/// The plug-in loaded once for the whole test run, as the example loads it: RiskOfOptions and
/// Survariants beside it, and "Experimental content" set to true in its config file before the load.
/// </summary>
public sealed class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "commandodrone-tests-" + Environment.ProcessId);

    public Game()
    {
        var config = Path.Combine(Root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, CommandoDronePlugin.PluginGUID + ".cfg"), "[General]\nExperimental content = true\n");
        Host.Load(Root);
    }

    /// <summary>Runs the example in a process of its own, for a load the shared one can't show.</summary>
    public static string RunExample(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Tests share one data folder (ArenaConfig.folder is read once per process), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Setup
{
    /// <summary>A fresh HOME for this run, set before anything reads the user's data folder.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "hub-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }
}

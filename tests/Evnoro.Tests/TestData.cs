using System.Runtime.CompilerServices;

// The tests share one data folder (settings, presets, licence cache), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evnoro.Tests;

internal static class TestData
{
    /// <summary>
    /// The program keeps its files under LocalApplicationData, which .NET reads from XDG_DATA_HOME on
    /// Linux; every test run gets a fresh one, so the real data folder is never touched.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectDataFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "evnoro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public static string AppDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnoro");
}

/*
 * Gives the test run its own configuration root. Before any test runs, a fresh temporary folder is
 * created and XDG_CONFIG_HOME is pointed at it, so all tests share one profile.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateNo.Core.Tests;

/// <summary>Points ApplicationData (XDG_CONFIG_HOME) at a fresh temporary folder for the whole run.</summary>
internal static class TestProfile
{
    public static string Root { get; private set; } = "";

    public static string QuatenoDir => Path.Combine(Root, "quateno");

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "quateno-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}

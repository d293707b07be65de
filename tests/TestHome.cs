using System.Runtime.CompilerServices;

namespace SkyCarpet.Tests;

/// The game keeps its files under the local application data; the tests keep theirs in a folder of their own.
static class TestHome
{
    /// <summary>
    /// The process id in the name keeps test runs that overlap apart.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "skycarpet-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the assembly loads, before any test reaches the game's file paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Folder); // the folder must exist, or .NET names none
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }
}

using System.Runtime.CompilerServices;

namespace SkyCarpet.Tests;

/// The game keeps its files under the local application data; the tests keep theirs in a folder of their own.
static class TestHome
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "skycarpet-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // The folder must exist, or .NET answers LocalApplicationData with an empty path.
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }
}

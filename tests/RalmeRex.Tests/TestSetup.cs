using System.Runtime.CompilerServices;

namespace RalmeRex.Tests;

internal static class TestSetup
{
    // Keeps the program's LocalApplicationData (settings, app.db, history, credential store) in a folder of this run.
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ralmerex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}

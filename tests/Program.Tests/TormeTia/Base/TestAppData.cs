using System.Runtime.CompilerServices;

namespace Program.Tests.TormeTia.Base;

/// <summary>TormeTia keeps its settings, licence and logs under the user's application data: the tests use a temp folder.</summary>
internal static class TestAppData
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tormetia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseTempFolder()
    {
        // The folder must exist: GetFolderPath gives an empty path for a missing one.
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("APPDATA", Folder);
    }
}

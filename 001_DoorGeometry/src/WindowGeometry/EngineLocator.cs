/*
 * Works out how to launch the engine for a run, trying each option in turn. A configured
 * executable comes first, then a bundled `engine\scan2bim.exe` beside the add-in's assembly, then
 * `-m scan2bim` run by a Python interpreter. That interpreter is found by probing `--version`, and
 * the result is cached in a static field.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TormeTia.Revit.Infrastructure;

namespace WindowGeometry;

/// <summary>
/// Resolves the engine launch parameters (<see cref="ProcessSpec"/>).
/// </summary>
public static class EngineLocator {
    /// <summary>
    /// Null until the first call that needs an interpreter; after that it is reused for the rest of
    /// the process.
    /// </summary>
    private static string? pythonCommand;

    /// <summary>The interpreter command: `python` if it answers `--version`, else `py` if that does,
    /// else `python`. Decided once.</summary>
    private static string GetPythonCommand() {
        if (pythonCommand == null) {
            // Falls back to `python` when neither command answers, so `py` is chosen only when
            // `python` fails and `py` succeeds.
            pythonCommand = RespondsToVersion("python") || !RespondsToVersion("py") ? "python" : "py";
            Log.Info("Python engine: runs as '" + pythonCommand + "'");
        }
        return pythonCommand;
    }

    private static bool RespondsToVersion(string command) {
        try {
            ProcessStartInfo startInfo = new(command, "--version") {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process? process = Process.Start(startInfo);
            // Waits at most 5000 ms; a timeout or a nonzero exit counts as not answering.
            return process != null && process.WaitForExit(5000) && process.ExitCode == 0;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>One run's engine launch parameters, from settings once — see <see cref="ProcessSpec"/>'s summary for the layouts.</summary>
    public static ProcessSpec ResolveEngine(FitSettings settings) {
        // A blank or whitespace-only executable counts as unset, so the folder checks below run.
        if (!string.IsNullOrWhiteSpace(settings.EngineExecutable))
            return new(settings.EngineExecutable, settings.EngineArguments, settings.EngineWorkingDirectory);
        string? addinFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string engineExe = Path.Combine(addinFolder ?? "", "engine", "scan2bim.exe");
        if (File.Exists(engineExe))
            return new(engineExe, "", Path.GetDirectoryName(engineExe) ?? "");
        string sourceFolder = Path.Combine(addinFolder ?? "", "engine-src");
        // Only the presence of a `scan2bim` subfolder is checked before `engine-src` is used as
        // the working directory.
        if (Directory.Exists(Path.Combine(sourceFolder, "scan2bim")))
            return new(GetPythonCommand(), "-m scan2bim", sourceFolder);
        return new(GetPythonCommand(), "-m scan2bim", "");
    }
}

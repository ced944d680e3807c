namespace WindowGeometry;

/// <summary>
/// One run's engine launch parameters, resolved from settings once: how to start
/// the process, and what to start it in.
///
/// A configured executable is used with its configured arguments and working directory.
/// Otherwise a self-contained executable under `engine\` beside the add-in, if present.
/// Next is a source checkout sitting under `engine-src\` in the same folder:
/// `python -m scan2bim` run with that as its working directory. Absent both, that
/// same command with no working directory.
/// </summary>
public sealed class ProcessSpec {
    private readonly string executable;
    private readonly string arguments;
    private readonly string workingDirectory;

    public string Executable() => executable;

    public string Arguments() => arguments;

    public string WorkingDirectory() => workingDirectory;

    public ProcessSpec(string executable, string arguments, string workingDirectory) {
        this.executable = executable;
        // A null argument list or folder becomes empty, so ToString and the launcher never meet
        // null.
        this.arguments = arguments ?? "";
        this.workingDirectory = workingDirectory ?? "";
    }

    /// <summary>How the run log header spells the engine: the one whole command.</summary>
    public override string ToString() => (Executable() + " " + Arguments()).Trim();
}

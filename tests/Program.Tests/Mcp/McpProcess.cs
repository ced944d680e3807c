/*
 * Runs the built MCP assembly through the dotnet host as a child process, optionally under a
 * private home folder. It collects the exit code and both output streams.
 */
using System.Diagnostics;

namespace Program.Tests.Mcp;

/// <summary>Starts the built QuateRix.Mcp (beside the tests) as its own process, as a user would.</summary>
static class McpProcess
{
    public static Process Start(string[] args, string home = null)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QuateRix.Mcp.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // With a home given, HOME and APPDATA point inside it and XDG_CONFIG_HOME is dropped.
        // Config files the child writes then land under that folder instead of the user's own.
        if (home != null)
        {
            psi.Environment["HOME"] = home;
            psi.Environment["APPDATA"] = Path.Combine(home, ".config");
            psi.Environment.Remove("XDG_CONFIG_HOME");
        }
        return Process.Start(psi);
    }

    public static (int Code, string Out, string Err) Run(string[] args, string home = null)
    {
        using var p = Start(args, home);
        // Stderr is read asynchronously while stdout is read to its end. This way a child that
        // fills one stream's buffer cannot block while the other is being drained.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuateRix.Protocol;

namespace QuateRix.Mcp
{
    /// <summary>
    /// "--selftest [dir]": checks the link by itself. Each running Revit session is
    /// asked for its 'status' through the same Bridge the server uses, and what came
    /// back is written into dir. Exit code 0 when every session answered, 1 when none
    /// runs or one did not answer.
    /// </summary>
    public static class SelfTest
    {
        public static int Run(string dir)
        {
            Directory.CreateDirectory(dir);
            var report = new StringBuilder().AppendLine("QuateRix.Mcp " + Program.Version);
            // A pipe already named (PipeOverride) is the only one tried; else every session found.
            var pipes = Program.PipeOverride != null
                ? new List<string> { Program.PipeOverride }
                : Bridge.Sessions().Select(pid => Wire.PipePrefix + pid).ToList();
            if (pipes.Count == 0)
                report.AppendLine("No Revit with QuateRix is running: open Revit and turn QuateRix on (ribbon tab TormeTia > QuateRix).");
            var failed = pipes.Count == 0;
            foreach (var pipe in pipes)
            {
                // Each call then goes straight to this session's pipe.
                Program.PipeOverride = pipe;
                try
                {
                    var answer = Bridge.Call(new PipeRequest { Tool = "status" });
                    File.WriteAllText(Path.Combine(dir, pipe + "-status.json"), answer.Ok ? answer.Text : answer.Error);
                    report.AppendLine(pipe + (answer.Ok ? ": Revit answered: " + answer.Text : ": Revit refused: " + answer.Error));
                    failed |= !answer.Ok;
                }
                catch (Exception e)
                {
                    report.AppendLine(pipe + ": no answer: " + e.Message);
                    failed = true;
                }
            }
            report.AppendLine(failed ? "FAILED" : "OK");
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), report.ToString());
            Console.Write(report);
            return failed ? 1 : 0;
        }
    }
}

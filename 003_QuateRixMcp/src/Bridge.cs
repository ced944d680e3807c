/*
 * Finds the Revit sessions that serve the add-in's named pipe, chooses the one a request is for,
 * and sends the request over that pipe, waiting for the answer. Call is the entry point. When
 * Program.PipeOverride is set, session lookup is skipped; otherwise the "revit" argument, or a
 * lone running session, picks the pipe. A "status" request sent while several sessions run and
 * none is named goes to every session through Combined. CallPipe stamps each request with an id
 * from a counter shared by the whole process, then connects, writes and reads with time limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuateRix.Protocol;

namespace QuateRix.Mcp
{
    /// <summary>Talks to the QuateRix add-in that runs inside Revit, over a local named pipe.</summary>
    public static class Bridge
    {
        /// <summary>
        /// Last request id handed out; CallPipe increments it before each send.
        /// </summary>
        private static int _next;

        /// <summary>
        /// With several Revit sessions running, each serves its own pipe; the
        /// session is named by tool argument "revit" (its process id).
        /// </summary>
        public static List<int> Sessions()
        {
            // Stays empty when listing fails or no pipe matches; Call treats an empty list as "no
            // Revit running".
            var pids = new List<int>();
            try
            {
                // Listing \\.\pipe\ shows every named pipe on the machine. Only names of the form
                // "QuateRix-<number>" count as sessions.
                foreach (var pipe in Directory.GetFiles(@"\\.\pipe\"))
                {
                    // For example "QuateRix-4120" yields 4120, while "QuateRix-abc" fails TryParse
                    // and is skipped; the prefix match ignores case.
                    var name = Path.GetFileName(pipe);
                    if (name.StartsWith("QuateRix-", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(name.Substring("QuateRix-".Length), out var pid)) pids.Add(pid);
                }
            }
            catch (Exception e)
            {
                // The failure is only logged to stderr; the caller then sees an empty list.
                Program.Note("pipes not listed: " + e.Message);
            }
            return pids;
        }

        public static PipeResponse Call(PipeRequest req)
        {
            // An override pipe name bypasses session discovery and the process-id checks below.
            if (Program.PipeOverride != null) return CallPipe(Program.PipeOverride, req);
            var sessions = Sessions();
            if (sessions.Count == 0)
                throw new InvalidOperationException(
                    "No Revit with QuateRix is running. Ask the user to open Revit and turn QuateRix on: ribbon tab TormeTia > QuateRix > Turn on).");
            int pid;
            // The "revit" argument is read as a number and cast to int, for example "4120" becomes
            // 4120; whether it names a live session is checked at the Contains test below.
            if (req.Has("revit")) pid = (int)req.Num("revit", 0);
            else if (sessions.Count == 1) pid = sessions[0];
            else
            {
                // With several sessions and no "revit" argument, only "status" may go ahead, and
                // it asks all of them; any other tool is refused.
                if (req.Tool == "status") return Combined(sessions, req);
                throw new InvalidOperationException(
                    "Several Revit sessions run QuateRix (process ids " + string.Join(", ", sessions) +
                    "): pass 'revit' with one of them ('status' shows each).");
            }
            // A process id that is not among the listed pipes is refused, and the refusal names
            // the running ones.
            if (!sessions.Contains(pid))
                throw new InvalidOperationException(
                    $"No QuateRix link in Revit process {pid} (running: {string.Join(", ", sessions)}).");
            return CallPipe("QuateRix-" + pid, req);
        }

        /// <summary>
        /// Gathers each session's answer, or its error, under a "Revit process &lt;pid&gt;:"
        /// heading; one failing session does not stop the rest, and the combined response is always
        /// Ok.
        /// </summary>
        private static PipeResponse Combined(List<int> sessions, PipeRequest req)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var pid in sessions)
            {
                try
                {
                    var one = CallPipe("QuateRix-" + pid, req);
                    sb.AppendLine($"Revit process {pid}:").AppendLine(one.Ok ? one.Text : one.Error);
                }
                catch (Exception e)
                {
                    sb.AppendLine($"Revit process {pid}: {e.Message}");
                }
            }
            return new PipeResponse { Ok = true, Text = sb.ToString() };
        }

        /// <summary>Seconds to wait for an answer (open Revit; a long command can run for many minutes).</summary>
        public static int TimeoutSeconds = 300;

        public static PipeResponse CallPipe(string pipe, PipeRequest req)
        {
            // The id is set before anything is written, so each request on the wire carries a new
            // number.
            req.Id = ++_next;
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", pipe, System.IO.Pipes.PipeDirection.InOut);
            // Waits up to 5000 ms for the pipe; a timeout becomes a message that asks the user to
            // retry.
            try { client.Connect(5000); }
            catch (TimeoutException) { throw new InvalidOperationException(
                "Revit's QuateRix link is busy with another call or not answering; try again in a moment."); }
            Wire.Write(client, req);
            // The read runs on a task so that waiting for it can be capped by TimeoutSeconds.
            var read = Task.Run(() => Wire.Read<PipeResponse>(client));
            if (!read.Wait(TimeSpan.FromSeconds(TimeoutSeconds)))
                throw new TimeoutException(
                    $"Revit did not answer within {TimeoutSeconds} s (a dialog open in Revit, or a long command running?).");
            // A null result from Wire.Read is reported as the link closing without an answer.
            return read.Result ?? throw new InvalidOperationException("Revit closed the link without an answer.");
        }
    }
}

/*
 * Builds the command line for an external fitting engine and runs the engine off the caller's
 * thread, reporting progress as it goes. RunAsync sets up redirected UTF-8 streams and hands the
 * work to Run on the thread pool. Run turns stdout lines into ProgressMessage reports, keeps a
 * short tail of stderr, polls for exit or cancellation, and writes a text log through the
 * FitWorkspace. The event handlers and the waiting thread share one log builder and stderr queue,
 * both guarded by a single lock object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Measurements
{
    /// <summary>
    /// Runs the fitting engine as a child process. Each stdout line is read
    /// as a JSON progress message.
    /// </summary>
    public static class ProcessRunner
    {
        /// <summary>
        /// Caps the stderr tail that ends up in ProcessOutcome.ErrorOutput. Older lines are
        /// dropped, but they still appear in the full log.
        /// </summary>
        private const int MaxStderrTailLines = 30;

        /// <summary>
        /// Builds the arguments in a fixed order: subcommand, "pipe" with the points path,
        /// --request, -o with the result path, and -c only when the config file exists. For
        /// example, " fit " becomes fit pipe "&lt;points&gt;" --request "&lt;request&gt;" -o
        /// "&lt;result&gt;".
        /// </summary>
        public static string BuildArguments(string subcommand, FitWorkspace paths)
        {
            var builder = new StringBuilder();
            builder.Append((subcommand ?? string.Empty).Trim());
            builder.Append(" pipe ").Append(Quote(paths.GetPointsPath()));
            builder.Append(" --request ").Append(Quote(paths.GetRequestPath()));
            builder.Append(" -o ").Append(Quote(paths.GetResultPath()));
            if (File.Exists(paths.GetConfigPath()))
                builder.Append(" -c ").Append(Quote(paths.GetConfigPath()));
            // The final Trim removes the leading space that a null or blank subcommand would
            // leave.
            return builder.ToString().Trim();
        }

        public static Task<ProcessOutcome> RunAsync(
            string executablePath,
            string arguments,
            string workingDirectory,
            FitWorkspace paths,
            IProgress<ProgressMessage> progress,
            CancellationToken cancellationToken)
        {
            // The caller's arguments string becomes the subcommand of BuildArguments; it is not
            // appended as given.
            var startInfo = new ProcessStartInfo(executablePath, BuildArguments(arguments, paths))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            if (!string.IsNullOrEmpty(workingDirectory))
                startInfo.WorkingDirectory = workingDirectory;
            // Python reads these variables: output is encoded as UTF-8 to match the decoders
            // above, and stdout is not buffered, so progress lines arrive while the engine is
            // still running.
            startInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            startInfo.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";

            return Task.Run(() => Run(startInfo, paths, progress, cancellationToken));
        }

        private static ProcessOutcome Run(
            ProcessStartInfo startInfo,
            FitWorkspace paths,
            IProgress<ProgressMessage> progress,
            CancellationToken cancellationToken)
        {
            // The output handlers fire on other threads than the wait loop, so every access to log
            // and tail goes through this lock.
            var output = new object();
            var log = new StringBuilder();
            // The command is recorded before the start so that it also appears in the outcome and
            // the log when the start fails.
            var result = new ProcessOutcome { Command = startInfo.FileName + " " + startInfo.Arguments };
            var tail = new System.Collections.Generic.Queue<string>();
            var watch = Stopwatch.StartNew();
            log.Append("command: ").Append(result.Command).Append('\n');
            log.Append("cwd: ").Append(startInfo.WorkingDirectory).Append('\n');

            using (var process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
                {
                    // A null Data value marks the end of the stream.
                    if (args.Data == null)
                        return;
                    lock (output) log.Append("stdout: ").Append(args.Data).Append('\n');
                    // Every line is logged, but only lines that FromJson turns into a message are
                    // reported. A message of type "error" overwrites EngineError, so the last one
                    // wins.
                    var item = ProgressMessage.FromJson(args.Data);
                    if (item == null)
                        return;
                    if (item.Type == "error")
                        result.EngineError = item.Message;
                    if (progress != null)
                        progress.Report(item);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
                {
                    if (args.Data == null)
                        return;
                    lock (output)
                    {
                        log.Append("stderr: ").Append(args.Data).Append('\n');
                        tail.Enqueue(args.Data);
                        while (tail.Count > MaxStderrTailLines)
                            tail.Dequeue();
                    }
                };

                // For these three exception types the failure is returned as an outcome with
                // ExitCode -1 and a written log; any other exception propagates.
                try { process.Start(); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is IOException)
                {
                    result.StartError = ex.Message;
                    result.ExitCode = -1;
                    log.Append("could not start: ").Append(ex.Message).Append('\n');
                    WriteLog(paths, log, output);
                    return result;
                }
                // The asynchronous reads can only begin after Start has succeeded.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                try
                {
                    // Waits in 100 ms slices so cancellation is noticed promptly. When cancelled,
                    // the process is killed, the log is written, and OperationCanceledException is
                    // thrown, so the caller gets no ProcessOutcome.
                    while (!process.WaitForExit(100))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Kill(process);
                            lock (output) log.Append("cancelled\n");
                            WriteLog(paths, log, output);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                    // After the timed wait succeeds, the untimed WaitForExit also waits for the
                    // redirected output to drain, so the handlers are finished before ExitCode and
                    // the tail are read.
                    process.WaitForExit();
                    result.ExitCode = process.ExitCode;
                }
                finally
                {
                    // Runs even when cancellation throws, so Elapsed is always set on the outcome
                    // object.
                    watch.Stop();
                    result.Elapsed = watch.Elapsed;
                }
            }

            lock (output)
            {
                // ErrorOutput holds at most the last 30 stderr lines, joined with newlines.
                result.ErrorOutput = string.Join("\n", tail);
                log.Append("exit code: ").Append(result.ExitCode).Append('\n');
                log.Append("elapsed: ").Append(result.Elapsed.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(" s\n");
            }
            WriteLog(paths, log, output);
            return result;
        }

        /// <summary>
        /// I/O and permission errors are swallowed, so a log that cannot be written never changes
        /// the outcome. The lock keeps handler appends out while the text is being copied.
        /// </summary>
        private static void WriteLog(FitWorkspace paths, StringBuilder log, object output)
        {
            try
            {
                lock (output)
                    paths.WriteLog(log.ToString());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The process can exit between the HasExited check and Kill, so the exceptions that race
        /// can raise are ignored.
        /// </summary>
        private static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Wraps the path in double quotes and backslash-escapes any quote inside it, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string path)
        {
            return "\"" + path.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Outcome of one engine run. IsEmpty depends only on StartError and ExitCode: it is true when
    /// the process started and exited with 0, whatever EngineError or ErrorOutput hold.
    /// </summary>
    public sealed class ProcessOutcome
    {
        public string StartError { get; set; }

        public int ExitCode { get; set; }

        public TimeSpan Elapsed { get; set; }

        public string EngineError { get; set; }

        public string ErrorOutput { get; set; }

        public string Command { get; set; }

        public bool IsEmpty { get { return StartError == null && ExitCode == 0; } }
    }
}

/*
 * Creates a uniquely named temporary subdirectory for one fit run, hands out fixed file paths
 * inside it, and writes the config and log files there. Dispose deletes the whole directory unless
 * the workspace is marked as kept. Create is the only way to get an instance, because the
 * constructor is private. The path getters only combine the directory with a fixed file name; they
 * never create or check files. SetKeep can be called at any time before Dispose to decide whether
 * the files survive.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Measurements
{
    /// <summary>
    /// One disposable temp workspace for a single pipe fit run.
    /// </summary>
    public sealed class FitWorkspace : IDisposable
    {
        /// <summary>
        /// Fixed at construction; every path getter resolves against this directory.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Mutable so the keep decision can change after creation; only Dispose reads it.
        /// </summary>
        private bool _keepFiles;

        private FitWorkspace(string directory, bool keepFiles)
        {
            _directory = directory;
            SetKeep(keepFiles);
        }

        public string GetDirectory() => _directory;

        public bool IsKept() => _keepFiles;

        public void SetKeep(bool keepFiles)
        {
            _keepFiles = keepFiles;
        }

        public string GetPointsPath() => Path.Combine(GetDirectory(), "points.npy");

        public string GetRequestPath() => Path.Combine(GetDirectory(), "request.json");

        public string GetConfigPath() => Path.Combine(GetDirectory(), "config.yaml");

        public string GetResultPath() => Path.Combine(GetDirectory(), "result.json");

        public string GetLogPath() => Path.Combine(GetDirectory(), "log.txt");

        /// <summary>
        /// Creates a fresh workspace under <paramref name="parent"/>.
        /// </summary>
        public static FitWorkspace Create(string parent, bool keepFiles)
        {
            // The "N" format gives 32 hex digits without hyphens, so separate runs under the same
            // parent get distinct directories.
            string directory = Path.Combine(parent,
                "pipe-fit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return new FitWorkspace(directory, keepFiles);
        }

        /// <summary>
        /// Writes the pipe-fit config: the caller's base yaml config (may be
        /// null) plus the corridor radius and end extension overrides appended
        /// last so they always win.
        /// </summary>
        public void WriteConfig(double pipeCorridorRadius, double pipeEndExtension,
            string baseConfigPath)
        {
            var sb = new StringBuilder();
            // A null or blank path means no base config, so only the two override lines are
            // written.
            if (!string.IsNullOrWhiteSpace(baseConfigPath))
            {
                // TrimEnd strips trailing whitespace and newlines, so exactly one '\n' separates
                // the base content from the overrides.
                sb.Append(File.ReadAllText(baseConfigPath, Encoding.UTF8)
                    .TrimEnd());
                sb.Append('\n');
            }
            sb.Append("pipe_corridor_radius: ")
              .Append(Invariant(pipeCorridorRadius)).Append('\n');
            sb.Append("pipe_end_extension: ")
              .Append(Invariant(pipeEndExtension)).Append('\n');

            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(GetConfigPath(), sb.ToString(),
                new UTF8Encoding(false));
        }

        public void WriteLog(string text)
        {
            File.WriteAllText(GetLogPath(), text, new UTF8Encoding(false));
        }

        public void Dispose()
        {
            if (IsKept())
            {
                return;
            }
            try
            {
                // A second Dispose call finds no directory and does nothing.
                if (Directory.Exists(GetDirectory()))
                {
                    Directory.Delete(GetDirectory(), recursive: true);
                }
            }
            catch (IOException)
            {
                // Temp cleanup is best-effort.
            }
            catch (UnauthorizedAccessException)
            {
                // Temp cleanup is best-effort.
            }
        }

        private static string Invariant(double value)
        {
            // "R" with the invariant culture always uses '.' as the decimal separator, so 1.5
            // becomes "1.5" even under a culture that would write "1,5".
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

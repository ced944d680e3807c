/*
 * Appends timestamped lines to a daily file under the user's application data folder. It creates
 * the folder on each write and swallows any failure, so a failed write does not reach the caller.
 */
using System;
using System.IO;

namespace Bridge
{
    /// <summary>
    /// A small daily log file of what the link does, for when something goes wrong.
    /// </summary>
    internal static class Log
    {
        private static readonly object gate = new object();

        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TormeTia", "AI", "logs");
            }
        }

        public static void Write(string p)
        {
            try
            {
                // The lock stops lines from different threads from interleaving or colliding on
                // one file.
                lock (gate)
                {
                    Directory.CreateDirectory(Folder);
                    // The file name uses the local date, so writes after midnight start a new
                    // file.
                    File.AppendAllText(
                        Path.Combine(Folder, "QuateRix-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " + p + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}

using RevitBoard.Storage;
using System;
using System.IO;

namespace RevitBoard.Ui;

/// <summary>
/// A small, daily log file in the settings folder.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>The folder of the log files.</summary>
    public static string Folder => Path.Combine(BoardSettings.Folder, "logs");

    /// <summary>Writes a line. It never throws: the log must not take down the work it follows.</summary>
    public static void Write(string text)
    {
        try
        {
            // The lock keeps lines from several threads of this process from interleaving; other
            // processes are not held back by it.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The date in the name gives a new file each day; old files are never removed
                // here.
                var file = Path.Combine(Folder, "lorrenia-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + text + Environment.NewLine);
            }
        }
        catch
        {
            // A log that cannot be written is read as silence, not as a failure.
        }
    }
}

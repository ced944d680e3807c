/*
 * Records viewpoint changes as tab-separated lines appended to the viewpoint folder's log file.
 * Fields flattens a viewpoint into a string snapshot. A caller takes one snapshot before an edit
 * and one after, then passes both to AppendDiff, which logs only the fields that differ. Event and
 * AppendTo each write a single line. Every line is built by Line and escaped by Esc, then appended
 * by Write, which retries when the file is busy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    /// The change log kept in the viewpoint folder: one tab-separated line per changed field or event,
    /// stamped with the UTC time, the writer's id and the user's name.
    /// </summary>
    public static class ChangeHistory
    {
        public const string FileName = "history.log";

        /// <summary>
        /// Values are formatted with the invariant culture so the same data always gives the same
        /// text. Custom is sorted by key, so {b=2, a=1} always becomes "a=1; b=2" whatever the
        /// dictionary order. View stays null when there is no camera or no eye point.
        /// </summary>
        public static Dictionary<string, string> Fields(Viewpoint v)
        {
            var c = CultureInfo.InvariantCulture;
            var cam = v.Camera;
            return new Dictionary<string, string>
            {
                ["Name"] = v.Name,
                ["Content"] = v.Content,
                ["Note"] = v.Note,
                ["Status"] = v.Status,
                ["Priority"] = v.Priority,
                ["Discipline"] = v.Discipline,
                ["AssignedTo"] = v.AssignedTo,
                ["DueDate"] = v.DueDate?.ToString("yyyy-MM-dd", c),
                ["Level"] = v.Level,
                ["Location"] = v.Location,
                ["Table"] = v.TableId,
                ["Number"] = v.Number.ToString(c),
                ["Elements"] = string.Join(",", v.Elements.Select(e => e.Id)),
                ["Images"] = string.Join(",", v.Images),
                ["Custom"] = string.Join("; ", v.Custom.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value)),
                ["View"] = cam?.Eye == null ? null : string.Format(c, "{0} eye=({1:0.##},{2:0.##},{3:0.##}) fwd=({4:0.###},{5:0.###},{6:0.###}) section={7}",
                    cam.IsPerspective ? "camera" : "3D", cam.Eye.X, cam.Eye.Y, cam.Eye.Z, cam.Forward?.X, cam.Forward?.Y, cam.Forward?.Z, cam.SectionBoxActive),
            };
        }

        public static void AppendDiff(string folder, Dictionary<string, string> before, Dictionary<string, string> after, string byName)
        {
            // Null and missing values both compare as "", so a field going from null to "" logs
            // nothing. Keys present only in before are never logged. For example, Status "Open"
            // before and "Closed" after gives one line with old "Open" and new "Closed".
            var lines = after.Where(kv => (before.TryGetValue(kv.Key, out var b) ? b ?? "" : "") != (kv.Value ?? ""))
                .Select(kv => Line(byName, kv.Key, before.TryGetValue(kv.Key, out var b) ? b : null, kv.Value)).ToList();
            Write(Path.Combine(folder, FileName), lines);
        }

        public static void Event(string folder, string byName, string what, string detail = null)
        {
            Write(Path.Combine(folder, FileName), new[] { Line(byName, what, null, detail) });
        }

        public static void AppendTo(string logPath, string byName, string field, string old, string now)
        {
            Write(logPath, new[] { Line(byName, field, old, now) });
        }

        static string Line(string by, string what, string oldV, string newV)
        {
            // Each line has six columns: the UTC timestamp to the millisecond, ViewpointStore.MyId
            // (not escaped), then the escaped author, field, old value and new value.
            return string.Join("\t", new[] { DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), ViewpointStore.MyId, Esc(by), Esc(what), Esc(oldV), Esc(newV) });
        }

        /// <summary>
        /// Backslashes are doubled first so that the later \t and \n escapes stay distinguishable.
        /// A tab inside "a&lt;TAB&gt;b" is written as a backslash followed by t, carriage returns
        /// are dropped, and null becomes "".
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");

        static void Write(string path, IList<string> lines)
        {
            // An empty diff returns here and never touches the file.
            if (lines.Count == 0) return;
            var text = string.Join("\n", lines) + "\n";
            // There are at most four attempts. An IOException, such as another writer holding the
            // file, waits 80 ms and retries, and after the fourth failure the lines are silently
            // lost. An access denial gives up at once. The encoding writes no byte-order mark.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try { File.AppendAllText(path, text, new UTF8Encoding(false)); break; }
                catch (IOException) { Thread.Sleep(80); }
                catch (UnauthorizedAccessException) { break; }
            }
        }
    }
}

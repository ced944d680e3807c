using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitBoard.Storage;

namespace RevitBoard.Viewpoints
{
    /// <summary>Who else has a viewpoint folder open, on which row, and whether they are editing it.</summary>
    public sealed class PresenceInfo
    {
        public string Name;
        public string Row;
        public bool Editing;
    }

    /// <summary>
    /// Presence in a shared viewpoint folder, as Storage.Presence does per board: a small hidden file per
    /// session under &lt;root&gt;/.presence (name, row, editing); fresh ones are people in it too. Teammates
    /// known only through the sync server get files of their own ("remote~id"), kept by ServerMirror.
    /// </summary>
    public static class TeamPresence
    {
        static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(60);
        const string RemotePrefix = "remote~";

        /// <summary>Raised after this session wrote its presence: folder, row, editing.</summary>
        public static event Action<string, string, bool> Written;

        static string Folder(string root) => Path.Combine(root, ".presence");
        static string MarkerFile(string root)
            => Path.Combine(Folder(root), BoardLibrary.SafeName(Environment.UserName + "@" + Environment.MachineName));

        public static void Write(string root, string name, string row, bool editing)
        {
            if (Save(MarkerFile(root), name ?? Environment.UserName, row, editing))
                Written?.Invoke(root, row, editing);
        }

        public static void Leave(string root)
        {
            try { File.Delete(MarkerFile(root)); } catch { }
        }

        /// <summary>A teammate seen through the server; user is their login, kept for the file only.</summary>
        public static void WriteRemote(string root, string id, string name, string user, string row, bool editing)
        {
            Save(Path.Combine(Folder(root), RemotePrefix + BoardLibrary.SafeName(id)), string.IsNullOrEmpty(name) ? user : name, row, editing);
        }

        /// <summary>Drops the remote teammates whose id is not in <paramref name="ids"/>.</summary>
        public static void KeepRemote(string root, IEnumerable<string> ids)
        {
            try
            {
                var dir = Folder(root);
                if (!Directory.Exists(dir)) return;
                var keep = new HashSet<string>(ids.Select(i => RemotePrefix + BoardLibrary.SafeName(i)), StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.GetFiles(dir, RemotePrefix + "*"))
                    if (!keep.Contains(Path.GetFileName(f))) File.Delete(f);
            }
            catch { }
        }

        /// <summary>The other live sessions in the folder (fresh files, not ours).</summary>
        public static List<PresenceInfo> Others(string root)
        {
            var others = new List<PresenceInfo>();
            try
            {
                var dir = Folder(root);
                if (!Directory.Exists(dir)) return others;
                var mine = MarkerFile(root);
                foreach (var f in Directory.GetFiles(dir))
                {
                    if (string.Equals(f, mine, StringComparison.OrdinalIgnoreCase)) continue;
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > StaleAfter) continue;
                    var lines = File.ReadAllLines(f);
                    if (lines.Length < 3 || lines[0].Trim().Length == 0) continue;
                    others.Add(new PresenceInfo { Name = lines[0].Trim(), Row = lines[1].Length == 0 ? null : lines[1], Editing = lines[2] == "1" });
                }
            }
            catch { }
            return others;
        }

        static bool Save(string file, string name, string row, bool editing)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!).Attributes |= FileAttributes.Hidden;
                File.WriteAllLines(file, new[] { name.Replace('\n', ' '), row ?? "", editing ? "1" : "0" });
                return true;
            }
            catch { return false; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RevitBoard.Storage
{
    /// <summary>
    /// Per-user application settings (window geometry, theme, last opened file...),
    /// stored as XML (settings.xml) under %AppData%\TormeTia\Check.
    /// </summary>
    public sealed class BoardSettings
    {
        // Test override: when set, every location below lives under this folder.
        public const string DataDirVariable = "LORRENIA_DATA_DIR";

        /// <summary>
        /// This is resolved once per process through Lazy, so the test variable and the migration
        /// are only checked on first access.
        /// </summary>
        public static string Folder => Appdata.Value;

        private static string TestDir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable(DataDirVariable);
                // An empty variable counts as unset, the same as a missing one.
                return string.IsNullOrEmpty(d) ? null : d;
            }
        }

        // Local never-synced data: %LocalAppData%\TormeTia\Check (under tests
        // <test dir>\Local), migrated once from %LocalAppData%\LorreNia.
        public static string LocalFolder(params string[] parts)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string localRoot = TestDir != null
                ? Path.Combine(TestDir, "Local")
                : Path.Combine(localAppData, "TormeTia", "Check");
            // Migration never runs under the test override.
            if (TestDir == null)
                Migrate(Path.Combine(localAppData, "LorreNia"), localRoot);
            // For example, LocalFolder("a", "b") gives localRoot\a\b, and with no parts it gives
            // localRoot itself.
            return Path.Combine(new[] { localRoot }.Concat(parts).ToArray());
        }

        public static string SettingsPath => Path.Combine(Folder, "settings.xml");

        public static string LegacyUntitledPath => Path.Combine(Folder, "Untitled.rboard");

        public static string DefaultPersonalFolder => PersonalDefault.Value;

        // One-shot copy of an old data folder into a new one; the old folder's
        // logs are left behind.
        internal static void Migrate(string oldPath, string newPath)
        {
            try {
                if (Directory.Exists(newPath) || !Directory.Exists(oldPath)) return;
                // This early return makes the copy one-shot: once the new folder exists, later
                // calls never copy again, even if the earlier copy stopped partway.
                foreach (var d in Directory.GetDirectories(oldPath, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(newPath + d.Substring(oldPath.Length));
                // An old folder with no subfolders still gets the new folder created, so the
                // migration counts as done.
                Directory.CreateDirectory(newPath);
                // The trailing separator keeps sibling names that only start with "logs" from
                // being skipped as well.
                string logs = Path.Combine(oldPath, "logs") + Path.DirectorySeparatorChar;
                // Targets are built by cutting oldPath off each returned path, so these paths must
                // start with oldPath exactly as it was passed in.
                foreach (var f in Directory.GetFiles(oldPath, "*", SearchOption.AllDirectories))
                    if (!f.StartsWith(logs, StringComparison.OrdinalIgnoreCase))
                        File.Copy(f, newPath + f.Substring(oldPath.Length), false);
            }
            catch { /* partial migration is fine; nothing is deleted */ }
        }

        public bool Topmost { get; set; } = false;

        public double Opacity { get; set; } = 1.0;

        // NaN = let WPF center the window on the primary monitor (first run).
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; } = 1150;
        public double Height { get; set; } = 760;
        public bool Maximized { get; set; }

        public bool SidebarOpen { get; set; } = true;
        public string Theme { get; set; } = "Dark";
        public string ToolTheme { get; set; } = "Light";
        public string DisplayName { get; set; }
        public string NoteFont { get; set; } = "Segoe UI";
        public double NoteFontSize { get; set; } = 16;
        public string NoteColor { get; set; } = "#FFF59D";
        public string NoteTextColor { get; set; } = "#222222";
        public double PenWidth { get; set; } = 3;
        public double MarkerWidth { get; set; } = 18;

        // Personal (non-Revit-model) mode. Empty PersonalFolder = the standard place
        // (Documents\LorreNia Boards); LastPersonalBoard is the open .rboard filename there.
        public string PersonalFolder { get; set; }
        public string LastPersonalBoard { get; set; }

        // Per-Revit-model last-used board.
        public List<ModelEntry> Models { get; set; } = new List<ModelEntry>();
        public string LastFile { get; set; }

        /// <summary>
        /// These are computed and get-only, so they are kept out of the XML.
        /// </summary>
        [XmlIgnore]
        public string EffectivePersonalFolder => string.IsNullOrWhiteSpace(PersonalFolder) ? DefaultPersonalFolder : PersonalFolder;

        [XmlIgnore]
        public string EffectiveDisplayName => string.IsNullOrWhiteSpace(DisplayName) ? Environment.UserName : DisplayName.Trim();

        public ModelEntry Model(string key, bool create)
        {
            // A null key returns null even when create is true, so no entry is ever stored under a
            // null key.
            if (key == null) return null;
            // Keys match by exact ordinal comparison. If the list holds duplicates, the first one
            // is used.
            var entry = Models.FirstOrDefault(m => m.Key == key);
            if (entry == null && create) Models.Add(entry = new ModelEntry { Key = key });
            return entry;
        }

        // Settings folder: %AppData%\TormeTia\Check, migrated once from the older
        // %AppData%\LorreNia (or %AppData%\RevitBoard) folder.
        static readonly Lazy<string> Appdata = new Lazy<string>(delegate {
            if (TestDir != null) return Path.Combine(TestDir, "AppData");
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fresh = Path.Combine(roaming, "TormeTia", "Check");
            // Only one old folder is copied. LorreNia wins over RevitBoard when both exist.
            Migrate(Directory.Exists(Path.Combine(roaming, "LorreNia"))
                        ? Path.Combine(roaming, "LorreNia")
                        : Path.Combine(roaming, "RevitBoard"),
                    fresh);
            return fresh;
        });

        // Personal mode's standard location: Documents\LorreNia Boards
        // (one-shot migration from Documents\Revit Board if present).
        static readonly Lazy<string> PersonalDefault = new Lazy<string>(delegate {
            if (TestDir != null) return Path.Combine(TestDir, "Boards");
            string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string path = Path.Combine(mydocs, "LorreNia Boards");
            Migrate(Path.Combine(mydocs, "Revit Board"), path);
            return path;
        });

        public static BoardSettings Load()
        {
            try {
                if (File.Exists(SettingsPath))
                    using (var stream = File.OpenRead(SettingsPath))
                        return (BoardSettings)xmlSerializer.Deserialize(stream);
            }
            catch { /* unreadable settings must never keep the board from opening */ }
            // A missing or unreadable file both give fresh defaults, so callers never receive
            // null.
            return new BoardSettings();
        }

        public void Save()
        {
            try {
                Directory.CreateDirectory(Folder);
                // File.Create truncates the old file first. A failed write can leave a partial
                // file, which Load then treats as unreadable and replaces with defaults.
                using (var stream = File.Create(SettingsPath))
                    xmlSerializer.Serialize(stream, this);
            }
            catch { /* geometry/theme persistence is best-effort */ }
        }

        /// <summary>
        /// The serializer is built once and shared by Load and Save.
        /// </summary>
        static readonly XmlSerializer xmlSerializer = new XmlSerializer(typeof(BoardSettings));

        public sealed class ModelEntry
        {
            [XmlAttribute] public string Key { get; set; }
            [XmlAttribute] public string LastBoard { get; set; }
            [XmlAttribute] public string Folder { get; set; }
        }
    }
}

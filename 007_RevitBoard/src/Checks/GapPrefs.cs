using System.IO;
using System.Xml.Serialization;
using RevitBoard.Storage;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>What the window remembers between sessions: its place, that it was on top, and the
    /// check settings the user last ran with.</summary>
    public sealed class GapPrefs
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GapPrefs));

        public static string PrefsPath => Path.Combine(BoardSettings.Folder, "ceiling-gaps.xml");

        /// <summary>
        /// NaN marks a window place that has never been saved.
        /// </summary>
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; } = 1180;
        public double Height { get; set; } = 720;
        public bool Topmost { get; set; }
        public bool Maximized { get; set; }
        public GapCheckOptions Options { get; set; }

        /// <summary>
        /// A damaged file is ignored and the defaults below are used. A file saved without Options
        /// loads with Options set to null.
        /// </summary>
        public static GapPrefs Load()
        {
            try
            {
                if (File.Exists(PrefsPath))
                    using (var stream = File.OpenRead(PrefsPath))
                        return (GapPrefs)Serializer.Deserialize(stream);
            }
            catch { }

            // Without saved preferences the gap settings come from the viewpoint preferences.
            return new GapPrefs { Options = ViewpointPrefs.Load().Gap };
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(BoardSettings.Folder);
                // File.Create replaces the whole file. Failures are ignored, so the preferences
                // simply stay unsaved.
                using (var stream = File.Create(PrefsPath)) Serializer.Serialize(stream, this);
            }
            catch { }
        }
    }
}

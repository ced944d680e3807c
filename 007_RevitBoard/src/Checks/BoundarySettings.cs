/*
 * Persists gap preferences per key through one shared XmlSerializer. Load and Save both swallow
 * any exception, so callers never see a failure, and a missing or unreadable file simply yields
 * defaults.
 */
using System.IO;
using System.Xml.Serialization;
using RevitBoard.Storage;

namespace RevitBoard.Checks
{
    /// <summary>
    /// Loads and saves <see cref="GapPrefs"/>, one XML file per key in the settings folder
    /// (<see cref="BoardSettings.Folder"/>).
    /// </summary>
    internal static class BoundarySettings
    {
        private static string Path(string key) => System.IO.Path.Combine(BoardSettings.Folder, key + ".xml");

        public static GapPrefs Load(string key, double width)
        {
            try
            {
                if (File.Exists(Path(key))) using (var f = File.OpenRead(Path(key))) return (GapPrefs)Serializer.Deserialize(f);
            }
            catch { }
            // Reached when no file exists or reading failed. The width argument is used only here;
            // a saved file keeps its own width.
            return new GapPrefs() { Width = width };
        }

        public static void Save(string key, GapPrefs prefs)
        {
            try
            {
                Directory.CreateDirectory(BoardSettings.Folder);
                using (var f = File.Create(Path(key))) Serializer.Serialize(f, prefs);
            }
            catch { }
        }

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GapPrefs));
    }
}

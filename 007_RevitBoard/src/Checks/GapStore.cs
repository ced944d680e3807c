/*
 * Keeps each issue in its own subfolder of Root, named by the issue's Id, holding gap.xml and an
 * optional shot.png. Load rebuilds Issues from disk sorted by Number. Add gives a new issue an Id,
 * writes its files and registers it in memory. Save and SaveShot rewrite the files of an issue
 * that is already stored. All file writes go through ViewpointStore.AtomicWrite, and LastCheck
 * keeps a text stamp in Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>The full set of gaps, one XML file each and the screenshot next to it.</summary>
    public sealed class GapStore
    {
        public const string FolderName = "CeilingGaps";
        const string DescriptionName = "gap.xml", ImageName = "shot.png";
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GapIssue));

        public string Root { get; }
        public List<GapIssue> Issues { get; private set; } = new List<GapIssue>();

        public GapStore(string boardsFolder) => Root = Path.Combine(boardsFolder, FolderName);

        /// <summary>
        /// Replaces the whole list. Subfolders without gap.xml are skipped, and files that cannot
        /// be read are logged and left out.
        /// </summary>
        public void Load()
        {
            var all = new List<GapIssue>();
            if (Directory.Exists(Root))
                foreach (var folder in Directory.GetDirectories(Root))
                {
                    var file = Path.Combine(folder, DescriptionName);
                    if (!File.Exists(file)) continue;
                    try
                    {
                        using (var stream = File.OpenRead(file))
                            if (Serializer.Deserialize(stream) is GapIssue g)
                            {
                                // The Id comes from the folder name rather than the XML, so
                                // ShotPath and Save always point back at the folder the issue was
                                // read from.
                                g.Id = Path.GetFileName(folder);
                                all.Add(g);
                            }
                    }
                    catch (Exception e) { Log.Write("ceiling gaps: not read " + file + ": " + e.Message); }
                }

            // OrderBy is stable, so issues with equal numbers keep the order the directories were
            // listed in.
            Issues = all.OrderBy(g => g.Number).ToList();
        }

        public GapIssue Get(string id) => Issues.FirstOrDefault(g => g.Id == id);
        /// <summary>
        /// Uses the highest number plus one, not the count, so freed numbers are not reused: 1, 2
        /// and 5 give 6.
        /// </summary>
        public int NextNumber() => Issues.Count == 0 ? 1 : Issues.Max(g => g.Number) + 1;

        public string ShotPath(GapIssue g) => Path.Combine(Root, g.Id, ImageName);

        public byte[] ReadShot(GapIssue g)
        {
            // Returns null both when the shot is missing and when it cannot be read.
            try { return File.Exists(ShotPath(g)) ? File.ReadAllBytes(ShotPath(g)) : null; }
            catch { return null; }
        }

        public void Add(GapIssue g, byte[] shot)
        {
            // The Id is a UTC yyyyMMdd-HHmmss stamp, a dash and six hex characters of a new GUID,
            // so issues added in the same second are unlikely to share a folder.
            if (string.IsNullOrEmpty(g.Id)) g.Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
                + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(Root, g.Id));
            // A null shot writes nothing and leaves any existing image in place.
            if (shot != null) ViewpointStore.AtomicWrite(ShotPath(g), shot);
            Save(g);
            // Contains compares references, so adding the same instance again rewrites its files
            // without duplicating the list entry.
            if (!Issues.Contains(g)) Issues.Add(g);
        }

        public void Save(GapIssue g)
        {
            Directory.CreateDirectory(Path.Combine(Root, g.Id));
            // The XML is built in memory first so the description is replaced in a single atomic
            // write. The writer is disposed before ToArray so its buffer is flushed, and it uses
            // UTF-8 without a byte-order mark.
            using (var ms = new MemoryStream())
            {
                using (var writer = new StreamWriter(ms, new UTF8Encoding(false)))
                    Serializer.Serialize(writer, g);
                ViewpointStore.AtomicWrite(Path.Combine(Root, g.Id, DescriptionName), ms.ToArray());
            }
        }

        /// <summary>The time of the last completed check, kept in one small text file beside the set
        /// so it travels with the folder.</summary>
        public string LastCheck
        {
            // Returns null when the file is missing or cannot be read.
            get
            {
                try
                {
                    var file = Path.Combine(Root, "last-check.txt");
                    return File.Exists(file) ? File.ReadAllText(file) : null;
                }
                catch { return null; }
            }
            set
            {
                try
                {
                    Directory.CreateDirectory(Root);
                    // A null value writes an empty file, so later reads give an empty string
                    // rather than null.
                    ViewpointStore.AtomicWrite(Path.Combine(Root, "last-check.txt"), new UTF8Encoding(false).GetBytes(value ?? ""));
                }
                catch { }
            }
        }

        /// <summary>Saves the screenshot of an issue that is already stored.</summary>
        public void SaveShot(GapIssue g, byte[] shot)
        {
            // A null screenshot is ignored, and any existing image stays.
            if (shot == null) return;
            Directory.CreateDirectory(Path.Combine(Root, g.Id));
            ViewpointStore.AtomicWrite(ShotPath(g), shot);
        }
    }
}

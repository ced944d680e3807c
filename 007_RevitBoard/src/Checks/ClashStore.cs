/*
 * Keeps clash issues as files under a Clash folder inside the boards folder. Each issue lives in
 * its own subfolder with clash.xml and an optional shot.png, and the folder name serves as the
 * issue Id. Load fills the in-memory Issues list, which Add, Delete and RemoveOrphans then keep in
 * step with the disk. The test set is read from tests.xml, or built from an older matrix.xml when
 * tests.xml is absent. All writes go through ViewpointStore.AtomicWrite.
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
    /// <summary>
    /// Коллизии в папке `Clash/` рядом с досками. Каждая коллизия — подпапка с 2 файлами:
    /// clash.xml (данные) + shot.png (снимок). Там же tests.xml — набор проверок.
    /// </summary>
    public sealed class ClashStore
    {
        public const string FolderName = "Clash";
        const string Xml = "clash.xml";
        const string Shot = "shot.png";
        const string MatrixXml = "matrix.xml";
        const string TestsXml = "tests.xml";

        /// <summary>
        /// Serializers are built once per type and shared by every store instance, so each load or
        /// save does not construct a new one.
        /// </summary>
        static readonly XmlSerializer IssueSerializer = new XmlSerializer(typeof(ClashIssue));
        static readonly XmlSerializer MatrixSerializer = new XmlSerializer(typeof(ClashMatrix));
        static readonly XmlSerializer SetupSerializer = new XmlSerializer(typeof(ClashSetup));

        public string Root { get; }
        /// <summary>
        /// Load replaces this list as a whole; the other members change it in place.
        /// </summary>
        public List<ClashIssue> Issues { get; private set; } = new List<ClashIssue>();

        public ClashStore(string boardsFolder)
        {
            Root = Path.Combine(boardsFolder, FolderName);
        }

        /// <summary>Читает все clash.xml. Id коллизии = имя её папки.</summary>
        public void Load()
        {
            var list = new List<ClashIssue>();
            // A missing Clash folder is not an error; Issues just becomes empty.
            if (Directory.Exists(Root))
            {
                foreach (var dir in Directory.GetDirectories(Root))
                {
                    var xml = Path.Combine(dir, Xml);
                    // Subfolders without clash.xml are skipped, so stray folders do not appear as
                    // issues.
                    if (!File.Exists(xml)) continue;
                    try
                    {
                        using (var fs = File.OpenRead(xml))
                        {
                            if (IssueSerializer.Deserialize(fs) is ClashIssue c)
                            {
                                // The Id is never taken from the XML. Renaming a folder therefore
                                // changes the issue's Id.
                                c.Id = Path.GetFileName(dir);
                                list.Add(c);
                            }
                        }
                    }
                    catch (Exception ex) { Log.Write("clash: not read " + xml + ": " + ex.Message); }
                }
            }
            // Issues are sorted by Number. For example, folders holding numbers 3, 1 and 2 load as
            // 1, 2, 3.
            Issues = list.OrderBy(c => c.Number).ToList();
        }

        public ClashIssue Get(string id)
        {
            return Issues.FirstOrDefault(c => c.Id == id);
        }

        public int NextNumber()
        {
            // The next number is the current maximum plus one, not the count plus one, so gaps
            // stay unused. Numbers 1, 3 and 4 give 5, and an empty list gives 1.
            return Issues.Count == 0 ? 1 : Issues.Max(c => c.Number) + 1;
        }

        public string ShotPath(ClashIssue c) { return Path.Combine(Root, c.Id, Shot); }

        public byte[] ReadShot(ClashIssue c)
        {
            // Returns null both when the shot is missing and when reading it fails, so callers
            // cannot tell the two apart.
            try { return File.Exists(ShotPath(c)) ? File.ReadAllBytes(ShotPath(c)) : null; }
            catch { return null; }
        }

        /// <summary>Новая коллизия: присвоить Id (если не задан), записать папку и добавить в список.</summary>
        public void Add(ClashIssue c, byte[] shot)
        {
            // The generated Id is a UTC timestamp followed by six hex characters of a new Guid.
            // Two issues added in the same second still get different folders.
            if (string.IsNullOrEmpty(c.Id))
                c.Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(Root, c.Id));
            // The shot is written before clash.xml, and a null shot writes nothing.
            if (shot != null) ViewpointStore.AtomicWrite(ShotPath(c), shot);
            Save(c);
            // The reference check stops an issue that is already in the list from being added a
            // second time.
            if (!Issues.Contains(c)) Issues.Add(c);
        }

        public void Save(ClashIssue c)
        {
            var dir = Path.Combine(Root, c.Id);
            Directory.CreateDirectory(dir);
            var xml = Path.Combine(dir, Xml);
            ViewpointStore.AtomicWrite(xml, Serialize(IssueSerializer, c));
        }

        public bool Delete(ClashIssue c)
        {
            try
            {
                var dir = Path.Combine(Root, c.Id);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                // The issue leaves the list only after its folder is gone. If deletion throws, the
                // issue stays listed and the method returns false.
                Issues.Remove(c);
                return true;
            }
            catch (Exception ex) { Log.Write("clash: not deleted " + c.Id + ": " + ex.Message); return false; }
        }

        /// <summary>Убрать в скрытую `.deleted/` коллизии тестов, которых больше нет в наборе.
        /// Трогаются только коллизии, проверенные раньше последней записи tests.xml.
        /// Возвращает число убранных.</summary>
        public int RemoveOrphans(ClashSetup setup)
        {
            var tests = Path.Combine(Root, TestsXml);
            if (setup == null || !File.Exists(tests)) return 0;
            // Only issues checked before this timestamp can be removed. Issues found after
            // tests.xml was last saved are kept even when their test is missing.
            var written = File.GetLastWriteTimeUtc(tests);
            var ids = new HashSet<string>(setup.Tests.Select(t => t.Id));
            int removed = 0;
            // ToList takes a snapshot, so Issues.Remove inside the loop does not disturb the
            // enumeration.
            foreach (var c in Issues.Where(c => !ids.Contains(c.CellKey ?? "") && c.CheckedUtc < written).ToList())
            {
                try
                {
                    var bin = Directory.CreateDirectory(Path.Combine(Root, ".deleted"));
                    // скрытая подпапка корзины
                    bin.Attributes |= FileAttributes.Hidden;
                    // The folder is moved, not deleted. A local timestamp is added to the name so
                    // that a later orphan with the same Id does not collide in .deleted.
                    Directory.Move(Path.Combine(Root, c.Id), Path.Combine(bin.FullName, c.Id + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                    Issues.Remove(c);
                    removed++;
                }
                catch (Exception ex) { Log.Write("clash: not removed " + c.Id + ": " + ex.Message); }
            }
            if (removed > 0) Log.Write("clash: " + removed + " clash(es) of deleted tests (no session) moved to " + ".deleted");
            return removed;
        }

        public void SaveShot(ClashIssue c, byte[] shot)
        {
            if (shot == null) return;
            Directory.CreateDirectory(Path.Combine(Root, c.Id));
            ViewpointStore.AtomicWrite(ShotPath(c), shot);
        }

        /// <summary>Набор проверок. tests.xml; если его ещё нет — матрица старой версии (0.8),
        /// её ячейки становятся тестами (distance > 0).</summary>
        public ClashSetup LoadSetup()
        {
            var p = Path.Combine(Root, TestsXml);
            try
            {
                // tests.xml takes priority, and matrix.xml is consulted only when it is absent.
                if (File.Exists(p))
                    using (var fs = File.OpenRead(p))
                        return (SetupSerializer.Deserialize(fs) as ClashSetup) ?? new ClashSetup();

                // The converted setup is only returned here and not written. tests.xml appears
                // only after SaveSetup is called.
                var m = Path.Combine(Root, MatrixXml);
                if (File.Exists(m))
                {
                    ClashMatrix old;
                    using (var fs = File.OpenRead(m))
                        old = (MatrixSerializer.Deserialize(fs) as ClashMatrix) ?? new ClashMatrix();
                    // Each matrix cell becomes one test whose Id is the cell key, with
                    // single-entry A and B lists. A distance of 0 or less becomes 50.
                    var s = new ClashSetup { Categories = old.Categories };
                    foreach (var c in old.Cells)
                        s.Tests.Add(new ClashTest
                        {
                            Id = c.Key, Name = c.Title, Kind = c.Kind,
                            DistanceMm = c.DistanceMm > 0 ? c.DistanceMm : 50,
                            A = { c.A }, B = { c.B },
                        });
                    Log.Write("clash: " + s.Tests.Count + " matrix cell(s) of 0.8 turned into tests");
                    return s;
                }
            }
            catch (Exception ex) { Log.Write("clash: tests not read: " + ex.Message); }
            // A missing file or a read error both give an empty setup rather than null.
            return new ClashSetup();
        }

        public void SaveSetup(ClashSetup setup)
        {
            Directory.CreateDirectory(Root);
            ViewpointStore.AtomicWrite(Path.Combine(Root, TestsXml), Serialize(SetupSerializer, setup));
        }

        /// <summary>Текст о последнем запуске (last-run.txt).</summary>
        public string LastRun
        {
            get
            {
                // Returns null if last-run.txt is missing or cannot be read.
                try { var p = Path.Combine(Root, "last-run.txt"); return File.Exists(p) ? File.ReadAllText(p) : null; }
                catch { return null; }
            }
            set
            {
                // A null value writes an empty file. Any failure while writing is silently
                // ignored.
                try { Directory.CreateDirectory(Root); ViewpointStore.AtomicWrite(Path.Combine(Root, "last-run.txt"), new UTF8Encoding(false).GetBytes(value ?? "")); }
                catch { }
            }
        }

        static byte[] Serialize(XmlSerializer ser, object o)
        {
            using (var ms = new MemoryStream())
            {
                // The writer must be disposed, which flushes it, before ToArray; otherwise the
                // bytes could be incomplete. UTF8Encoding(false) writes no byte-order mark.
                using (var sw = new StreamWriter(ms, new UTF8Encoding(false))) ser.Serialize(sw, o);
                return ms.ToArray();
            }
        }
    }
}

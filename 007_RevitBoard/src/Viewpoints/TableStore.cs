using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RevitBoard.Viewpoints
{
    /// <summary>One column of a tracker table. Built-in columns show a viewpoint field by key; own
    /// columns (Own) keep their value in the viewpoint's custom fields under Key.</summary>
    public sealed class ColumnDef
    {
        [XmlAttribute] public string Key { get; set; }
        /// <summary>For own columns: Text, Number, Check, Date or Choice.</summary>
        [XmlAttribute] public string Kind { get; set; } = "Text";
        [XmlAttribute] public string Title { get; set; }
        [XmlAttribute] public double Width { get; set; } = 120;
        [XmlAttribute] public bool Visible { get; set; } = true;
        [XmlAttribute] public bool Own { get; set; }
        /// <summary>The choices of a Choice column, one a line.</summary>
        public string Choices { get; set; }

        public List<string> ChoiceList() =>
            (Choices ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
    }

    /// <summary>A tracker table: its name and its columns, in order.</summary>
    [XmlRoot("Table")]
    public sealed class TableDef
    {
        [XmlAttribute] public string Id { get; set; }
        public string Name { get; set; }
        [XmlArrayItem("Column")] public List<ColumnDef> Columns { get; set; } = new List<ColumnDef>();
    }

    /// <summary>
    /// The tables of one viewpoint folder, one XML file each under &lt;Viewpoints&gt;/.tables (a dot
    /// folder, which ViewpointStore.Scan skips). Rows name their table by TableId; "issues" is the
    /// table rows without one belong to, made with the built-in columns when the folder has none.
    /// </summary>
    public sealed class TableStore
    {
        public const string DefaultId = "issues";
        const string FolderName = ".tables";
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TableDef));

        /// <summary>Raised after a local save (body = the table's XML) or delete (body = null): folder, id, body.</summary>
        public static event Action<string, string, string> LocalSaved;

        public string Root { get; }

        public TableStore(string viewpointsRoot) => Root = viewpointsRoot;

        static string FileOf(string root, string id) => Path.Combine(root, FolderName, id + ".xml");

        /// <summary>Every table, the default one first; an empty folder gives the default table.</summary>
        public List<TableDef> List()
        {
            var all = new List<TableDef>();
            var dir = Path.Combine(Root, FolderName);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.xml"))
                {
                    try { all.Add(FromXml(File.ReadAllText(f))); } catch { }
                }
            if (!all.Any(t => t.Id == DefaultId)) all.Add(Default());
            return all.OrderBy(t => t.Id == DefaultId ? 0 : 1).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public TableDef Get(string id) => List().FirstOrDefault(t => t.Id == (id ?? DefaultId));

        public void Save(TableDef table)
        {
            var xml = ToXml(table);
            Write(Root, table.Id, xml);
            LocalSaved?.Invoke(Root, table.Id, xml);
        }

        public void Delete(string id)
        {
            try { File.Delete(FileOf(Root, id)); } catch { }
            LocalSaved?.Invoke(Root, id, null);
        }

        /// <summary>A table as the server sent it; raises nothing, so it is not sent back.</summary>
        public static void ApplyRemote(string root, string id, string body, bool deleted)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (deleted || body == null) { try { File.Delete(FileOf(root, id)); } catch { } return; }
            Write(root, id, body);
        }

        public static string ToXml(TableDef table)
        {
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                Serializer.Serialize(w, table);
            return sb.ToString();
        }

        public static TableDef FromXml(string xml)
        {
            using var r = new StringReader(xml);
            return (TableDef)Serializer.Deserialize(r);
        }

        static void Write(string root, string id, string xml)
        {
            var path = FileOf(root, id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ViewpointStore.AtomicWrite(path, new UTF8Encoding(false).GetBytes(xml));
        }

        /// <summary>The issues table with the built-in columns.</summary>
        public static TableDef Default()
        {
            var t = new TableDef { Id = DefaultId, Name = "Issues" };
            foreach (var (key, title, width) in new[] {
                ("No", "No.", 60.0), ("View", "View", 190.0), ("Content", "Content", 260.0), ("Status", "Status", 110.0),
                ("Priority", "Priority", 100.0), ("Discipline", "Discipline", 110.0), ("Assignee", "Assigned to", 130.0),
                ("Due", "Due", 110.0), ("Elements", "Elements", 160.0), ("Location", "Location", 150.0), ("Images", "Images", 120.0),
                ("Note", "Note", 200.0), ("Author", "Author", 110.0), ("Created", "Created", 120.0), ("Comments", "Comments", 100.0) })
                t.Columns.Add(new ColumnDef { Key = key, Title = title, Width = width });
            return t;
        }
    }
}

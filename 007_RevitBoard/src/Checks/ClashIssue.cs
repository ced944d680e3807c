/*
 * Holds one reported clash as an XML-serialisable record. Fill copies a runner's ClashFound and
 * the ClashTest that produced it into the issue, and KeyOf gives a key that is the same whichever
 * order the two elements come in. Log appends time-stamped lines to History, Status starts as New,
 * and IsOpen counts New and Active as open.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    [XmlRoot("Clash")]
    public sealed class ClashIssue
    {
        /// <summary>
        /// Consts are substituted at compile time, so listing them above their declaration still
        /// fills the array with the four status strings.
        /// </summary>
        public static readonly string[] Statuses = { New, Active, Approved, Resolved };
        public const string New = "New", Active = "Active", Approved = "Approved", Resolved = "Resolved";

        [XmlAttribute] public string Id { get; set; }
        public string Key { get; set; }
        public string CellKey { get; set; }
        public string CellTitle { get; set; }

        public int Number { get; set; }
        public string Status { get; set; } = New;
        public string StatusBy { get; set; }

        public ClashKind Kind { get; set; }
        public double DistanceMm { get; set; }
        public ClashElement A { get; set; }
        public ClashElement B { get; set; }

        public string Level { get; set; }
        public string Location { get; set; }
        public Vec Center { get; set; }
        public Camera Camera { get; set; }
        public Box Marker { get; set; }

        public string Note { get; set; }
        public string FoundBy { get; set; }
        public DateTime FoundUtc { get; set; }
        public DateTime CheckedUtc { get; set; }

        [XmlArrayItem("Line")] public List<string> History { get; set; } = new List<string>();

        [XmlIgnore] public bool IsOpen => Status == New || Status == Active;
        /// <summary>
        /// The "0" format shows whole millimetres, so a stored 12.4 reads "Hard clash 12 mm".
        /// </summary>
        [XmlIgnore] public string Title => Kind == ClashKind.Hard ? $"Hard clash {DistanceMm:0} mm" : $"Clearance {DistanceMm:0} mm";

        /* The same two elements in either order, so the same problem is not reported twice. */
        public static string KeyOf(ClashElement a, ClashElement b)
        {
            // Ordinal comparison puts the smaller UniqueId first: ids "b7" and "a3" give "a3|b7"
            // in either order.
            if (string.CompareOrdinal(a.UniqueId, b.UniqueId) > 0)
                (a, b) = (b, a);
            return a.UniqueId + "|" + b.UniqueId;
        }

        /// <summary>
        /// A null A or B gives a null Category, which concatenates as empty, so the text can read "
        /// × Walls".
        /// </summary>
        [XmlIgnore] public string Pair => A?.Category + " × " + B?.Category;

        public void Fill(ClashFound f, ClashTest test)
        {
            // The pair key, not the test, identifies the clash; CellKey records which ClashTest
            // found it through that test's Id.
            Key = KeyOf(f.A, f.B);
            CellKey = test.Id;
            CellTitle = test.Name;
            Kind = f.Kind;
            // Stored to one decimal place, e.g. 12.44 becomes 12.4.
            DistanceMm = Math.Round(f.DistanceMm, 1);
            A = f.A;
            B = f.B;
            Level = f.Level;
            Location = f.Location;
            Center = f.Center;
            Marker = ClashViews.MarkerFor(f);
        }

        /// <summary>
        /// Stamps local time, not UTC as FoundUtc and CheckedUtc do, and the format carries no
        /// year.
        /// </summary>
        public void Log(string line) => History.Add($"{DateTime.Now:dd MMM HH:mm}  {line}");
    }
}

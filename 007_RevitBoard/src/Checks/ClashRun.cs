/*
 * Defines the XML-serialisable setup and result types for clash checking. A ClashSetup holds the
 * model's categories, each tagged with a group, and the ClashTests, each naming two lists of
 * category ids. FromPreset builds a test from one of ClashGroups.Presets by picking the categories
 * whose group the preset names. ClashMatrix keeps per-pair ClashCells that are looked up in either
 * order. A runner reports each hit as a ClashFound, and these are gathered per cell in a
 * ClashCellResult along with element counts, flags and an error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    public sealed class ClashCategory
    {
        [XmlAttribute] public long Id { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public int Count { get; set; }
        /// <summary>
        /// FromPreset reads a null Group as Other.
        /// </summary>
        [XmlAttribute] public string Group { get; set; }
    }

    /* The groups clash testing picks between. Categories not put in one of these fall in Other. */
    public static class ClashGroups
    {
        public const string Architecture = "Architecture";
        public const string Structure = "Structure";
        public const string Hvac = "HVAC";
        public const string Plumbing = "Plumbing & Fire";
        public const string Electrical = "Electrical";
        public const string Other = "Other";

        public static readonly string[] All = { Architecture, Structure, Hvac, Plumbing, Electrical, Other };
        /// <summary>
        /// Shared by the first three presets, and by MEP × MEP on both sides.
        /// </summary>
        public static readonly string[] Mep = { Hvac, Plumbing, Electrical };

        /* A runner's starting point, not something saved. */
        public static readonly (string Name, string[] A, string[] B, ClashKind Kind, double Distance)[] Presets =
        {
            ("MEP × Structure",  Mep,  new[] { Structure },      ClashKind.Hard,      0),
            ("MEP × Architecture", Mep, new[] { Architecture },  ClashKind.Hard,      0),
            ("MEP × MEP",        Mep,  Mep,                      ClashKind.Hard,      0),
            ("HVAC × Plumbing, 50 mm clearance", new[] { Hvac }, new[] { Plumbing },  ClashKind.Clearance, 50),
            ("Structure × Architecture", new[] { Structure }, new[] { Architecture }, ClashKind.Hard, 0),
            ("Everything × everything", All, All,                ClashKind.Hard,      0)
        };
    }

    /* Which categories are tested against which. */
    public sealed class ClashTest
    {
        /// <summary>
        /// A fresh id made of the first eight characters of a GUID in "N" format; XML
        /// deserialisation then overwrites it with the stored attribute.
        /// </summary>
        [XmlAttribute] public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlAttribute] public ClashKind Kind { get; set; }
        [XmlAttribute] public double ToleranceMm { get; set; } = 1;
        /* For a clearance check, how close counts as a miss. */
        [XmlAttribute] public double DistanceMm { get; set; } = 50;

        [XmlArrayItem("Category")] public List<long> A { get; set; } = new List<long>();
        [XmlArrayItem("Category")] public List<long> B { get; set; } = new List<long>();

        [XmlAttribute] public int LastCount { get; set; } = -1;

        /// <summary>
        /// The "0.#" format drops a trailing zero, so a tolerance of 1 gives "Hard, tolerance 1 mm"
        /// and 1.5 gives "Hard, tolerance 1.5 mm".
        /// </summary>
        [XmlIgnore] public string Summary => Kind == ClashKind.Hard ? $"Hard, tolerance {ToleranceMm:0.#} mm" : $"Clearance {DistanceMm:0} mm";

        /* A test from a preset, matching the model's own categories by group name. */
        public static ClashTest FromPreset((string Name, string[] A, string[] B, ClashKind Kind, double Distance) p, IList<ClashCategory> cats, double tolerance)
        {
            // A category with no Group counts as Other, so only the "Everything × everything"
            // preset, whose lists include Other, picks it. A preset distance of 0, as in every
            // hard preset, falls back to 50 mm. Where a preset's two sides overlap, as in MEP ×
            // MEP, the same ids land in both A and B.
            return new ClashTest
            {
                Name = p.Name,
                Kind = p.Kind,
                ToleranceMm = tolerance,
                DistanceMm = p.Distance > 0 ? p.Distance : 50,
                A = cats.Where(c => p.A.Contains(c.Group ?? ClashGroups.Other)).Select(c => c.Id).ToList(),
                B = cats.Where(c => p.B.Contains(c.Group ?? ClashGroups.Other)).Select(c => c.Id).ToList(),
            };
        }

        public ClashTest Copy()
        {
            // The copy gets a new Id from the initializer and LastCount goes back to -1. Its A and
            // B are new lists, so editing them leaves the original test unchanged.
            return new ClashTest { Name = Name + " (copy)", Enabled = Enabled, Kind = Kind, ToleranceMm = ToleranceMm, DistanceMm = DistanceMm,
                A = this.A.ToList(), B = B.ToList() };
        }
    }

    [XmlRoot("ClashSetup")]
    public sealed class ClashSetup
    {
        [XmlArrayItem("Test")] public List<ClashTest> Tests { get; set; } = new List<ClashTest>();
        [XmlArrayItem("Category")] public List<ClashCategory> Categories { get; set; } = new List<ClashCategory>();
    }

    /* One tested pair of categories. */
    public sealed class ClashCell
    {
        [XmlAttribute] public long A { get; set; }
        [XmlAttribute] public long B { get; set; }
        [XmlAttribute] public string NameA { get; set; }
        [XmlAttribute] public string NameB { get; set; }
        [XmlAttribute] public ClashKind Kind { get; set; }
        [XmlAttribute] public double DistanceMm { get; set; }

        /// <summary>
        /// The smaller id comes first, so cells (12, 7) and (7, 12) share the key "7x12".
        /// </summary>
        [XmlIgnore] public string Key => Math.Min(A, B) + "x" + Math.Max(A, B);
        /// <summary>
        /// When both names match, as for a category tested against itself, the title reads e.g.
        /// "Ducts × itself".
        /// </summary>
        [XmlIgnore] public string Title => NameA == NameB ? NameA + " × itself" : NameA + " × " + NameB;
        /// <summary>
        /// The ternary binds looser than +, so a clearance cell at 50 mm gives "C50" and a hard
        /// cell gives just "H".
        /// </summary>
        [XmlIgnore] public string Short => Kind == ClashKind.Hard ? "H" : "C" + DistanceMm.ToString("0");
    }

    [XmlRoot("ClashMatrix")]
    public sealed class ClashMatrix
    {
        [XmlArrayItem("Cell")] public List<ClashCell> Cells { get; set; } = new List<ClashCell>();
        [XmlArrayItem("Category")] public List<ClashCategory> Categories { get; set; } = new List<ClashCategory>();

        /// <summary>
        /// Matches in either order and returns null when no cell fits; if two cells match, the
        /// first in list order wins.
        /// </summary>
        public ClashCell Get(long a, long b) => Cells.FirstOrDefault(c => (c.A == a && c.B == b) || (c.A == b && c.B == a));
    }

    /* One element the user can be pointed at. The Id is a Revit element id and only
       means anything inside the model it came from. */
    public sealed class ClashElement
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string UniqueId { get; set; }
        [XmlAttribute] public string Category { get; set; }
        [XmlAttribute] public string Family { get; set; }
        [XmlAttribute] public string Type { get; set; }

        /// <summary>
        /// Category "Ducts", Id "123" and Type "Round" give "Ducts 123 'Round'"; with an empty Type
        /// the quoted part is dropped.
        /// </summary>
        [XmlIgnore] public string Label => Category + " " + Id + (string.IsNullOrEmpty(Type) ? "" : " '" + Type + "'");
    }

    /* What the runner hands back for one clash. */
    public sealed class ClashFound
    {
        public ClashElement A, B;
        public ClashKind Kind;
        /// <summary>
        /// Unrounded here; ClashIssue.Fill rounds it to one decimal place.
        /// </summary>
        public double DistanceMm;
        public Vec Center;
        public Vec Min, Max;
        public string Level;
        public string Location;
    }

    public sealed class ClashCellResult
    {
        public int ElementsA, ElementsB, Candidates;
        public bool Capped, Stopped;
        public string Error;
        /// <summary>
        /// Starts as an empty list, not null, so results can be added straight away.
        /// </summary>
        public List<ClashFound> Found = new List<ClashFound>();
    }
}

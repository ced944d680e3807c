/*
 * Holds one saved finding as an XML-serializable record. Fill copies a GapFinding's ids, types and
 * measurements into it, converting feet to millimetres and building the marker box through
 * GapViews.MarkerFor. The caller sets the camera, status, number and Id separately. Severity,
 * Title and Range are worked out from the stored values each time they are read, and XmlIgnore
 * keeps them out of the XML. Log appends time-stamped lines to History.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>One saved gap: the finding, the camera that shows it, a red marker that points at it, the
    /// state a person gives it, and who did what. Each is kept as one XML file.</summary>
    [XmlRoot("CeilingGap")]
    public sealed class GapIssue
    {
        public const string Open = "Open";
        public const string Fixed = "Fixed";
        public const string Ignored = "Ignored";

        public static readonly string[] Statuses = { Open, Fixed, Ignored };

        /// <summary>
        /// GapStore.Load overwrites this with the name of the folder the file was read from.
        /// </summary>
        [XmlAttribute] public string Id { get; set; }
        public string Key { get; set; }
        public int Number { get; set; }
        public string Status { get; set; } = Open;
        public string StatusBy { get; set; }
        public FindingKind Kind { get; set; }
        public string CeilingId { get; set; }
        public string CeilingUniqueId { get; set; }
        public string CeilingType { get; set; }
        public string ObstacleKind { get; set; }
        public string ObstacleId { get; set; }
        public string ObstacleUniqueId { get; set; }
        public string ObstacleType { get; set; }
        public string Level { get; set; }
        public string Location { get; set; }
        public double MinMm { get; set; }
        public double MaxMm { get; set; }
        public double MeanMm { get; set; }
        public double LengthMm { get; set; }
        public Camera Camera { get; set; }
        public Box Marker { get; set; }
        public string Note { get; set; }
        public string FoundBy { get; set; }
        public DateTime FoundUtc { get; set; }
        public DateTime CheckedUtc { get; set; }
        [XmlArrayItem("Line")] public List<string> History { get; set; } = new List<string>();

        /// <summary>
        /// Overlap is always High. A gap is High from 20 mm, Medium from 5 mm and Low below that,
        /// so a MaxMm of 12.3 gives Medium.
        /// </summary>
        [XmlIgnore]
        public string Severity => Kind == FindingKind.Overlap || MaxMm >= 20 ? "High"
            : MaxMm >= 5 ? "Medium" : "Low";

        /// <summary>Title of the gap: its kind and its spread.</summary>
        [XmlIgnore]
        public string Title => (Kind == FindingKind.Gap ? "Gap " : "Overlap ") + Range;

        /// <summary>
        /// Both ends are rounded to whole millimetres. Min 4.6 and Max 5.2 both round to 5 and
        /// print "5 mm", while 3.2 and 7.8 print "3-8 mm".
        /// </summary>
        [XmlIgnore]
        public string Range => Math.Round(MinMm) == Math.Round(MaxMm) ? $"{MaxMm:0} mm" : $"{MinMm:0}-{MaxMm:0} mm";

        /// <summary>Fills everything but the camera, the status and the identity.</summary>
        public void Fill(GapFinding f)
        {
            Key = f.Key; Kind = f.Kind;
            CeilingId = f.Ceiling.Id; CeilingUniqueId = f.Ceiling.UniqueId;
            // When the element has no type, its name is used instead.
            CeilingType = f.Ceiling.Type ?? f.Ceiling.Name;
            ObstacleKind = f.Obstacle.Kind; ObstacleId = f.Obstacle.Id; ObstacleUniqueId = f.Obstacle.UniqueId;
            ObstacleType = f.Obstacle.Type ?? f.Obstacle.Name;
            Level = f.Level; Location = f.Location;
            // Gap values are converted from feet and kept to one decimal place, but LengthMm below
            // is rounded to a whole millimetre.
            MinMm = Math.Round(f.MinGap * ViewpointCapture.FeetToMm, 1);
            MaxMm = Math.Round(f.MaxGap * ViewpointCapture.FeetToMm, 1);
            MeanMm = Math.Round(f.MeanGap * ViewpointCapture.FeetToMm, 1);
            LengthMm = Math.Round(f.Length * ViewpointCapture.FeetToMm);
            Marker = GapViews.MarkerFor(f);
        }

        /// <summary>
        /// Uses local time with no year, unlike the UTC fields, and puts two spaces before the
        /// text.
        /// </summary>
        public void Log(string line) => History.Add($"{DateTime.Now:dd MMM HH:mm}  {line}");
    }
}

/*
 * Holds a fixed catalogue of support kinds. Each entry pairs a clamp shape and a hanging or
 * standing style with a key, a display name, a description and whether a U-bolt is offered.
 * Callers filter the list by shape and style to offer choices, and find a single entry again by
 * its key. Names repeat across shapes, so only the key tells the entries apart.
 */
using System.Collections.Generic;
using System.Linq;

namespace WindowGeometry
{
    /// <summary>
    /// One catalogue entry. HasUBolt stays false unless the initializer sets it, and the list sets
    /// it only for the round trapeze and the round H-frame.
    /// </summary>
    public sealed class HangerType
    {
        public string Key, Name, Description;
        public ClampStyle Shape;
        public BundleKind Style;
        public bool HasUBolt;
        /// <summary>
        /// The shown title is a fixed prefix followed by the name. Both trapeze entries therefore
        /// get the same title, and so do both H-frame entries.
        /// </summary>
        public string DisplayTitle() => "FastSupport - " + this.Name;
    }

    public static class HangerCatalog
    {
        /// <summary>
        /// Holds seven entries with distinct keys: five round (three hanging, two standing) and two
        /// rectangular (one of each style).
        /// </summary>
        public static readonly List<HangerType> Entries = new List<HangerType>
        {
            // ---- Round runs, hung from above -------------------------------
            new HangerType { Key = "round-clevis",  Name = "Clevis Hanger",    Shape = ClampStyle.Round, Style = BundleKind.Hanging,
                Description = "A clevis stirrup round the underside on one threaded rod to the structure above. "
                  + "The usual single-pipe hanger." },
            new HangerType { Key = "round-ring",    Name = "Ring Hanger",      Shape = ClampStyle.Round, Style = BundleKind.Hanging,
                Description = "A ring (pipes) or a band (round ducts) round the whole run on one threaded rod. "
                  + "Small pipes, round ducts." },
            new HangerType { Key = "round-trapeze", Name = "Trapeze Hanger",   Shape = ClampStyle.Round, Style = BundleKind.Hanging, HasUBolt = true,
                Description = "A strut channel under the run on two threaded rods; a U-bolt can hold the pipe to the channel." },
            // ---- Round runs, standing ---------------------------------------
            new HangerType { Key = "round-stand",   Name = "Pipe Stand",       Shape = ClampStyle.Round, Style = BundleKind.Standing,
                Description = "A strut post on a base plate with a short cross bar and a U-bolt round the pipe." },
            new HangerType { Key = "round-hframe",  Name = "H-Frame Support",  Shape = ClampStyle.Round, Style = BundleKind.Standing, HasUBolt = true,
                Description = "Two strut posts on base plates with a cross bar under the run; a U-bolt can hold the pipe." },
            // ---- Rectangular: a trapeze, or an upright ---------------------
            new HangerType { Key = "rect-trapeze",  Name = "Trapeze Hanger",   Shape = ClampStyle.Rectangular, Style = BundleKind.Hanging,
                Description = "Two threaded rods and a bar under the run: an angle under a duct, a strut channel under a "
                  + "cable tray. The usual hanger." },
            new HangerType { Key = "rect-hframe",   Name = "H-Frame Support",  Shape = ClampStyle.Rectangular, Style = BundleKind.Standing,
                Description = "Two strut posts on base plates with a cross bar under the duct or tray." }
        };

        /// <summary>
        /// Filters lazily on both fields. For example, Rectangular with Standing yields only
        /// rect-hframe, and a pair with no entry yields an empty sequence.
        /// </summary>
        public static IEnumerable<HangerType> FindByShapeAndStyle(ClampStyle shape, BundleKind style) => Entries.Where(entry => entry.Shape == shape && entry.Style == style);

        /// <summary>
        /// Matches the key exactly and case-sensitively. An unknown key or a null key gives null.
        /// </summary>
        public static HangerType FindByKey(string key) => Entries.FirstOrDefault(entry => entry.Key == key);
    }
}

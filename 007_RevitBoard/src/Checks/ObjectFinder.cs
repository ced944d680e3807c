using System.Collections.Generic;
using System.Linq;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The kinds of object the cloud filter can tell apart in a scan, their names and colours.
    /// Partial: the finding (Find, FindCeilingDevices, CeilingFace) joins this class here in RevitBoard,
    /// as the settings and the Cloud Filter window need the kinds.
    /// </summary>
    public static partial class ObjectFinder
    {
        /// <summary>Every kind the finder can match (None is not one).</summary>
        public static readonly IReadOnlyList<ObjectKind> Kinds =
            System.Enum.GetValues<ObjectKind>().Where(k => k != ObjectKind.None).ToList();

        /// <summary>One colour per kind, in enum order (None first).</summary>
        public static readonly string[] DefaultColours =
        {
            "#B0B0B0", "#E8D4A0", "#A0A0A0", "#F0F0F0", "#D2691E", "#2E8B57", "#4682B4",
            "#FF8C00", "#8B4513", "#9370DB", "#FFD700", "#00CED1", "#FF1493", "#DC143C",
        };

        public static string Name(ObjectKind k) => k switch
        {
            ObjectKind.CableTray => "Cable trays",
            ObjectKind.AirTerminal => "Air terminals",
            ObjectKind.Stair => "Stairs",
            _ => k + "s",
        };

        /// <summary>The kinds found on the ceilings (read again, finer).</summary>
        public static bool IsCeilingDevice(ObjectKind k) =>
            k == ObjectKind.Light || k == ObjectKind.AirTerminal || k == ObjectKind.Sprinkler || k == ObjectKind.Detector;
    }
}

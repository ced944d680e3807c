/*
 * Finds where a deviation map needs attention, making three passes in a fixed order: Red (points
 * beyond warnMm), YellowRed (points beyond goodMm) and Missing (points with a NaN deviation). Each
 * pass sorts its points into 25 cm cubes and grows regions over cubes that touch, including at
 * edges and corners. Region then measures each kept region. A Red point is also beyond goodMm, so
 * it can appear in both a Red and a YellowRed region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitBoard.Checks;

namespace Cancellation
{
    /// <summary>
    /// The places of a deviation map worth a look: the points beyond the warning band (red), beyond
    /// the good band (yellow and red) and with no model near them (not modelled), each joined into
    /// regions of touching 25 cm cells; regions of fewer points than asked are left out.
    /// </summary>
    internal static class DeviationRegions
    {
        /// <summary>
        /// 0.25 m / 0.3048 ≈ 0.8202 ft, since the points arrive in feet.
        /// </summary>
        private const double Cell = 0.25 / 0.3048;        // 25 cm, in feet

        /// <summary>Points in feet (x,y,z triples), deviations in feet (NaN: no model in range), nearest elements by index into perElement.</summary>
        internal static List<DeviationRegion> Find(List<double> points, float[] deviations, double goodMm, double warnMm, int minPoints,
            int[] nearest, List<ElementDeviation> perElement)
        {
            var regions = new List<DeviationRegion>();
            foreach (RegionKind kind in new[] { RegionKind.Red, RegionKind.YellowRed, RegionKind.Missing })
            {
                // Cell key to the indices of the points of this kind that fall in the cell; it is
                // rebuilt for each kind.
                var cells = new Dictionary<(long, long, long), List<int>>();
                for (int i = 0; i < deviations.Length; i++)
                {
                    // Feet to millimetres: 0.05 ft gives 15.24 mm, which is beyond a goodMm of 10
                    // and so joins YellowRed.
                    double mm = deviations[i] * 304.8;
                    bool member = kind == RegionKind.Missing ? float.IsNaN(deviations[i])
                        : !float.IsNaN(deviations[i]) && Math.Abs(mm) > (kind == RegionKind.Red ? warnMm : goodMm);
                    if (!member) continue;
                    // Floor, not a cast, so a negative coordinate goes to the cell below: x = -0.1
                    // ft gives floor(-0.12) = -1, while x = 1.0 ft gives floor(1.22) = 1.
                    var key = ((long)Math.Floor(points[i * 3] / Cell), (long)Math.Floor(points[i * 3 + 1] / Cell), (long)Math.Floor(points[i * 3 + 2] / Cell));
                    if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                    list.Add(i);
                }
                var seen = new HashSet<(long, long, long)>();
                var found = new List<DeviationRegion>();
                foreach (var start in cells.Keys)
                {
                    // A cell already swallowed by an earlier region is skipped, so each cell
                    // belongs to exactly one region of this kind.
                    if (!seen.Add(start)) continue;
                    var part = new List<(long, long, long)> { start };
                    // Breadth-first flood fill: part grows while it is walked, and each cell added
                    // checks its 26 neighbours in turn.
                    for (int k = 0; k < part.Count; k++)
                        for (long dx = -1; dx <= 1; dx++)
                            for (long dy = -1; dy <= 1; dy++)
                                for (long dz = -1; dz <= 1; dz++)
                                {
                                    var next = (part[k].Item1 + dx, part[k].Item2 + dy, part[k].Item3 + dz);
                                    // seen.Add fails for cells already taken, which both stops
                                    // loops and keeps a cell out of two regions.
                                    if (cells.ContainsKey(next) && seen.Add(next)) part.Add(next);
                                }
                    var members = part.SelectMany(c => cells[c]).ToList();
                    // Regions with fewer than minPoints points are dropped; a minPoints of 1 or
                    // less keeps every region.
                    if (members.Count >= minPoints) found.Add(Region(kind, points, deviations, members, nearest, perElement));
                }
                // Within one kind the largest region comes first; the kinds stay in the order Red,
                // YellowRed, Missing.
                regions.AddRange(found.OrderByDescending(r => r.Points));
            }
            return regions;
        }

        private static DeviationRegion Region(RegionKind kind, List<double> points, float[] deviations, List<int> members, int[] nearest, List<ElementDeviation> perElement)
        {
            // members always holds at least one index, since every cell list got one, so Min and
            // Max cannot fail. The box stays in feet.
            var region = new DeviationRegion
            {
                Kind = kind, Points = members.Count,
                MinX = members.Min(i => points[i * 3]), MinY = members.Min(i => points[i * 3 + 1]), MinZ = members.Min(i => points[i * 3 + 2]),
                MaxX = members.Max(i => points[i * 3]), MaxY = members.Max(i => points[i * 3 + 1]), MaxZ = members.Max(i => points[i * 3 + 2])
            };
            // Missing points have no deviation and no nearest element worth naming, so their
            // regions carry only a count and a box.
            if (kind != RegionKind.Missing)
            {
                // The largest deviation keeps its sign: -12 beats +8.
                region.MaxMm = members.Select(i => deviations[i] * 304.8).OrderByDescending(Math.Abs).First();
                // The mean keeps signs, so +10 and -10 mm average to 0.
                region.MeanMm = members.Average(i => deviations[i] * 304.8);
                // A negative nearest index means no element. An element hit by many points is
                // listed once.
                var elements = members.Where(i => nearest[i] >= 0).Select(i => perElement[nearest[i]]).Distinct().ToList();
                region.ElementIds = elements.Select(e => e.UniqueId).ToList();
                // Gives, for example, "Walls 123 'Basic'"; the quoted type is left off when it is
                // empty.
                region.ElementsText = string.Join(", ", elements.Select(e => e.Category + " " + e.Id + (string.IsNullOrEmpty(e.Type) ? "" : " '" + e.Type + "'")));
            }
            return region;
        }
    }
}

/*
 * Tags each scan point with the kind of object it lies on, using only geometry and, for ceiling
 * devices, colour. Find splits the points into storeys by the given levels. In each storey it tags
 * upright things (columns, walls) first, then level surfaces (floors, ceilings), then the
 * remaining untagged points as stairs, railings, pipes, ducts or cable trays. Find also returns
 * the ceiling faces it found, and FindCeilingDevices takes these with Find's kinds and points to
 * tag devices in a second, coloured point set. Each kind is a byte per point, and the counts
 * array, indexed by that byte, counts objects rather than points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The finding half of ObjectFinder: each point of a scan (x,y,z triples in feet) tagged with the
    /// kind of object it lies on, by the rules the Cloud Filter window names, storey by storey.
    /// </summary>
    public static partial class ObjectFinder
    {
        private const double Ft = 3.280839895013123;       // feet per metre
        /// <summary>
        /// 10 cm in feet, about 0.328 ft.
        /// </summary>
        private const double Grain = 0.1 * Ft;              // the plan and slice cell

        /// <summary>
        /// Coordinates and levels are in feet. The returned array has one byte per point, and a
        /// point no rule claims stays 0.
        /// </summary>
        public static byte[] Find(List<double> points, List<double> levels, out int[] counts, out string report, out List<CeilingFace> ceilings)
        {
            // Integer division, so a trailing partial triple is ignored.
            int n = points.Count / 3;
            var kinds = new byte[n];
            counts = new int[14];
            ceilings = new List<CeilingFace>();
            // Empty input gives empty kinds, zero counts, no ceilings and this report.
            if (n == 0) { report = "no point"; return kinds; }
            // A storey runs from its level (10 cm of slack for the floor's own points) to the next.
            var floors = levels.OrderBy(l => l).ToList();
            double lowest = Enumerable.Range(0, n).Min(i => points[i * 3 + 2]);
            // Gives points below the first level a storey of their own. With levels {3, 13} and
            // the lowest point at 0.5, the floors become {0.5, 3, 13}.
            if (floors.Count == 0 || floors[0] > lowest + Grain) floors.Insert(0, lowest);
            var storeys = floors.Select(f => new List<int>()).ToList();
            for (int i = 0; i < n; i++)
            {
                // Picks the highest floor at or below z + Grain, so a point up to 10 cm under a
                // level joins that level's storey. The Max below turns a -1 into storey 0.
                int s = floors.FindLastIndex(f => f <= points[i * 3 + 2] + Grain);
                storeys[Math.Max(0, s)].Add(i);
            }
            for (int s = 0; s < floors.Count; s++)
            {
                if (storeys[s].Count == 0) continue;
                // The last storey has no level above it, so its top is its highest point.
                double top = s + 1 < floors.Count ? floors[s + 1] : storeys[s].Max(i => points[i * 3 + 2]);
                FindInStorey(points, storeys[s], floors[s], top, kinds, counts, ceilings);
            }
            // An out parameter cannot be used inside a lambda, so the counts are read through this
            // local.
            var found = counts;
            // Storeys without points are not counted. Ceiling-device kinds are left out because
            // Find never tags them.
            report = string.Format("{0} storey(s): ", storeys.Count(s => s.Count > 0))
                + string.Join(", ", Kinds.Where(k => !IsCeilingDevice(k)).Select(k => Name(k).ToLowerInvariant() + " " + found[(int)k]));
            return kinds;
        }

        /// <summary>
        /// With plan set, z is dropped to 0 so a cell is a vertical column of 10 cm squares. Floor
        /// keeps negative coordinates in the right cell.
        /// </summary>
        private static (int, int, int) CellOf(List<double> points, int i, double grain, bool plan) =>
            ((int)Math.Floor(points[i * 3] / grain), (int)Math.Floor(points[i * 3 + 1] / grain), plan ? 0 : (int)Math.Floor(points[i * 3 + 2] / grain));

        private static void FindInStorey(List<double> points, List<int> idx, double floor, double top, byte[] kinds, int[] counts, List<CeilingFace> ceilings)
        {
            // At least 2 m, so a squat or empty-topped storey still gets a usable half-height and
            // column rule.
            double height = Math.Max(top - floor, 2.0 * Ft);
            var byCell = Group(points, idx, Grain, true);
            // Upright things cover 1.5 m or more of 10 cm slices in their plan cell.
            var slices = byCell.ToDictionary(c => c.Key, c => c.Value.Select(i => (int)Math.Floor((points[i * 3 + 2] - floor) / Grain)).Distinct().Count());
            var tall = new HashSet<(int, int, int)>(slices.Where(c => c.Value * Grain >= 1.5 * Ft).Select(c => c.Key));
            // Tall plan cells that touch, corners included, form one upright object.
            foreach (var part in Components(tall, true))
            {
                var members = part.SelectMany(c => byCell[c]).ToList();
                Extent(points, members, out double length, out _, out _, out _);
                int cover = part.Max(c => slices[c]);
                // Column: at most 1.5 m long in plan and a cell covering 60% of the storey; in a 3
                // m storey that needs 18 slices. Otherwise it is a wall from 0.9 m long, and
                // untagged below that. Untagged tall points are still kept out of the level bands
                // below and fall to the last pass.
                ObjectKind kind = length <= 1.5 * Ft && cover * Grain >= 0.6 * height ? ObjectKind.Column
                    : length >= 0.9 * Ft ? ObjectKind.Wall : ObjectKind.None;
                Tag(kinds, counts, members, kind);
            }
            // Level surfaces: 3 cm height bands whose points away from upright things cover 1 m² or more.
            var bands = idx.Where(i => !tall.Contains(CellOf(points, i, Grain, true)))
                .GroupBy(i => (int)Math.Floor((points[i * 3 + 2] - floor) / (0.03 * Ft)));
            // Keyed by plan cell plus a 0/1 floor/ceiling flag in the third slot, so bands at
            // different heights over one cell merge.
            var levelCells = new Dictionary<(int, int, int), List<int>>();
            foreach (var band in bands)
            {
                var cells = Group(points, band, Grain, true);
                // Needs at least 100 occupied 10 cm cells, since each is 0.01 m².
                if (cells.Count * Grain * Grain < 1.0 * Ft * Ft) continue;
                // The upper half of the storey holds ceilings, the lower half floors.
                int upper = (band.Key + 0.5) * 0.03 * Ft > height / 2 ? 1 : 0;
                foreach (var c in cells)
                {
                    var key = (c.Key.Item1, c.Key.Item2, upper);
                    if (!levelCells.TryGetValue(key, out var list)) levelCells[key] = list = new List<int>();
                    list.AddRange(c.Value);
                }
            }
            foreach (bool upper in new[] { false, true })
            {
                // Reads as (c.Item3 == 1) == upper.
                var cells = new HashSet<(int, int, int)>(levelCells.Keys.Where(c => c.Item3 == 1 == upper));
                foreach (var part in Components(cells, true))
                {
                    var members = part.SelectMany(c => levelCells[c]).ToList();
                    Tag(kinds, counts, members, upper ? ObjectKind.Ceiling : ObjectKind.Floor);
                    // The face is the plan box of its cells, and its height is the mean z of its
                    // points.
                    if (upper)
                        ceilings.Add(new CeilingFace
                        {
                            X0 = part.Min(c => c.Item1) * Grain, X1 = (part.Max(c => c.Item1) + 1) * Grain,
                            Y0 = part.Min(c => c.Item2) * Grain, Y1 = (part.Max(c => c.Item2) + 1) * Grain,
                            Z = members.Average(i => points[i * 3 + 2])
                        });
                }
            }
            // The rest, in 10 cm cubes joined where they touch: runs, stairs and railings.
            var rest = Group(points, idx.Where(i => kinds[i] == 0), Grain, false);
            // Only points still 0 are used, joined across all 26 neighbouring cubes.
            foreach (var part in Components(new HashSet<(int, int, int)>(rest.Keys), false))
            {
                var members = part.SelectMany(c => rest[c]).ToList();
                // Clusters under 30 points are left untagged.
                if (members.Count < 30) continue;
                Extent(points, members, out double length, out double width, out double low, out double high);
                // Lengths from here on are in metres, with heights measured from the storey's
                // floor.
                double l = length / Ft, w = width / Ft, zlo = (low - floor) / Ft, zhi = (high - floor) / Ft, h = zhi - zlo;
                ObjectKind kind = ObjectKind.None;
                // Stair is tested first: it must start within 0.3 m of the floor and show three or
                // more treads in a row.
                if (zlo < 0.3 && Treads(points, members) >= 3) kind = ObjectKind.Stair;
                else if (zlo < 0.25 && zhi >= 0.7 && zhi <= 1.35 && w <= 0.25 && l >= 1) kind = ObjectKind.Railing;
                else if (l >= 1 && l >= 3 * w)
                {
                    // Cross-section counted as round when width and height differ by at most 30%
                    // of the larger.
                    bool round = Math.Abs(w - h) <= 0.3 * Math.Max(w, h);
                    // A long run low down (under 1.5 m) that is not round stays untagged. At 2.5
                    // m, a 0.3 m wide, 0.1 m high run is not round (0.2 > 0.09), so it is a cable
                    // tray.
                    kind = round ? (w <= 0.25 ? ObjectKind.Pipe : ObjectKind.Duct)
                        : zlo < 1.5 ? ObjectKind.None
                        : h <= 0.16 && w >= 1.5 * h ? ObjectKind.CableTray : ObjectKind.Duct;
                }
                Tag(kinds, counts, members, kind);
            }
        }

        /// <summary>
        /// One count per object. A None kind leaves both the points and the counts unchanged.
        /// </summary>
        private static void Tag(byte[] kinds, int[] counts, List<int> members, ObjectKind kind)
        {
            if (kind == ObjectKind.None) return;
            counts[(int)kind]++;
            foreach (int i in members) kinds[i] = (byte)kind;
        }

        private static Dictionary<(int, int, int), List<int>> Group(List<double> points, IEnumerable<int> idx, double grain, bool plan)
        {
            var cells = new Dictionary<(int, int, int), List<int>>();
            foreach (int i in idx)
            {
                var key = CellOf(points, i, grain, plan);
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                list.Add(i);
            }
            return cells;
        }

        /// <summary>Cells joined where they touch, corners included.</summary>
        private static List<List<(int, int, int)>> Components(HashSet<(int, int, int)> cells, bool plan)
        {
            var parts = new List<List<(int, int, int)>>();
            var seen = new HashSet<(int, int, int)>();
            // Flood fill: the part list doubles as the queue, grown while k walks it.
            foreach (var start in cells)
            {
                // A cell reached from an earlier start is already in a part.
                if (!seen.Add(start)) continue;
                var part = new List<(int, int, int)> { start };
                for (int k = 0; k < part.Count; k++)
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dz = plan ? 0 : -1; dz <= (plan ? 0 : 1); dz++)
                            {
                                var next = (part[k].Item1 + dx, part[k].Item2 + dy, part[k].Item3 + dz);
                                if (cells.Contains(next) && seen.Add(next)) part.Add(next);
                            }
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>Length and width in plan along the points' main direction, and their lowest and highest z.</summary>
        private static void Extent(List<double> points, List<int> members, out double length, out double width, out double low, out double high)
        {
            // Principal axis of the points' plan spread: angle = ½·atan2(2xy, xx − yy). For points
            // along y = x, xx = yy, so the angle is 45°.
            double mx = members.Average(i => points[i * 3]), my = members.Average(i => points[i * 3 + 1]);
            double xx = 0, xy = 0, yy = 0;
            foreach (int i in members)
            {
                double dx = points[i * 3] - mx, dy = points[i * 3 + 1] - my;
                xx += dx * dx; xy += dx * dy; yy += dy * dy;
            }
            double angle = 0.5 * Math.Atan2(2 * xy, xx - yy), ux = Math.Cos(angle), uy = Math.Sin(angle);
            // Coordinates projected onto that axis and its perpendicular. The spans of these give
            // length and width.
            var along = members.Select(i => points[i * 3] * ux + points[i * 3 + 1] * uy).ToList();
            var across = members.Select(i => -points[i * 3] * uy + points[i * 3 + 1] * ux).ToList();
            length = along.Max() - along.Min();
            width = across.Max() - across.Min();
            low = members.Min(i => points[i * 3 + 2]);
            high = members.Max(i => points[i * 3 + 2]);
        }

        /// <summary>The longest flight of treads: plan cells' tops grouped into flat steps, each 110-230 mm above the one before.</summary>
        private static int Treads(List<double> points, List<int> members)
        {
            // Highest z of each 10 cm plan cell, in metres, sorted upward.
            var tops = Group(points, members, Grain, true).Values.Select(c => c.Max(i => points[i * 3 + 2]) / Ft).OrderBy(z => z).ToList();
            var steps = new List<double>();
            foreach (double z in tops)
                if (steps.Count == 0 || z - steps[steps.Count - 1] > 0.05) steps.Add(z);
            int best = 1, run = 1;
            for (int i = 1; i < steps.Count; i++)
            {
                double rise = steps[i] - steps[i - 1];
                // A rise of 110 to 230 mm extends the run, anything else restarts it. The result
                // is at least 1, even with no steps.
                run = rise >= 0.11 && rise <= 0.23 ? run + 1 : 1;
                best = Math.Max(best, run);
            }
            return best;
        }

        /// <summary>
        /// The devices on the ceilings, from a closer read round each ceiling face: what hangs below
        /// the face (sprinklers, detectors, air terminals) and the lit patches level with it (lights).
        /// Points over the walls and columns of the first read are left alone.
        /// </summary>
        public static byte[] FindCeilingDevices(List<double> ceilingPoints, List<int> ceilingColours, List<CeilingFace> ceilings,
            List<double> points, byte[] kinds, out int[] counts, out string report)
        {
            // ceilingPoints and ceilingColours run in parallel. points and kinds are Find's input
            // and result.
            int n = ceilingPoints.Count / 3;
            var result = new byte[n];
            counts = new int[14];
            // Plan cells holding wall or column points from the first read. Ceiling points over
            // them are skipped.
            var structure = new HashSet<(int, int, int)>(Enumerable.Range(0, kinds.Length)
                .Where(i => kinds[i] == (byte)ObjectKind.Wall || kinds[i] == (byte)ObjectKind.Column).Select(i => CellOf(points, i, Grain, true)));
            // 2.5 cm grid for grouping the small devices.
            double fine = 0.025 * Ft;
            foreach (CeilingFace ceiling in ceilings)
            {
                // Bounds are inclusive, and a point already tagged under an earlier face is not
                // taken again.
                var near = Enumerable.Range(0, n).Where(i => result[i] == 0
                    && ceilingPoints[i * 3] >= ceiling.X0 && ceilingPoints[i * 3] <= ceiling.X1
                    && ceilingPoints[i * 3 + 1] >= ceiling.Y0 && ceilingPoints[i * 3 + 1] <= ceiling.Y1
                    && !structure.Contains(CellOf(ceilingPoints, i, Grain, true))).ToList();
                // Within 1.5 cm of the face height.
                var surface = near.Where(i => Math.Abs(ceilingPoints[i * 3 + 2] - ceiling.Z) <= 0.015 * Ft).ToList();
                // From 1.5 cm to 35 cm below the face.
                var below = near.Where(i => ceilingPoints[i * 3 + 2] < ceiling.Z - 0.015 * Ft && ceilingPoints[i * 3 + 2] >= ceiling.Z - 0.35 * Ft).ToList();
                // Average brightness of the face itself, or 0 when it has no points.
                double usual = surface.Count == 0 ? 0 : surface.Average(i => Luminance(ceilingColours[i]));
                // Lit means 40 above the usual and at least 200. With a usual of 180, a point
                // needs 220.
                var lit = surface.Where(i => Luminance(ceilingColours[i]) >= Math.Max(200, usual + 40)).ToList();
                foreach (var (group, hanging) in new[] { (below, true), (lit, false) })
                {
                    var cells = Group(ceilingPoints, group, fine, true);
                    foreach (var part in Components(new HashSet<(int, int, int)>(cells.Keys), true))
                    {
                        var members = part.SelectMany(c => cells[c]).ToList();
                        if (members.Count < 5) continue;
                        // Size in metres from the number of 2.5 cm cells spanned: four cells make
                        // 0.1 m.
                        double sx = (part.Max(c => c.Item1) - part.Min(c => c.Item1) + 1) * 0.025, sy = (part.Max(c => c.Item2) - part.Min(c => c.Item2) + 1) * 0.025;
                        // Depth in metres from the face down to the group's lowest point.
                        double size = Math.Max(sx, sy), depth = (ceiling.Z - members.Min(i => ceilingPoints[i * 3 + 2])) / Ft;
                        bool round = Math.Max(sx, sy) <= 1.3 * Math.Min(sx, sy);
                        // Order decides overlaps: a bright hanging group is a light, and a 9 cm
                        // round group hanging 3 cm is a sprinkler, not a detector. Lit patches
                        // level with the face need at least 7 cm.
                        ObjectKind kind = !hanging ? (size >= 0.07 ? ObjectKind.Light : ObjectKind.None)
                            : members.Average(i => Luminance(ceilingColours[i])) >= 200 ? ObjectKind.Light
                            : size <= 0.095 && depth >= 0.02 ? ObjectKind.Sprinkler
                            : size >= 0.075 && size <= 0.18 && round ? ObjectKind.Detector
                            : size >= 0.15 && size <= 1.3 ? ObjectKind.AirTerminal : ObjectKind.None;
                        if (kind == ObjectKind.None) continue;
                        counts[(int)kind]++;
                        foreach (int i in members) result[i] = (byte)kind;
                    }
                }
            }
            var found = counts;
            // Lists only the ceiling-device kinds, with a component count each.
            report = "ceiling devices: " + string.Join(", ", Kinds.Where(IsCeilingDevice).Select(k => Name(k).ToLowerInvariant() + " " + found[(int)k]));
            return result;
        }

        /// <summary>
        /// Weighted brightness of a 0xRRGGBB colour, 0 to 255, using the 0.299/0.587/0.114 luma
        /// weights.
        /// </summary>
        private static double Luminance(int rgb) => 0.299 * ((rgb >> 16) & 0xFF) + 0.587 * ((rgb >> 8) & 0xFF) + 0.114 * (rgb & 0xFF);
    }
}

using System;
using System.Collections.Generic;
using App.Commands;
using Autodesk.Revit.DB;

namespace WindowGeometry;

// points sorted into 100 mm cells in plan, so the nearest one to a point is found
// by looking through the neighbouring cells only, not through every point.
sealed class PointGridIndex
{
    /// <summary>
    /// Revit works in feet internally, so the 100 mm cell width is converted once here and every
    /// cell index is measured in those units.
    /// </summary>
    readonly double cellSize = UnitConversion.ToInternalMillimeters(100);

    readonly Dictionary<long, List<XYZ>> cells = new();

    public PointGridIndex(IEnumerable<XYZ> points)
    {
        foreach (XYZ point in points)
        {
            long key = CellKey((long)Math.Floor(point.X / cellSize), (long)Math.Floor(point.Y / cellSize));
            if (!cells.TryGetValue(key, out List<XYZ>? bucket))
            {
                cells.Add(key, bucket = new List<XYZ>());
            }
            bucket.Add(point);
        }
    }

    // the nearest point within the given distance of the point in plan, or null.
    public XYZ FindNearest(XYZ target, double maxDistance)
    {
        // Only the 3x3 block of cells around the target is searched, so a point beyond roughly one
        // cell away can be missed even when maxDistance is larger.
        long column = (long)Math.Floor(target.X / cellSize), row = (long)Math.Floor(target.Y / cellSize);
        XYZ nearest = null;
        double best = maxDistance;
        for (long dx = -1; dx <= 1; dx++)
        {
            for (long dy = -1; dy <= 1; dy++)
            {
                if (cells.TryGetValue(CellKey(column + dx, row + dy), out List<XYZ> bucket))
                {
                    foreach (XYZ candidate in bucket)
                    {
                        double distance = Math.Sqrt((candidate.X - target.X) * (candidate.X - target.X) + (candidate.Y - target.Y) * (candidate.Y - target.Y));
                        // With <= a later candidate at the same distance replaces an earlier one,
                        // and a point exactly at maxDistance still counts.
                        if (distance <= best)
                        {
                            best = distance;
                            nearest = candidate;
                        }
                    }
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// The column fills the high 32 bits and the row, masked to its low 32 bits, the rest, so
    /// negative rows do not spill into the column; column 1, row -1 gives 0x1_FFFFFFFF.
    /// </summary>
    static long CellKey(long column, long row) => column << 32 ^ row & 0xffffffffL;
}

/*
 * Rebuilds a measured deviation map's colours and statistics for a new request in one pass over
 * the points. A point with a deviation is put in a band and counted into the overall and
 * per-element totals, then coloured by band or by the heat scale. A NaN point is drawn in the
 * missing colour, drawn in the far colour, or dropped. Each drawn point is appended to all four
 * map lists together, so index i means the same point in each. The counters on result are
 * incremented here, not reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitBoard.Checks;

namespace Cancellation
{
    /// <summary>
    /// A measured map coloured again by a new request: the bands or the heat scale, the points with
    /// no model near them grey (heat) or in the missing colour (missing mode), and the counts redone.
    /// </summary>
    internal static class DeviationColours
    {
        /// <summary>Positions relative to the map's origin, deviations in millimetres (NaN: no model near), element indices into result.AllElements.</summary>
        internal static void Apply(DeviationRequest request, float[] positions, float[] deviations, int[] elementIndex, DeviationResult result,
            List<float> mapPoints, List<int> mapColours, List<float> mapDeviations, List<int> mapElements)
        {
            bool missingMode = request.Mode == DeviationMode.Missing;
            int[] bandColours = { request.GoodColour, request.WarnColour, request.BadColour };
            // Fresh copies carry only the identity fields, so per-element figures are rebuilt
            // rather than added to old ones; MinMm starts at double.MaxValue so the first point
            // sets it.
            var perElement = (result.AllElements ?? new List<ElementDeviation>())
                .Select(e => new ElementDeviation { Id = e.Id, UniqueId = e.UniqueId, Category = e.Category, Type = e.Type, MinMm = double.MaxValue }).ToList();
            // Running deviation sums, parallel to perElement by index, turned into means once all
            // points are read.
            var sums = new double[perElement.Count];
            double sum = 0, sumAbs = 0;
            result.Mode = request.Mode;
            result.MinMm = double.MaxValue; result.MaxMm = double.MinValue;
            for (int i = 0; i < deviations.Length; i++)
            {
                float mm = deviations[i];
                int colour;
                if (float.IsNaN(mm))
                {
                    // A point with no model near is shown in missing mode or in heat mode but
                    // never counted in the statistics; in band mode it is left out of the map
                    // entirely.
                    if (missingMode) { colour = request.MissingColour; result.Missing++; }
                    else if (request.Heat) { colour = request.FarColour; result.FarShown++; }
                    else continue;
                }
                else
                {
                    int band = DeviationMath.Band(mm, request.GoodMm, request.WarnMm);
                    if (band == 0) result.Good++; else if (band == 1) result.Warn++; else result.Bad++;
                    if (mm < 0) result.Inside++;
                    sum += mm; sumAbs += Math.Abs(mm);
                    result.MinMm = Math.Min(result.MinMm, mm); result.MaxMm = Math.Max(result.MaxMm, mm);
                    colour = request.Heat ? DeviationMath.Heat(mm, request.HeatRangeMm) : bandColours[band];
                    // With no element index, no point is tied to an element and -1 is stored for
                    // it.
                    int e = elementIndex == null ? -1 : elementIndex[i];
                    if (e >= 0 && e < perElement.Count)
                    {
                        ElementDeviation element = perElement[e];
                        element.Points++; sums[e] += mm; element.MinMm = Math.Min(element.MinMm, mm);
                        // MaxMm keeps the signed deviation of largest size: -7 replaces +5, and +5
                        // does not replace -7.
                        if (Math.Abs(mm) > Math.Abs(element.MaxMm)) element.MaxMm = mm;
                        if (mm < 0) element.Inside++;
                        if (band == 0) element.Good++; else if (band == 1) element.Warn++; else element.Bad++;
                    }
                }
                // Positions hold three floats per point, so point 4 reads positions 12, 13 and 14.
                mapPoints.Add(positions[i * 3]); mapPoints.Add(positions[i * 3 + 1]); mapPoints.Add(positions[i * 3 + 2]);
                mapColours.Add(colour); mapDeviations.Add(mm); mapElements.Add(elementIndex == null ? -1 : elementIndex[i]);
            }
            // Shown but unmeasured points are taken back out: 100 drawn with 10 far and 5 missing
            // leaves 85 kept.
            result.PointsKept = mapColours.Count - result.FarShown - result.Missing;
            // With no point kept, MinMm and MaxMm would still hold their starting extremes, so
            // both are set to 0.
            if (result.PointsKept == 0) result.MinMm = result.MaxMm = 0;
            result.MeanMm = result.PointsKept == 0 ? 0 : sum / result.PointsKept;
            result.MeanAbsMm = result.PointsKept == 0 ? 0 : sumAbs / result.PointsKept;
            for (int i = 0; i < perElement.Count; i++) if (perElement[i].Points > 0) perElement[i].MeanMm = sums[i] / perElement[i].Points;
            // Worst elements first: lowest share of good points, and on a tie the one with the
            // largest deviation.
            result.PerElement = perElement.Where(e => e.Points > 0).OrderBy(e => e.GoodPercent).ThenByDescending(e => Math.Abs(e.MaxMm)).ToList();
            result.Elements = result.PerElement.Count;
        }
    }
}

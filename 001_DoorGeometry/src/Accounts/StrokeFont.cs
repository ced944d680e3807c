/*
 * Turns text into straight line segments. A fixed table gives each supported character an advance
 * width and a set of polylines in a grid where glyphs are about one unit tall and y points up.
 * MeasureWidth sums those widths plus the gaps between characters to size a label. GenerateStrokes
 * walks the same widths to place each glyph, then maps its grid points into world space along
 * caller-supplied axes scaled by a factor. Both go through CharWidth, so the measured width
 * matches where the strokes land.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Accounts;

/// <summary>
/// Simple stroke font that turns text into straight line segments in world coordinates.
/// </summary>
internal static class StrokeFont
{
    // Stick-figure definitions of each character as polylines in logical grid space.
    // Y increases upward.

    private const double LetterSpacing = 0.25;

    /// <summary>
    /// Pairs a glyph's advance width (Key) with its strokes (Value). Each stroke is a flat array
    /// x0,y0,x1,y1,… that is read as consecutive points of one polyline.
    /// </summary>
    private static System.Collections.Generic.KeyValuePair<double, double[][]> Glyph(
        double width, params double[][] strokes)
    {
        return new System.Collections.Generic.KeyValuePair<double, double[][]>(width, strokes);
    }

    /// <summary>
    /// Characters absent from this table draw nothing but still advance the pen by 0.4. The ','
    /// glyph dips to y = -0.18, below the baseline. The '−' entry repeats the '-' strokes, so a
    /// hyphen and a minus sign draw the same dash.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<char, System.Collections.Generic.KeyValuePair<double, double[][]>> Glyphs =
        new System.Collections.Generic.Dictionary<char, System.Collections.Generic.KeyValuePair<double, double[][]>>
        {
        ['0'] = Glyph(0.6, new double[][]{
            new double[]{0,0, 0.6,0, 0.6,1, 0,1, 0,0},
            new double[]{0,0, 0.6,1}}),
        ['1'] = Glyph(0.6, new double[][]{
            new double[]{0.15,0.8, 0.3,1, 0.3,0},
            new double[]{0.1,0, 0.5,0}}),
        ['2'] = Glyph(0.6, new double[][]{
            new double[]{0,1, 0.6,1, 0.6,0.5, 0,0.5, 0,0, 0.6,0}}),
        ['3'] = Glyph(0.6, new double[][]{
            new double[]{0,1, 0.6,1, 0.6,0, 0,0},
            new double[]{0.1,0.5, 0.6,0.5}}),
        ['4'] = Glyph(0.6, new double[][]{
            new double[]{0,1, 0,0.5, 0.6,0.5},
            new double[]{0.6,1, 0.6,0}}),
        ['5'] = Glyph(0.6, new double[][]{
            new double[]{0.6,1, 0,1, 0,0.5, 0.6,0.5, 0.6,0, 0,0}}),
        ['6'] = Glyph(0.6, new double[][]{
            new double[]{0.6,1, 0,1, 0,0, 0.6,0, 0.6,0.5, 0,0.5}}),
        ['7'] = Glyph(0.6, new double[][]{
            new double[]{0,1, 0.6,1, 0.25,0}}),
        ['8'] = Glyph(0.6, new double[][]{
            new double[]{0,0, 0.6,0, 0.6,1, 0,1, 0,0},
            new double[]{0,0.5, 0.6,0.5}}),
        ['9'] = Glyph(0.6, new double[][]{
            new double[]{0.6,0.5, 0,0.5, 0,1, 0.6,1, 0.6,0, 0,0}}),
        ['.'] = Glyph(0.15, new double[][]{
            new double[]{0,0, 0.15,0, 0.15,0.12, 0,0.12, 0,0}}),
        [','] = Glyph(0.15, new double[][]{
            new double[]{0.12,0.12, 0.12,0, 0,-0.18}}),
        ['-'] = Glyph(0.4, new double[][]{
            new double[]{0,0.5, 0.4,0.5}}),
        ['−'] = Glyph(0.4, new double[][]{
            new double[]{0,0.5, 0.4,0.5}}),
        ['\''] = Glyph(0.1, new double[][]{
            new double[]{0.05,1, 0.05,0.7}}),
        ['"'] = Glyph(0.3, new double[][]{
            new double[]{0.05,1, 0.05,0.7},
            new double[]{0.25,1, 0.25,0.7}}),
        ['/'] = Glyph(0.45, new double[][]{
            new double[]{0,0, 0.45,1}}),
        [':'] = Glyph(0.1, new double[][]{
            new double[]{0.05,0.15, 0.05,0.25},
            new double[]{0.05,0.65, 0.05,0.75}}),
        ['('] = Glyph(0.25, new double[][]{
            new double[]{0.25,1, 0,0.75, 0,0.25, 0.25,0}}),
        [')'] = Glyph(0.25, new double[][]{
            new double[]{0,1, 0.25,0.75, 0.25,0.25, 0,0}}),
        ['m'] = Glyph(0.6, new double[][]{
            new double[]{0,0, 0,0.6, 0.6,0.6, 0.6,0},
            new double[]{0.3,0.6, 0.3,0}}),
        ['c'] = Glyph(0.45, new double[][]{
            new double[]{0.45,0.6, 0,0.6, 0,0, 0.45,0}}),
        ['d'] = Glyph(0.45, new double[][]{
            new double[]{0.45,1, 0.45,0, 0,0, 0,0.6, 0.45,0.6}}),
        ['f'] = Glyph(0.4, new double[][]{
            new double[]{0.15,0, 0.15,0.9, 0.4,1},
            new double[]{0,0.55, 0.35,0.55}}),
        ['t'] = Glyph(0.4, new double[][]{
            new double[]{0.15,1, 0.15,0, 0.4,0},
            new double[]{0,0.65, 0.4,0.65}}),
        ['i'] = Glyph(0.1, new double[][]{
            new double[]{0.05,0, 0.05,0.6},
            new double[]{0.05,0.8, 0.05,0.9}}),
        ['n'] = Glyph(0.45, new double[][]{
            new double[]{0,0, 0,0.6, 0.45,0.6, 0.45,0}}),
        ['M'] = Glyph(0.7, new double[][]{
            new double[]{0,0, 0,1, 0.35,0.5, 0.7,1, 0.7,0}}),
        ['F'] = Glyph(0.5, new double[][]{
            new double[]{0.5,1, 0,1, 0,0},
            new double[]{0,0.5, 0.4,0.5}}),
        ['T'] = Glyph(0.6, new double[][]{
            new double[]{0,1, 0.6,1},
            new double[]{0.3,1, 0.3,0}}),
        ['I'] = Glyph(0.1, new double[][]{
            new double[]{0.05,0, 0.05,1}}),
        ['N'] = Glyph(0.6, new double[][]{
            new double[]{0,0, 0,1, 0.6,0, 0.6,1}}),
    };

    /// <summary>
    /// A space and any unknown character both take width 0.4. A known glyph uses its own table
    /// width.
    /// </summary>
    private static double CharWidth(char c)
        => c == ' ' ? 0.4 : Glyphs.TryGetValue(c, out var glyph) ? glyph.Key : 0.4;

    /// <summary>Returns total width of text in logical grid units (no trailing pad).</summary>
    public static double MeasureWidth(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Spacing is added only between characters, never after the last one. For example, "10"
        // gives 0.6 + 0.6 + 0.25 × 1 = 1.45 grid units.
        return text.Sum(CharWidth) + LetterSpacing * (text.Length - 1);
    }

    /// <summary>
    /// Yields (start, end) pairs in world coordinates for every stroke in <paramref name="text"/>.
    /// origin = world origin (bottom-left of text block)
    /// xAxis = unit vector in the reading direction
    /// yAxis = unit vector perpendicular to xAxis (up in the text plane)
    /// scale = world size of one grid unit in feet
    /// </summary>
    public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<XYZ, XYZ>> GenerateStrokes(
        string text, XYZ origin, XYZ xAxis, XYZ yAxis, double scale)
    {
        // Running x position of the current glyph's left edge, in grid units before scaling.
        double offset = 0;
        // A null text is treated as empty, so nothing is yielded.
        string chars = text ?? "";
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (Glyphs.TryGetValue(c, out var glyph))
            {
                double[][] strokes = glyph.Value;
                for (int s = 0; s < strokes.Length; s++)
                {
                    double[] points = strokes[s];
                    // The test p + 3 < length requires a complete next point, so a stroke of n
                    // points yields n − 1 segments. For example, the outer box of '0' has 5 points
                    // and gives 4 segments.
                    for (int p = 0; p + 3 < points.Length; p += 2)
                    {
                        // A grid point (x, y) maps to origin + xAxis·(offset + x)·scale +
                        // yAxis·y·scale. For example, in "10" the second glyph starts at offset
                        // 0.85, so with scale 0.1 its x = 0.3 lands 0.115 along xAxis.
                        XYZ start = origin + xAxis * ((offset + points[p]) * scale) + yAxis * (points[p + 1] * scale);
                        XYZ end = origin + xAxis * ((offset + points[p + 2]) * scale) + yAxis * (points[p + 3] * scale);
                        // This is an iterator, so segments are computed only as the caller
                        // enumerates them.
                        yield return new System.Collections.Generic.KeyValuePair<XYZ, XYZ>(start, end);
                    }
                }
            }
            // The pen advances for every character, drawn or not, using the same widths and
            // spacing as MeasureWidth. This keeps the placed strokes consistent with the measured
            // text width.
            offset += CharWidth(c) + LetterSpacing;
        }
    }
}

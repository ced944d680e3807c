using System.Globalization;

namespace RevitBoard.Checks;

/// <summary>
/// 2D geometry, in feet, projected onto the floor plane.
/// </summary>
public struct P2
{
    public double X, Y;
    public P2(double x, double y) { X = x; Y = y; }
    public static P2 operator +(P2 a, P2 b) => new(a.X + b.X, a.Y + b.Y);
    public static P2 operator -(P2 a, P2 b) => new(a.X - b.X, a.Y - b.Y);
    public static P2 operator *(P2 a, double k) => new(a.X * k, a.Y * k);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static double Dot(P2 a, P2 b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(P2 a, P2 b) => a.X * b.Y - a.Y * b.X;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###})", X, Y);
}

/// <summary>
/// One thing a ceiling edge may sit against.
/// </summary>
public sealed class Obstacle
{
    public string? Kind;
    public string? Id;
    public string? UniqueId;
    public string? Name;
    public string? Category;
    public string? Family;
    public string? Type;
    /// <summary>Plan outline of the thing.</summary>
    public List<List<P2>> Outlines = new();
}

/// <summary>
/// One ceiling, with its plan outline.
/// </summary>
public sealed class CeilingShape
{
    public string? Id;
    public string? UniqueId;
    public string? Name;
    public string? Type;
    public string? Level;
    public double Z;            // the level, for the report
    public double Thickness;    // the ceiling's own thickness
    public List<List<P2>> Loops = new();
}

/// <summary>
/// One run of ceiling edge with a gap or an overlap beside it, as found.
/// </summary>
public sealed class GapFinding
{
    public CeilingShape Ceiling = null!;
    public Obstacle? Obstacle;
    public FindingKind Kind;
    public P2 Start, End;               // along the ceiling edge; the length of the run
    /// <summary>
    /// The unit is flipped when needed, so it always points away from the ceiling.
    /// </summary>
    public P2 Outward;                  // unit, pointing away from the ceiling, across the gap
    public double Z;                    // the ceiling's level
    public double MinGap, MaxGap, MeanGap;      // feet
    public double StartGap, EndGap;             // at the ends of the run
    public string? Level;
    public string? Location;
    public int Samples;

    public double Length => (End - Start).Length;
    public P2 Middle => (Start + End) * 0.5;
    /// <summary>
    /// The middle is rounded to half a foot, so a finding moved slightly between runs keeps the
    /// same key. The key throws when there is no obstacle.
    /// </summary>
    public string Key => string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3:0}|{4:0}",
        Ceiling.UniqueId, Obstacle!.UniqueId, Kind, Math.Round(Middle.X * 2), Math.Round(Middle.Y * 2));
}

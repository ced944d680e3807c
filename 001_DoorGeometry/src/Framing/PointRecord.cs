using Autodesk.Revit.DB;

namespace Framing;

/// <summary>
/// Where one point is, read back from Revit - what Point Info shows.
/// </summary>
public sealed class PointRecord
{
    public int PointNumber;

    /// <summary>The point exactly as the file stored it - what ReCap shows.</summary>
    public XYZ? RealCoordinates;

    /// <summary>The point in shared coordinates.</summary>
    public XYZ? SurveyCoordinates;

    public XYZ? ProjectBasePoint;

    public XYZ? InternalOrigin;

    public string? CloudName;

    public string? FilePath;

    public string? CoordinateSystem;

    /// <summary>Name of the level below the point; null if the project has no level.</summary>
    public string? LevelBelow;

    /// <summary>Height of the point above that level; negative if it lies below it.</summary>
    public double? HeightAboveLevel;

    /// <summary>The point is under the lowest level of the project.</summary>
    public bool IsUnderLowestLevel;

    /// <summary>Distance to the nearest scanned point; null if none nearby.</summary>
    public double? NearestDistance;

    /// <summary>The colour recorded for that scanned point, red in the lowest byte.</summary>
    public int ColorRgb;
}

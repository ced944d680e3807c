/*
 * Declares an empty static class and a mutable options holder for column levels.
 */
namespace Framing;

public static class CaptureClosures
{
}

public sealed class ColumnOptions
{
    /// <summary>
    /// Level names start empty rather than null, both snap flags start true, and offsets start at
    /// zero.
    /// </summary>
    public string BaseLevelName = "";
    public string TopLevelName = "";
    public bool SnapToBase = true;
    public bool SnapToTop = true;
    public double MinOffset;
    public double MaxOffset;
}

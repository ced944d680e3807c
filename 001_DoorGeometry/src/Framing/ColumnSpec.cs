using Autodesk.Revit.DB;

namespace Framing;

/// <summary>Where a column goes: its base and top levels, their offsets and its point.</summary>
internal sealed class ColumnSpec
{
    public Level BaseLevel;
    public Level TopLevel;
    /// <summary>
    /// Offsets are in internal length units, as the log converts them to millimetres.
    /// </summary>
    public double BaseOffset;
    public double TopOffset;
    public XYZ Location;
}

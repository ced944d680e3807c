namespace TormeTia.Revit.Services;

/// <summary>
/// Member order fixes the underlying integer values.
/// </summary>
public enum PointFilterMode
{
    All,
    Ground,
    AboveGround
}

public enum SurfaceKind
{
    Floor,
    Roof,
    Toposolid
}

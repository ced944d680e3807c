namespace TormeTia.Revit.Services;

/// <summary>
/// Member order fixes the underlying integer values.
/// </summary>
public enum PointFilterMode
{
    All,
    Ground,
    AboveGround,
    // Filter Point: show only the region, hide it (the cloud split into pieces), or highlight it.
    Isolate,
    Hide,
    Highlight
}

public enum SurfaceKind
{
    Floor,
    Roof,
    Toposolid
}

using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace WindowGeometry;

// the outline read off a floor, roof or toposolid: its boundary and interior points,
// the rings of its openings, and any warnings from reading it.
public sealed class OutlineBundle
{
    readonly List<XYZ> boundary = new();

    readonly List<XYZ> interior = new();

    readonly List<IList<XYZ>> openings = new();

    readonly List<string> warnings = new();

    /// <summary>
    /// These return the live lists, not copies, so callers fill and read the same bundle.
    /// </summary>
    public List<XYZ> Boundary() => boundary;

    public List<XYZ> Interior() => interior;

    public List<IList<XYZ>> Openings() => openings;

    public List<string> Warnings() => warnings;
}

// lets only floors, roofs and toposolids be picked.
public sealed class OutlineElementFilter : ISelectionFilter
{
    public bool AllowElement(Element element) => SurfaceEditor.GetSurfaceKind(element).HasValue;

    /// <summary>
    /// Only whole elements can be picked; picking references or faces is always refused.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;
}

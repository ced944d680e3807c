// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An origin and three axes.</summary>
public class Frame
{
	public Frame() : this(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ) { }
	public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }

	public XYZ Origin { get; set; }
	public XYZ BasisX { get; set; }
	public XYZ BasisY { get; set; }
	public XYZ BasisZ { get; set; }
}

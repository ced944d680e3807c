// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public class ConduitSize : MEPSize
{
	public ConduitSize(double nominalDiameter, double innerDiameter, double outerDiameter, double bendRadius, bool usedInSizeLists, bool usedInSizing)
		: base(nominalDiameter, innerDiameter, outerDiameter, usedInSizeLists, usedInSizing) { BendRadius = bendRadius; }

	public double BendRadius { get; }
}

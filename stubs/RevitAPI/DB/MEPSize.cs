// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class MEPSize
{
	public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
	{
		NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
		UsedInSizeLists = usedInSizeLists; UsedInSizing = usedInSizing;
	}

	public double NominalDiameter { get; }
	public double InnerDiameter { get; }
	public double OuterDiameter { get; }
	public bool UsedInSizeLists { get; }
	public bool UsedInSizing { get; }
}

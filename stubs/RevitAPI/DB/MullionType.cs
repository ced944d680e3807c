// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A curtain grid mullion type: its profile (a profile family type, or none) and its rectangular widths and thickness are parameters.</summary>
public class MullionType : FamilySymbol
{
	public MullionType()
	{
		AddParameter("Profile", StorageType.ElementId, null, BuiltInParameter.MULLION_PROFILE);
		// Revit's RECT_MULLION_WIDTH1 and RECT_MULLION_WIDTH2 (the two sides of the width), then the thickness.
		AddParameter("Width on side 1", StorageType.Double, SpecTypeId.Length, (BuiltInParameter)(-1007300));
		AddParameter("Width on side 2", StorageType.Double, SpecTypeId.Length, (BuiltInParameter)(-1007301));
		AddParameter("Thickness", StorageType.Double, SpecTypeId.Length, BuiltInParameter.RECT_MULLION_THICK);
	}
}

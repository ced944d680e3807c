// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A curtain grid mullion type; its profile is a parameter.</summary>
public class MullionType : FamilySymbol
{
	public MullionType() { }
}

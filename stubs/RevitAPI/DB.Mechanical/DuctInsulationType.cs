// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public class DuctInsulationType : ElementType
{
	public DuctInsulationType() { }
}

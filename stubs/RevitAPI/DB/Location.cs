// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Location
{
	public virtual bool Move(XYZ translation) => false;
	public virtual bool Rotate(Line axis, double angle) => false;
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The survey point (shared) or the project base point of the model.</summary>
public class BasePoint : Element
{
	public BasePoint() { }

	public bool IsShared { get; set; }
	public XYZ Position { get; set; } = XYZ.Zero;

	public static BasePoint GetSurveyPoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);
	public static BasePoint GetProjectBasePoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
}

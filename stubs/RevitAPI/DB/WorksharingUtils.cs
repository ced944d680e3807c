// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class WorksharingUtils
{
	/// <summary>Off Revit no central model records who edited what, so every name is empty.</summary>
	public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
	{
		if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not work-shared.");
		if (document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element id is not in the document.");
		return new WorksharingTooltipInfo();
	}
}

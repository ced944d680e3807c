// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class ParameterFilterUtilities
{
	/// <summary>
	/// The built-in parameters every element (or its type) of all the categories has; off Revit,
	/// read from the document's elements of those categories.
	/// </summary>
	public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
	{
		HashSet<ElementId> common = null;
		foreach (ElementId category in categories)
		{
			foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements().Where(e => e.Category?.Id == category))
			{
				IEnumerable<Parameter> own = element.GetOrderedParameters();
				Element type = document.GetElement(element.GetTypeId());
				HashSet<ElementId> ids = new(own.Concat(type?.GetOrderedParameters() ?? new List<Parameter>()).Select(p => p.Id).Where(id => id != ElementId.InvalidElementId));
				if (common == null) common = ids; else common.IntersectWith(ids);
			}
		}
		return common?.ToList() ?? new List<ElementId>();
	}
}

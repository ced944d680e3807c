// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A view filter: the categories it applies to and the rules their elements must pass.</summary>
public class ParameterFilterElement : Element
{
	List<ElementId> categories = new();
	ElementFilter elementFilter;

	public ParameterFilterElement(Document document) : base(document) { }

	public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
	{
		if (new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).ToElements().Any(e => e.Name == name))
			throw new Autodesk.Revit.Exceptions.ArgumentException("A filter named '" + name + "' already exists.");
		return new ParameterFilterElement(document) { Name = name, categories = categories.ToList(), elementFilter = elementFilter };
	}

	public ICollection<ElementId> GetCategories() => categories.ToList();
	public void SetCategories(ICollection<ElementId> categories) => this.categories = categories.ToList();
	public ElementFilter GetElementFilter() => elementFilter;
	public void SetElementFilter(ElementFilter elementFilter) => this.elementFilter = elementFilter;
}

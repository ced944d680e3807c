// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ElementType : Element
{
	public ElementType() { }
	public ElementType(Document document) : base(document) { }

	public string FamilyName { get; set; } = "";

	/// <summary>A new type of the same class in the document, with this one's parameters and values, under the name.</summary>
	public virtual ElementType Duplicate(string name)
	{
		if (Document.AllElements.Any(e => e is ElementType && e.GetType() == GetType() && e.Category == Category && e.Name == name))
			throw new Autodesk.Revit.Exceptions.ArgumentException("The name '" + name + "' is already in use.");
		ElementType copy = Document.AddElement((ElementType)Activator.CreateInstance(GetType(), true));
		copy.Name = name;
		copy.Category = Category;
		copy.FamilyName = FamilyName;
		foreach (Parameter p in Parameters)
		{
			Parameter q = copy.get_Parameter(p.BuiltInParameter) ?? copy.AddParameter(p.Definition.Name, p.StorageType, p.Definition.GetDataType(), p.BuiltInParameter);
			if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
			else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
			else if (p.StorageType == StorageType.String && p.AsString() != null) q.Set(p.AsString());
			else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
			q.IsReadOnly = p.IsReadOnly;
		}
		return copy;
	}
}

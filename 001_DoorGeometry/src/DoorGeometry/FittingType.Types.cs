using Autodesk.Revit.DB;

namespace DoorGeometry;

public sealed partial class FittingType
{
	/// <summary>The document's types of one class, by name.</summary>
	private static List<T> CollectTypes<T>(Document doc) where T : ElementType
	{
		return new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().OrderBy(type => type.Name).ToList();
	}
}

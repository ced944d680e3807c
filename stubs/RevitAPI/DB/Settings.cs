// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Settings
{
	readonly Document document;

	internal Settings(Document document) { this.document = document; }

	public Categories Categories => new Categories(document);
}

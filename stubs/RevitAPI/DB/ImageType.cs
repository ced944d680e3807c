// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An image or PDF page loaded into the project: its file and name.</summary>
public class ImageType : ElementType
{
	public ImageType(Document document, string path) : base(document)
	{
		Path = path;
		Name = System.IO.Path.GetFileName(path);
	}

	public string Path { get; }
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ModelPath
{
	internal ModelPath(string path) { Path = path; }

	internal string Path { get; }
	public bool Empty => string.IsNullOrEmpty(Path);
}

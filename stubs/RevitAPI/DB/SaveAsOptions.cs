// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class SaveAsOptions
{
	public bool OverwriteExistingFile { get; set; }
	public int MaximumBackups { get; set; } = 20;
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Workset
{
	static int nextId = 1;

	public Workset(string name, WorksetKind kind) { Name = name; Kind = kind; Id = new WorksetId(nextId++); }

	public WorksetId Id { get; }

	public string Name { get; }
	public WorksetKind Kind { get; }
}

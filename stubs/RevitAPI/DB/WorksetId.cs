// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class WorksetId : IEquatable<WorksetId>
{
	public WorksetId(int id) { IntegerValue = id; }

	public int IntegerValue { get; }
	public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
	public override bool Equals(object obj) => Equals(obj as WorksetId);
	public override int GetHashCode() => IntegerValue;
	public override string ToString() => IntegerValue.ToString();
}

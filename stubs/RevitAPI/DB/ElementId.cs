// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
	public static readonly ElementId InvalidElementId = new ElementId(-1L);

	public ElementId(long id) { Value = id; }
	public ElementId(int id) { Value = id; }
	public ElementId(BuiltInCategory category) { Value = (long)category; }
	public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

	public long Value { get; }
	public int IntegerValue => (int)Value;

	public bool Equals(ElementId other) => other is not null && other.Value == Value;
	public override bool Equals(object obj) => Equals(obj as ElementId);
	public override int GetHashCode() => Value.GetHashCode();
	public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
	public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

	public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(ElementId a, ElementId b) => !(a == b);
	public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
	public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
}

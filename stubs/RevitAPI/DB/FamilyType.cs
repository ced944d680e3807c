// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A type of the family being edited: a name and a value for each family parameter set on it.</summary>
public class FamilyType
{
	internal readonly Dictionary<FamilyParameter, object> Values = new();

	internal FamilyType(string name) { Name = name; }

	public string Name { get; internal set; }
	public bool HasValue(FamilyParameter parameter) => Values.ContainsKey(parameter);
	public double? AsDouble(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) && v is double d ? d : null;
	public int? AsInteger(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) && v is int i ? i : null;
	public string AsString(FamilyParameter parameter) => Values.TryGetValue(parameter, out object v) ? v as string : null;
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Structure;

/// <summary>Whether a framing member may join at its ends (0 start, 1 end); members join by default.</summary>
public static class StructuralFramingUtils
{
	static readonly HashSet<(long, int)> disallowed = new();

	public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end) => !disallowed.Contains((familyInstance.Id.Value, end));
	public static void AllowJoinAtEnd(FamilyInstance familyInstance, int end) => disallowed.Remove((familyInstance.Id.Value, end));
	public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) => disallowed.Add((familyInstance.Id.Value, end));
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Length conversions to and from the internal unit, feet.</summary>
public static class UnitUtils
{
	public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value * UnitTypeId.FeetPer(unit);

	public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value / UnitTypeId.FeetPer(unit);
}

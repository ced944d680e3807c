// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class UnitTypeId
{
	public static ForgeTypeId Feet => new("autodesk.unit.unit:feet-1.0.1");
	public static ForgeTypeId Inches => new("autodesk.unit.unit:inches-1.0.1");
	public static ForgeTypeId FractionalInches => new("autodesk.unit.unit:fractionalInches-1.0.0");
	public static ForgeTypeId FeetFractionalInches => new("autodesk.unit.unit:feetFractionalInches-1.0.0");
	public static ForgeTypeId Meters => new("autodesk.unit.unit:meters-1.0.1");
	public static ForgeTypeId Centimeters => new("autodesk.unit.unit:centimeters-1.0.1");
	public static ForgeTypeId Millimeters => new("autodesk.unit.unit:millimeters-1.0.1");

	/// <summary>Off Revit: how many feet (the internal length unit) one of the unit is.</summary>
	internal static double FeetPer(ForgeTypeId unit)
	{
		if (unit == Meters) return 1 / 0.3048;
		if (unit == Centimeters) return 1 / 30.48;
		if (unit == Millimeters) return 1 / 304.8;
		if (unit == Inches || unit == FractionalInches) return 1 / 12.0;
		if (unit == Feet || unit == FeetFractionalInches) return 1;
		throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not a length unit the stand-in knows.");
	}

	/// <summary>Off Revit: the symbol written after a value of the unit ("" for the feet-and-inch forms).</summary>
	internal static string SymbolOf(ForgeTypeId unit)
		=> unit == Meters ? "m" : unit == Centimeters ? "cm" : unit == Millimeters ? "mm" : unit == Inches ? "\"" : unit == Feet ? "'" : "";
}

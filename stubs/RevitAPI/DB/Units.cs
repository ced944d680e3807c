// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// A document's display units. Off Revit every spec is a length: metric shows millimetres,
/// imperial feet and fractional inches (the size specs in inches).
/// </summary>
public class Units
{
	readonly UnitSystem system;
	readonly Dictionary<string, FormatOptions> options = new();

	public Units(UnitSystem unitSystem) { system = unitSystem; }

	public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
		=> options.TryGetValue(specTypeId.TypeId, out FormatOptions stored) ? stored
			: new FormatOptions(system == UnitSystem.Metric ? UnitTypeId.Millimeters : specTypeId == SpecTypeId.Length ? UnitTypeId.FeetFractionalInches : UnitTypeId.FractionalInches);

	public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) => options[specTypeId.TypeId] = formatOptions;
}

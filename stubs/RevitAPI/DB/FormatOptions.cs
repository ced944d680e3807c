// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>How a spec's values are shown: the unit and its symbol.</summary>
public class FormatOptions
{
	ForgeTypeId unit;
	ForgeTypeId symbol = new();

	public FormatOptions(ForgeTypeId unitTypeId) { unit = unitTypeId; }

	public FormatOptions(FormatOptions other) { unit = other.unit; symbol = other.symbol; }

	public ForgeTypeId GetUnitTypeId() => unit;

	public void SetUnitTypeId(ForgeTypeId unitTypeId) => unit = unitTypeId;

	public ForgeTypeId GetSymbolTypeId() => symbol;

	public void SetSymbolTypeId(ForgeTypeId symbolTypeId) => symbol = symbolTypeId ?? new ForgeTypeId();

	/// <summary>The symbols a unit can be shown with: none, or its own (the feet-and-inch forms have none).</summary>
	public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
	{
		List<ForgeTypeId> symbols = new() { new ForgeTypeId() };
		if (UnitTypeId.SymbolOf(unitTypeId) != "") symbols.Add(new ForgeTypeId("autodesk.unit.symbol:" + UnitTypeId.SymbolOf(unitTypeId)));
		return symbols;
	}
}

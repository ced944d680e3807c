// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Definition
{
	readonly ForgeTypeId dataType;

	public Definition(string name, ForgeTypeId dataType) { Name = name; this.dataType = dataType; }

	public string Name { get; }
	public ForgeTypeId GetDataType() => dataType;
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The definition of a parameter in a document: a built-in one says which.</summary>
public class InternalDefinition : Definition
{
	public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter) : base(name, dataType) { BuiltInParameter = builtInParameter; }

	public BuiltInParameter BuiltInParameter { get; }
}

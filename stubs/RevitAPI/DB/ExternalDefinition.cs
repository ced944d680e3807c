// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The definition of a shared parameter, known by its GUID.</summary>
public class ExternalDefinition : Definition
{
	public ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) { GUID = guid; }

	public Guid GUID { get; }
}

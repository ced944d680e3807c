// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A parameter of the family being edited: a length, a number or a text, of each type or of each instance, maybe driven by a formula.</summary>
public class FamilyParameter
{
	internal FamilyParameter(Definition definition, StorageType storageType, bool isInstance)
	{
		Definition = definition; StorageType = storageType; IsInstance = isInstance;
	}

	public Definition Definition { get; }
	public StorageType StorageType { get; }
	public bool IsInstance { get; }
	/// <summary>A reporting parameter reads its value from the geometry; off Revit none is.</summary>
	public bool IsReporting { get; set; }
	public string Formula { get; internal set; }
	public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);

	/// <summary>The parameters of the family's elements that follow this one.</summary>
	public List<Parameter> AssociatedParameters { get; } = new();
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Family : Element
{
	public Family() { }

	public Category FamilyCategory { get => Category; set => Category = value; }
	public bool IsInPlace { get; set; }
	/// <summary>The material of a structural family (off Revit: set by the test).</summary>
	public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType { get; set; }
	/// <summary>How the family is placed (off Revit: set by whoever makes it).</summary>
	public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;

	/// <summary>The section shape of a structural family (off Revit: set by the test).</summary>
	public Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape StructuralSectionShape { get; set; } = Autodesk.Revit.DB.Structure.StructuralSections.StructuralSectionShape.NotDefined;

	/// <summary>The types of this family in the document.</summary>
	public ISet<ElementId> GetFamilySymbolIds() =>
		new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
}

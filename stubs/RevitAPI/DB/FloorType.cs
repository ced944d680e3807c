// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A floor type: its layers, whose sum is its thickness.</summary>
public class FloorType : ElementType
{
	CompoundStructure structure;

	public FloorType() { }

	/// <summary>Off Revit: a floor type in the document with the layers given.</summary>
	public FloorType(Document document, string name, CompoundStructure structure, bool isFoundationSlab = false) : base(document)
	{
		Name = name;
		this.structure = structure?.Copy();
		IsFoundationSlab = isFoundationSlab;
		Category = Category.GetCategory(document, isFoundationSlab ? BuiltInCategory.OST_StructuralFoundation : BuiltInCategory.OST_Floors);
		FamilyName = "Floor";
	}

	public bool IsFoundationSlab { get; private set; }
	public CompoundStructure GetCompoundStructure() => structure?.Copy();
	public void SetCompoundStructure(CompoundStructure compoundStructure) => structure = compoundStructure?.Copy();

	public override ElementType Duplicate(string name)
	{
		FloorType copy = (FloorType)base.Duplicate(name);
		copy.IsFoundationSlab = IsFoundationSlab;
		copy.structure = structure?.Copy();
		return copy;
	}
}

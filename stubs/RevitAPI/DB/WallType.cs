// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A wall type: its kind and, for basic walls, its layers, whose sum is its width.</summary>
public class WallType : ElementType
{
	CompoundStructure structure;

	public WallType() { }

	/// <summary>Off Revit: a wall type in the document, of the kind, with the layers given.</summary>
	public WallType(Document document, string name, WallKind kind, CompoundStructure structure) : base(document)
	{
		Name = name;
		Kind = kind;
		this.structure = structure?.Copy();
		Category = Category.GetCategory(document, BuiltInCategory.OST_Walls);
		FamilyName = kind == WallKind.Curtain ? "Curtain Wall" : kind == WallKind.Stacked ? "Stacked Wall" : "Basic Wall";
	}

	public WallKind Kind { get; private set; }
	public double Width => structure?.GetWidth() ?? 0;
	public CompoundStructure GetCompoundStructure() => structure?.Copy();
	public void SetCompoundStructure(CompoundStructure compoundStructure) => structure = compoundStructure?.Copy();

	public override ElementType Duplicate(string name)
	{
		WallType copy = (WallType)base.Duplicate(name);
		copy.Kind = Kind;
		copy.structure = structure?.Copy();
		return copy;
	}
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Category
{
	internal Category(BuiltInCategory category)
	{
		BuiltInCategory = category;
		Id = new ElementId((long)category);
		Name = NameOf(category);
	}

	public ElementId Id { get; }
	public Material Material { get; set; }
	public Color LineColor { get; set; } = new Color(0, 0, 0);

	readonly Dictionary<GraphicsStyleType, int> lineWeights = new() { [GraphicsStyleType.Projection] = 1 };
	readonly Dictionary<GraphicsStyleType, ElementId> linePatterns = new();
	/// <summary>The pen weight of the category's lines, seen or cut; null where it has no such style (off Revit a cut weight exists once set).</summary>
	public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => lineWeights.TryGetValue(graphicsStyleType, out int weight) ? weight : null;
	public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
	{
		if (lineWeight < 1 || lineWeight > 16) throw new Autodesk.Revit.Exceptions.ArgumentException("A line weight is from 1 to 16.");
		lineWeights[graphicsStyleType] = lineWeight;
	}
	public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => linePatterns.TryGetValue(graphicsStyleType, out ElementId id) ? id : ElementId.InvalidElementId;
	public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) => linePatterns[graphicsStyleType] = linePatternId;
	public string Name { get; }
	public BuiltInCategory BuiltInCategory { get; }
	public Category Parent { get; }

	/// <summary>A subcategory of the parent, under the name (made by Categories.NewSubcategory).</summary>
	internal Category(Category parent, string name)
	{
		Parent = parent;
		BuiltInCategory = BuiltInCategory.INVALID;
		// Revit gives a new subcategory an ordinary element id; this stub derives a negative one
		// from the parent's enum value and its subcategory count.
		Id = new ElementId(-3000000L - 1000L * ((long)parent.BuiltInCategory % 1000L) - parent.SubCategories.Size);
		Name = name;
	}

	/// <summary>The style the category's lines are drawn in, seen or cut.</summary>
	public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => new GraphicsStyle { GraphicsStyleType = graphicsStyleType, GraphicsStyleCategory = this, Name = Name };
	public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
	public bool IsCuttable => CategoryType == CategoryType.Model;
	public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
	/// <summary>
	/// Revit has many annotation, internal and analytical categories; this stub types only levels
	/// and grids as annotation and every other category as model.
	/// </summary>
	public CategoryType CategoryType => BuiltInCategory is BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids ? CategoryType.Annotation : CategoryType.Model;

	public static Category GetCategory(Document document, BuiltInCategory categoryId) => categoryId == BuiltInCategory.INVALID ? null : document.GetCategory(categoryId);
	/// <summary>
	/// Revit also finds subcategories by id; this stub gives null for any id not of a built-in
	/// category.
	/// </summary>
	public static Category GetCategory(Document document, ElementId categoryId) =>
		Enum.IsDefined(typeof(BuiltInCategory), (BuiltInCategory)categoryId.Value) ? GetCategory(document, (BuiltInCategory)categoryId.Value) : null;

	/// <summary>The name Revit shows: the enum name without OST_, spaced, or Revit's own name where it differs.</summary>
	static string NameOf(BuiltInCategory c) => c switch
	{
		BuiltInCategory.OST_PipeCurves => "Pipes",
		BuiltInCategory.OST_DuctCurves => "Ducts",
		BuiltInCategory.OST_FlexPipeCurves => "Flex Pipes",
		BuiltInCategory.OST_FlexDuctCurves => "Flex Ducts",
		BuiltInCategory.OST_GenericModel => "Generic Models",
		BuiltInCategory.OST_PipeAccessory => "Pipe Accessories",
		BuiltInCategory.OST_DuctAccessory => "Duct Accessories",
		BuiltInCategory.OST_PipeFitting => "Pipe Fittings",
		BuiltInCategory.OST_DuctFitting => "Duct Fittings",
		BuiltInCategory.OST_DuctTerminal => "Air Terminals",
		BuiltInCategory.OST_StructuralFoundation => "Structural Foundations",
		BuiltInCategory.OST_StairsRailing => "Railings",
		BuiltInCategory.OST_CurtainWallPanels => "Curtain Panels",
		BuiltInCategory.OST_Conduit => "Conduits",
		BuiltInCategory.OST_ConduitFitting => "Conduit Fittings",
		BuiltInCategory.OST_CableTray => "Cable Trays",
		BuiltInCategory.OST_CableTrayFitting => "Cable Tray Fittings",
		BuiltInCategory.OST_PointClouds => "Point Clouds",
		BuiltInCategory.OST_SpecialityEquipment => "Specialty Equipment",
		_ => System.Text.RegularExpressions.Regex.Replace(c.ToString().Replace("OST_", ""), "(?<=[a-z])(?=[A-Z])", " ")
	};
}

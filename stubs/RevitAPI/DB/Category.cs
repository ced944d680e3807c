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
	public string Name { get; }
	public BuiltInCategory BuiltInCategory { get; }
	public Category Parent => null;
	public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
	public bool IsCuttable => CategoryType == CategoryType.Model;
	public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
	public CategoryType CategoryType => BuiltInCategory is BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids ? CategoryType.Annotation : CategoryType.Model;

	public static Category GetCategory(Document document, BuiltInCategory categoryId) => categoryId == BuiltInCategory.INVALID ? null : document.GetCategory(categoryId);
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

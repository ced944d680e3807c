// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A solid or void of a family: its profile loops drawn on a sketch plane, pushed along the plane's normal from the start to the end offset.</summary>
public class Extrusion : GenericForm
{
	public Extrusion() { }

	public bool IsSolid { get; internal set; }
	public CurveArrArray Profile { get; internal set; }
	public SketchPlane SketchPlane { get; internal set; }
	public Category Subcategory { get; set; }
	/// <summary>Where the extrusion was moved or turned to since it was drawn.</summary>
	internal Transform Placement { get; set; } = Transform.Identity;
	public FamilyElementVisibility Visibility { get; private set; } = new FamilyElementVisibility(FamilyElementVisibilityType.Model);
	public void SetVisibility(FamilyElementVisibility visibility) => Visibility = visibility;
	public FamilyElementVisibility GetVisibility() => Visibility;

	public double StartOffset { get => get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).AsDouble(); set => get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).Set(value); }
	public double EndOffset { get => get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).AsDouble(); set => get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).Set(value); }

	/// <summary>The solid (a void gives none): each profile loop moved to the start offset and pushed to the end offset.</summary>
	public override GeometryElement get_Geometry(Options options)
	{
		if (!IsSolid || Profile == null) return null;
		XYZ normal = Placement.OfVector(SketchPlane.GetPlane().Normal);
		Transform start = Transform.CreateTranslation(normal * StartOffset).Multiply(Placement);
		List<CurveLoop> loops = Profile.Select(curves => CurveLoop.Create(curves.Select(c => c.CreateTransformed(start)).ToList())).ToList();
		Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, normal, EndOffset - StartOffset);
		if (options?.ComputeReferences == true) foreach (Face face in solid.Faces) face.Reference = new Reference(this) { Face = face };
		return new GeometryElement(new GeometryObject[] { solid });
	}

	public override BoundingBoxXYZ get_BoundingBox(View view) => get_Geometry(null)?.GetBoundingBox();
}

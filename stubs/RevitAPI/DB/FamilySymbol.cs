// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A type of a loadable family.</summary>
public class FamilySymbol : ElementType
{
	public FamilySymbol() { }

	public Family Family { get; set; }
	public bool IsActive { get; private set; }
	public void Activate() => IsActive = true;

	/// <summary>Off Revit: the geometry of the type in its own coordinates, and its connectors (origin, direction, radius), which the instances copy.</summary>
	public List<GeometryObject> Geometry { get; } = new();
	public List<(XYZ Origin, XYZ Direction, double Radius, Domain Domain)> ConnectorDefinitions { get; } = new();

	/// <summary>A new type of the same family, with this one's parameter values, geometry and connectors.</summary>
	public override ElementType Duplicate(string name)
	{
		FamilySymbol copy = (FamilySymbol)base.Duplicate(name);
		copy.Family = Family;
		copy.Geometry.AddRange(Geometry);
		copy.ConnectorDefinitions.AddRange(ConnectorDefinitions);
		return copy;
	}

	/// <summary>The structural section of a steel or concrete type, or null (off Revit: set by the test).</summary>
	public Autodesk.Revit.DB.Structure.StructuralSections.StructuralSection StructuralSection { get; set; }
	public Autodesk.Revit.DB.Structure.StructuralSections.StructuralSection GetStructuralSection() => StructuralSection;
}

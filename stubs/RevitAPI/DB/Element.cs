// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// An element of a document. Made by the Create methods (or, off Revit, by Document.AddElement):
/// the document gives it its id. Parameters live on the element and store their values.
/// </summary>
public class Element : IDisposable
{
	readonly List<Parameter> parameters = new();
	string name = "";
	ElementId typeId = ElementId.InvalidElementId;

	public Element() { }

	/// <summary>Makes the element and adds it to the document, which gives it its id.</summary>
	public Element(Document document) { document.AddElement(this); }

	public Document Document { get; internal set; }
	public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
	public string UniqueId => Id.Value.ToString("x8") + "-" + (Document?.Title ?? "");
	public bool IsValidObject => Document != null && ReferenceEquals(Document.GetElement(Id), this);
	public Category Category { get; set; }
	public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
	public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
	public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
	public Location Location { get; set; }
	public bool Pinned { get; set; }
	public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
	public DesignOption DesignOption { get; set; }

	readonly Dictionary<Guid, ExtensibleStorage.Entity> entities = new();
	/// <summary>The element's data for the schema, or an invalid entity when it has none.</summary>
	public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => entities.TryGetValue(schema.GUID, out ExtensibleStorage.Entity entity) ? new ExtensibleStorage.Entity(entity) : new ExtensibleStorage.Entity();
	public void SetEntity(ExtensibleStorage.Entity entity) => entities[entity.Schema.GUID] = new ExtensibleStorage.Entity(entity);
	public bool DeleteEntity(ExtensibleStorage.Schema schema) => entities.Remove(schema.GUID);

	/// <summary>The type of elements whose names must differ from each other (levels, grids, views), or null.</summary>
	protected virtual Type NameScope => null;

	public virtual string Name
	{
		get => name;
		set
		{
			if (NameScope != null && Document != null
				&& Document.AllElements.Any(e => e != this && NameScope.IsInstanceOfType(e) && e.Name == value))
				throw new ArgumentException("The name '" + value + "' is already in use.");
			name = value;
		}
	}

	public virtual ElementId GetTypeId() => typeId;
	public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.ElementId == Id ? reference.GeometryObject : null;
	public virtual ElementId ChangeTypeId(ElementId id) { typeId = id; return this.Id; }

	/// <summary>The element's box in model coordinates; null for an element without geometry.</summary>
	public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

	/// <summary>The element's geometry in model coordinates; null for an element without geometry.</summary>
	public virtual GeometryElement get_Geometry(Options options) => null;

	/// <summary>Off Revit: the height of the element's level plus the offset from it that the parameter holds.</summary>
	protected double AboveLevel(BuiltInParameter offset) => ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + (get_Parameter(offset)?.AsDouble() ?? 0);

	/// <summary>Off Revit: the body of a slab (floor, roof, ceiling): its boundary's first loop laid flat at the bottom, extruded up by the thickness; null without either.</summary>
	protected static GeometryElement Slab(IEnumerable<Curve> boundary, double bottom, double thickness)
	{
		List<Curve> curves = boundary?.ToList() ?? new List<Curve>();
		if (curves.Count == 0 || thickness <= 0) return null;
		// Holes follow the outline: it ends with the curve that comes back to its start.
		int closing = curves.FindIndex(c => c.GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6));
		if (closing >= 0) curves.RemoveRange(closing + 1, curves.Count - closing - 1);
		Transform down = Transform.CreateTranslation(new XYZ(0, 0, bottom - curves[0].GetEndPoint(0).Z));
		CurveLoop loop = CurveLoop.Create(curves.Select(c => c.CreateTransformed(down)).ToList());
		return new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, thickness) });
	}

	public bool IsHidden(View view) => view != null && view.IsElementHidden(Id);
	/// <summary>Model and annotation elements can be hidden in a view that is not a template.</summary>
	public bool CanBeHidden(View view) => view != null && !view.IsTemplate && Category != null && this is not ElementType;

	/// <summary>True when deleting the given element takes this one with it.</summary>
	public virtual bool DependsOn(ElementId id) => OwnerViewId == id;

	public ParameterSet Parameters => new ParameterSet(parameters);
	public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
	public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();
	public IList<Parameter> GetOrderedParameters() => parameters.ToList();
	public Parameter get_Parameter(Definition definition) => parameters.FirstOrDefault(p => p.Definition == definition || (p.Definition.Name == definition.Name && p.BuiltInParameter == (definition as InternalDefinition)?.BuiltInParameter));
	public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
	/// <summary>The elements that go when this one goes, that pass the filter (all of them for no filter).</summary>
	public IList<ElementId> GetDependentElements(ElementFilter filter) => Document.AllElements.Where(e => e.DependsOn(Id) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
	public Parameter get_Parameter(BuiltInParameter parameterId) => parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);

	/// <summary>Off Revit: gives the element a parameter (the Revit host defines them).</summary>
	public Parameter AddParameter(string name, StorageType storage, ForgeTypeId dataType = null, BuiltInParameter builtIn = BuiltInParameter.INVALID, bool readOnly = false)
	{
		Parameter p = new Parameter(this, new InternalDefinition(name, dataType ?? new ForgeTypeId(""), builtIn), storage, builtIn, readOnly);
		parameters.Add(p);
		return p;
	}

	public void Dispose() { }
}

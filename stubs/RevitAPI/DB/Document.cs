// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

/// <summary>
/// A model: keeps its elements in memory, gives each a new id, deletes them (with what depends on
/// them). An open transaction records what it adds and deletes so a rollback can undo it.
/// </summary>
public class Document : IDisposable
{
	readonly SortedDictionary<long, Element> elements = new();
	readonly Dictionary<BuiltInCategory, Category> categories = new();
	long nextId = 1;

	public Document() : this(null) { }

	public Document(Application application)
	{
		Application = application ?? new Application();
		Application.Documents.Add(this);
	}

	public Application Application { get; }
	public string Title { get; set; } = "Project1";
	public string PathName { get; set; } = "";
	public bool IsFamilyDocument { get; set; }
	public bool IsReadOnly { get; set; }
	public bool IsModified { get; internal set; }
	public bool IsValidObject => Application.Documents.Contains(this);
	public bool IsModifiable => OpenTransaction != null;
	public View ActiveView { get; set; }
	internal Transaction OpenTransaction { get; set; }
	internal IEnumerable<Element> AllElements => elements.Values.ToList();
	public bool IsWorkshared { get; set; }
	public bool IsModelInCloud { get; set; }

	/// <summary>Off Revit: where the central model of a work-shared model is (else its own path).</summary>
	public string CentralPath { get; set; }

	public ModelPath GetCloudModelPath() =>
		IsModelInCloud ? ModelPathUtils.ConvertUserVisiblePathToModelPath(PathName) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a cloud model.");
	public ModelPath GetWorksharingCentralModelPath() =>
		IsWorkshared ? ModelPathUtils.ConvertUserVisiblePathToModelPath(CentralPath ?? PathName) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not work-shared.");
	internal List<Workset> Worksets { get; } = new();
	public Settings Settings => new Settings(this);
	public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
	public ProjectInfo ProjectInformation => elements.Values.OfType<ProjectInfo>().FirstOrDefault();
	public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation { Name = "Internal" };

	Units units = new(UnitSystem.Metric);
	public Units GetUnits() => units;
	public void SetUnits(Units value) => units = value;

	/// <summary>Off Revit nothing waits for a regeneration: every change is applied at once.</summary>
	public void Regenerate() { }

	/// <summary>Drawing a view needs Revit's graphics; the stand-in has none.</summary>
	public void ExportImage(ImageExportOptions options) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Image export needs Revit's graphics, which the stand-in does not have.");

	internal readonly List<FailureMessage> Warnings = new();
	public IList<FailureMessage> GetWarnings() => Warnings.ToList();

	/// <summary>Posts a failure to the open transaction, which hands it to FailuresProcessing at commit.</summary>
	public FailureMessageKey PostFailure(FailureMessage failure)
	{
		(OpenTransaction ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No transaction is open.")).Failures.Add(failure);
		return new FailureMessageKey();
	}

	/// <summary>Off Revit: puts an element into the model and gives it its id (the Create methods do this).</summary>
	public T AddElement<T>(T element) where T : Element
	{
		element.Document = this;
		element.Id = new ElementId(nextId++);
		elements[element.Id.Value] = element;
		OpenTransaction?.Added.Add(element);
		IsModified = true;
		return element;
	}

	readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = new();
	public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) => defaultTypes.TryGetValue(defaultTypeId, out ElementId id) ? id : ElementId.InvalidElementId;
	public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId) => defaultTypes[defaultTypeId] = typeId;

	public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out Element e) ? e : null;
	public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

	Family ownerFamily;
	FamilyManager familyManager;

	/// <summary>The parameters and types of a family document; null in a project.</summary>
	public FamilyManager FamilyManager => IsFamilyDocument ? familyManager ??= new FamilyManager() : null;
	public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new Autodesk.Revit.Creation.FamilyItemFactory(this) : null;

	/// <summary>The family a family document defines, named after the document; null in a project.</summary>
	public Family OwnerFamily => IsFamilyDocument ? ownerFamily ??= AddElement(new Family { Name = Title }) : null;

	/// <summary>
	/// Loads this family document into the project: a family of its name and category with one type of that name
	/// (the types already there are kept), whose geometry is this document's forms, with their materials. A family of that name already in
	/// the project is overwritten when the options allow it, else nothing is loaded and null comes back.
	/// </summary>
	public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
	{
		if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This document is not a family document.");
		if (targetDocument.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The target document has an open transaction.");
		Family owner = OwnerFamily;
		List<GeometryObject> forms = elements.Values.Where(e => e is not Family && e is not ElementType)
			.SelectMany(e => (IEnumerable<GeometryObject>)e.get_Geometry(new Options()) ?? Array.Empty<GeometryObject>())
			.Select(o => o is Solid solid ? SolidUtils.CreateTransformed(solid, Transform.Identity) : o).ToList();
		Family family = targetDocument.AllElements.OfType<Family>().FirstOrDefault(f => f.Name == owner.Name);
		if (family != null && !familyLoadOptions.OnFamilyFound(true, out _)) return null;
		// The family's materials come into the project (one of the same name there is kept), and the forms' faces take them.
		Dictionary<long, ElementId> materials = elements.Values.OfType<Material>().ToDictionary(m => m.Id.Value, m =>
			(targetDocument.AllElements.OfType<Material>().FirstOrDefault(t => t.Name == m.Name) ?? targetDocument.AddElement(new Material { Name = m.Name, Color = m.Color, Transparency = m.Transparency })).Id);
		foreach (Face face in forms.OfType<Solid>().SelectMany(solid => solid.Faces))
			if (materials.TryGetValue(face.MaterialElementId.Value, out ElementId material)) face.MaterialElementId = material;
		family ??= targetDocument.AddElement(new Family { Name = owner.Name });
		family.Category = owner.Category == null ? null : Category.GetCategory(targetDocument, owner.Category.BuiltInCategory);
		List<FamilySymbol> symbols = targetDocument.AllElements.OfType<FamilySymbol>().Where(t => t.Family == family).ToList();
		if (symbols.Count == 0 && (familyManager == null || familyManager.Types.Count == 0)) symbols.Add(targetDocument.AddElement(new FamilySymbol { Family = family, Name = owner.Name, FamilyName = owner.Name }));
		// Each type of the family comes as a project type of its name, with the family parameters' values.
		foreach (FamilyType type in familyManager?.Types ?? new List<FamilyType>())
		{
			FamilySymbol symbol = symbols.FirstOrDefault(s => s.Name == type.Name);
			if (symbol == null) symbols.Add(symbol = targetDocument.AddElement(new FamilySymbol { Family = family, Name = type.Name, FamilyName = owner.Name }));
			foreach (FamilyParameter p in familyManager.Parameters.Where(p => !p.IsInstance))
			{
				Parameter q = symbol.LookupParameter(p.Definition.Name) ?? symbol.AddParameter(p.Definition.Name, p.StorageType, p.Definition.GetDataType());
				if (type.Values.TryGetValue(p, out object v)) { if (v is double d) q.Set(d); else if (v is int i) q.Set(i); else if (v is string text) q.Set(text); }
			}
		}
		foreach (FamilySymbol symbol in symbols)
		{
			symbol.Category = family.Category;
			symbol.Geometry.Clear();
			symbol.Geometry.AddRange(forms);
			symbol.ConnectorDefinitions.Clear();
			symbol.ConnectorDefinitions.AddRange(elements.Values.OfType<ConnectorElement>().Select(c => (c.Origin, c.Direction, (c.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER)?.AsDouble() ?? 0) / 2, c.Domain)));
		}
		// The placed instances take the reloaded connectors.
		foreach (FamilyInstance instance in targetDocument.AllElements.OfType<FamilyInstance>().Where(i => symbols.Contains(i.Symbol))) instance.SetMEPModel(null);
		targetDocument.IsModified = true;
		return family;
	}

	/// <summary>Saves the document: off Revit the file only holds its title, for LoadFamily and OpenDocumentFile to find.</summary>
	public void SaveAs(string filepath, SaveAsOptions options)
	{
		if (File.Exists(filepath) && !options.OverwriteExistingFile) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + filepath + " already exists.");
		// As in Revit, the document (and the family it defines) takes the file's name.
		Title = Path.GetFileNameWithoutExtension(filepath);
		if (ownerFamily != null) ownerFamily.Name = Title;
		File.WriteAllText(filepath, Title);
		PathName = filepath;
		IsModified = false;
	}

	/// <summary>Loads a family file: a family named after the file with one type of that name. False when the file is
	/// missing or a family of that name is already in the document (which is then given back).</summary>
	public bool LoadFamily(string filename, out Family family)
	{
		string name = Path.GetFileNameWithoutExtension(filename);
		family = AllElements.OfType<Family>().FirstOrDefault(f => f.Name == name);
		if (family != null || !File.Exists(filename)) return false;
		family = AddElement(new Family { Name = name });
		AddElement(new FamilySymbol { Family = family, Name = name, FamilyName = name });
		IsModified = true;
		return true;
	}

	/// <summary>A model that is not workshared has no central file to be behind.</summary>
	public bool HasAllChangesFromCentral() => IsWorkshared ? true : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");

	public void ReloadLatest(ReloadLatestOptions reloadOptions)
	{
		if (!IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
	}

	public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

	public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

	/// <summary>Deletes the elements and every element that depends on them; gives all the ids that went.</summary>
	public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
	{
		List<ElementId> gone = new();
		Queue<ElementId> next = new(elementIds);
		while (next.Count > 0)
		{
			ElementId id = next.Dequeue();
			if (!elements.TryGetValue(id.Value, out Element e)) continue;
			elements.Remove(id.Value);
			OpenTransaction?.Deleted.Add(e);
			gone.Add(id);
			foreach (Element d in elements.Values.Where(x => x.DependsOn(id)).ToList()) next.Enqueue(d.Id);
		}
		if (gone.Count == 0) throw new ArgumentException("The element does not exist in the document.");
		IsModified = true;
		return gone;
	}

	internal void Restore(Element element) => elements[element.Id.Value] = element;
	internal void Remove(Element element) => elements.Remove(element.Id.Value);

	internal Category GetCategory(BuiltInCategory category)
	{
		if (!categories.TryGetValue(category, out Category c)) categories[category] = c = new Category(category);
		return c;
	}

	internal IEnumerable<Category> KnownCategories => categories.Values;

	public void Dispose() { }
	public bool Close() => Close(false);
	/// <summary>Closes the document, raising DocumentClosing first as Revit does.</summary>
	public bool Close(bool saveModified) { Application.RaiseDocumentClosing(this); Application.Documents.Remove(this); return true; }
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class View : Element
{
	public View() { }
	public View(Document document) : base(document) { }

	protected override Type NameScope => typeof(View);

	/// <summary>
	/// ViewType, IsTemplate, Origin and the three direction vectors below can be set here. In Revit
	/// they are read-only and come from how the view was made.
	/// </summary>
	public ViewType ViewType { get; set; } = ViewType.Undefined;
	public bool IsTemplate { get; set; }
	public int Scale { get; set; } = 100;
	public Level GenLevel => Document?.GetElement(LevelId) as Level;
	public XYZ Origin { get; set; } = XYZ.Zero;
	public SketchPlane SketchPlane { get; set; }
	public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
	public XYZ UpDirection { get; set; } = XYZ.BasisY;
	public XYZ RightDirection { get; set; } = XYZ.BasisX;
	public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
	public bool CropBoxActive { get; set; }
	public bool CropBoxVisible { get; set; } = true;
	public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
	public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Wireframe;

	readonly HashSet<ElementId> hiddenCategories = new();
	readonly HashSet<ElementId> hiddenElements = new();

	/// <summary>
	/// The category id is ignored here, and SetCategoryHidden checks nothing before hiding. Revit
	/// answers per category, since some categories cannot be hidden, and throws when asked to hide
	/// one of those.
	/// </summary>
	public bool CanCategoryBeHidden(ElementId categoryId) => !IsTemplate;
	/// <summary>
	/// These changes need no open Transaction here, whereas Revit throws when a view is modified
	/// outside one.
	/// </summary>
	public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) hiddenCategories.Add(categoryId); else hiddenCategories.Remove(categoryId); }
	public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);
	/// <summary>
	/// Any ids are hidden here, with no check that each element can be hidden in the view, a check
	/// Revit makes before hiding.
	/// </summary>
	public void HideElements(ICollection<ElementId> ids) { foreach (ElementId id in ids) hiddenElements.Add(id); }
	public void UnhideElements(ICollection<ElementId> ids) { foreach (ElementId id in ids) hiddenElements.Remove(id); }

	readonly HashSet<ElementId> temporarilyHidden = new();
	Autodesk.Revit.DB.PointClouds.PointCloudOverrides pointCloudOverrides;

	public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
	public Autodesk.Revit.DB.PointClouds.PointCloudOverrides GetPointCloudOverrides() => pointCloudOverrides ??= new Autodesk.Revit.DB.PointClouds.PointCloudOverrides(this);
	public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (ElementId id in ids) temporarilyHidden.Add(id); }
	public bool IsTemporaryHideIsolateActive() => temporarilyHidden.Count > 0;
	public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && temporarilyHidden.Count > 0;
	public bool IsElementTemporarilyHidden(ElementId id) => temporarilyHidden.Contains(id);
	public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) temporarilyHidden.Clear(); }

	/// <summary>Hidden by itself or by its category.</summary>
	public bool IsElementHidden(ElementId id)
	{
		Element e = Document?.GetElement(id);
		return hiddenElements.Contains(id) || (e?.Category != null && hiddenCategories.Contains(e.Category.Id));
	}

	readonly Dictionary<ElementId, OverrideGraphicSettings> categoryOverrides = new();
	readonly List<ElementId> filters = new();
	readonly Dictionary<ElementId, OverrideGraphicSettings> filterOverrides = new();
	readonly Dictionary<ElementId, bool> filterVisibility = new();
	HashSet<ElementId> nonControlledTemplateParameters = new();

	/// <summary>Schedules, sheets and browsers draw no model graphics to override.</summary>
	public bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.Schedule or ViewType.DrawingSheet or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Report);
	public bool IsCategoryOverridable(ElementId categoryId) => AreGraphicsOverridesAllowed() && Document != null && Category.GetCategory(Document, categoryId) != null;
	public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings(categoryOverrides.TryGetValue(categoryId, out OverrideGraphicSettings o) ? o : new OverrideGraphicSettings());
	public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
	{
		if (!IsCategoryOverridable(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be overridden in this view.");
		categoryOverrides[categoryId] = new OverrideGraphicSettings(overrideGraphicSettings);
	}

	public ICollection<ElementId> GetFilters() => filters.ToList();
	public bool IsFilterApplied(ElementId filterElementId) => filters.Contains(filterElementId);
	public void AddFilter(ElementId filterElementId)
	{
		// Any id is taken as a filter here, whereas Revit throws unless the id is that of a filter
		// element in the document.
		if (filters.Contains(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
		filters.Add(filterElementId);
	}
	public void RemoveFilter(ElementId filterElementId)
	{
		filters.Remove(filterElementId);
		filterOverrides.Remove(filterElementId);
		filterVisibility.Remove(filterElementId);
	}
	public bool GetFilterVisibility(ElementId filterElementId) => CheckFilter(filterElementId) && (!filterVisibility.TryGetValue(filterElementId, out bool v) || v);
	public void SetFilterVisibility(ElementId filterElementId, bool visibility) { CheckFilter(filterElementId); filterVisibility[filterElementId] = visibility; }
	public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => CheckFilter(filterElementId) && filterOverrides.TryGetValue(filterElementId, out OverrideGraphicSettings o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
	public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings) { CheckFilter(filterElementId); filterOverrides[filterElementId] = new OverrideGraphicSettings(overrideGraphicSettings); }
	bool CheckFilter(ElementId filterElementId) => filters.Contains(filterElementId) ? true : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");

	/// <summary>Off Revit a template controls the view settings stored as its parameters (view range, graphics, filters…) except those it leaves to the views.</summary>
	public ICollection<ElementId> GetTemplateParameterIds() => GetOrderedParameters().Where(p => p.Id != ElementId.InvalidElementId).Select(p => p.Id).ToList();
	public ICollection<ElementId> GetNonControlledTemplateParameterIds() => nonControlledTemplateParameters.ToList();
	public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet) => nonControlledTemplateParameters = new HashSet<ElementId>(newSet);

	readonly Dictionary<ElementId, RevitLinkGraphicsSettings> linkOverrides = new();
	readonly Dictionary<WorksetId, WorksetVisibility> worksetVisibility = new();
	readonly HashSet<ElementId> disabledFilters = new();
	ViewDisplayModel displayModel = new();
	ViewDisplaySketchyLines sketchyLines = new();
	ViewDisplayDepthCueing depthCueing = new();
	ViewDisplayBackground background = new();

	/// <summary>The link's own settings in this view, or null when it follows the host view.</summary>
	public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) => linkOverrides.TryGetValue(linkId, out RevitLinkGraphicsSettings o) ? o : null;
	public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings linkDisplaySettings) => linkOverrides[linkId] = linkDisplaySettings;
	public void RemoveLinkOverrides(ElementId linkId) => linkOverrides.Remove(linkId);
	public WorksetVisibility GetWorksetVisibility(WorksetId worksetId) => worksetVisibility.TryGetValue(worksetId, out WorksetVisibility v) ? v : WorksetVisibility.UseGlobalSetting;
	public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) => worksetVisibility[worksetId] = visible;
	public ViewDisplayModel GetViewDisplayModel() => displayModel;
	public void SetViewDisplayModel(ViewDisplayModel viewDisplayModel) => displayModel = viewDisplayModel;
	public ViewDisplaySketchyLines GetSketchyLines() => sketchyLines;
	public void SetSketchyLines(ViewDisplaySketchyLines sketchyLineSettings) => sketchyLines = sketchyLineSettings;
	/// <summary>Depth cueing is for elevations and sections.</summary>
	public bool CanUseDepthCueing() => ViewType is ViewType.Elevation or ViewType.Section;
	public ViewDisplayDepthCueing GetDepthCueing() => depthCueing;
	public void SetDepthCueing(ViewDisplayDepthCueing depthCueSettings)
	{
		if (!CanUseDepthCueing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view cannot use depth cueing.");
		depthCueing = depthCueSettings;
	}
	public ViewDisplayBackground GetBackground() => background;
	public void SetBackground(ViewDisplayBackground newBackground) => background = this is View3D ? newBackground : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a 3D view has a background.");
	public bool AreModelCategoriesHidden { get; set; }
	public bool AreAnnotationCategoriesHidden { get; set; }
	public bool AreAnalyticalModelCategoriesHidden { get; set; }
	public bool AreImportCategoriesHidden { get; set; }
	public bool ArePointCloudsHidden { get; set; }
	/// <summary>The filters in the order they were added (the order Revit applies them).</summary>
	public IList<ElementId> GetOrderedFilters() => filters.ToList();
	public bool GetIsFilterEnabled(ElementId filterElementId) => CheckFilter(filterElementId) && !disabledFilters.Contains(filterElementId);
	public void SetIsFilterEnabled(ElementId filterElementId, bool enable) { CheckFilter(filterElementId); if (enable) disabledFilters.Remove(filterElementId); else disabledFilters.Add(filterElementId); }
}

// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class UIDocument
{
	public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(document); }

	public Autodesk.Revit.UI.Selection.Selection Selection { get; }

	public Document Document { get; }
	public UIApplication Application => ExternalEvent.Host;
	public View ActiveView
	{
		get => Document.ActiveView;
		set => Document.ActiveView = value;
	}
	public void RefreshActiveView() { }

	readonly List<UIView> openViews = new();

	/// <summary>The windows of the views opened so far that are still in the model, the active one among them.</summary>
	public IList<UIView> GetOpenUIViews()
	{
		if (ActiveView != null && openViews.All(v => v.ViewId != ActiveView.Id)) openViews.Add(new UIView(Document, ActiveView.Id));
		openViews.RemoveAll(v => Document.GetElement(v.ViewId) == null);
		return openViews.ToList();
	}

	/// <summary>Zooms the active view to the elements' box.</summary>
	public void ShowElements(ICollection<ElementId> elementIds)
	{
		List<BoundingBoxXYZ> boxes = elementIds.Select(id => Document.GetElement(id)?.get_BoundingBox(null)).Where(b => b != null).ToList();
		UIView view = GetOpenUIViews().FirstOrDefault(v => v.ViewId == ActiveView?.Id);
		if (boxes.Count == 0 || view == null) return;
		view.ZoomAndCenterRectangle(new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
			new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)));
	}
}

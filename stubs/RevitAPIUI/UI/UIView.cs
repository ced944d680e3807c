// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>
/// An open view's window. Off Revit there is no screen: the window has no size, and the zoom is the
/// rectangle last asked for (at first the view's crop box).
/// </summary>
public class UIView
{
	readonly Document document;
	IList<XYZ> corners;

	internal UIView(Document document, ElementId viewId) { this.document = document; ViewId = viewId; }

	public ElementId ViewId { get; }

	public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 0, 0);

	public IList<XYZ> GetZoomCorners()
	{
		if (corners != null) return corners.ToList();
		BoundingBoxXYZ crop = (document.GetElement(ViewId) as View)?.CropBox ?? new BoundingBoxXYZ();
		return new List<XYZ> { crop.Transform.OfPoint(crop.Min), crop.Transform.OfPoint(crop.Max) };
	}

	public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => corners = new List<XYZ> { viewCorner1, viewCorner2 };
	public void ZoomToFit() => corners = null;
	public void Close() { }
}

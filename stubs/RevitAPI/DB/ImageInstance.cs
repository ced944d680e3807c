// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An image (or PDF page) placed in one view.</summary>
public class ImageInstance : Element
{
	ImageInstance(Document document) : base(document) { Category = Category.GetCategory(document, BuiltInCategory.OST_RasterImages); }

	public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions)
	{
		ImageInstance image = new ImageInstance(document) { OwnerViewId = view.Id };
		image.ChangeTypeId(imageTypeId);
		return image;
	}
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ImageExportOptions
{
	IList<ElementId> views = new List<ElementId>();

	public ExportRange ExportRange { get; set; }
	public string FilePath { get; set; }
	public ZoomFitType ZoomType { get; set; }
	public int PixelSize { get; set; } = 512;
	public FitDirectionType FitDirection { get; set; }
	public ImageResolution ImageResolution { get; set; }
	public ImageFileType HLRandWFViewsFileType { get; set; }
	public ImageFileType ShadowViewsFileType { get; set; }
	public void SetViewsAndSheets(IList<ElementId> viewIds) => views = viewIds.ToList();
	public IList<ElementId> GetViewsAndSheets() => views;
}

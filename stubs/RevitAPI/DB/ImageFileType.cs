// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ImageFileType
{
	BMP = 0,
	JPEGLossless = 1,
	JPEGMedium = 2,
	JPEGSmallest = 3,
	PNG = 4,
	TARGA = 5,
	TIFF = 6
}

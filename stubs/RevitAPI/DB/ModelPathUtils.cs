// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class ModelPathUtils
{
	public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
	public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class LabelUtils
{
	/// <summary>The category's name as Revit shows it ("OST_StructuralFraming" → "Structural Framing").</summary>
	public static string GetLabelFor(BuiltInCategory category)
	{
		string name = category.ToString();
		if (name.StartsWith("OST_", StringComparison.Ordinal)) name = name.Substring(4);
		return System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
	}

	public static string GetLabelFor(BuiltInParameter parameter) => parameter.ToString();
}

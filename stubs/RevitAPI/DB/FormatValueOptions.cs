// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class FormatValueOptions
{
	internal FormatOptions Options { get; private set; }

	public void SetFormatOptions(FormatOptions formatOptions) => Options = formatOptions;
}

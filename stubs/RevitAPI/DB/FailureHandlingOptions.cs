// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A transaction's failure handling: the preprocessor that sees its failures first at commit.</summary>
public class FailureHandlingOptions
{
	internal IFailuresPreprocessor Preprocessor { get; private set; }

	public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }

	public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
}

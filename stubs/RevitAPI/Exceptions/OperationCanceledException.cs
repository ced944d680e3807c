// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Exceptions;

/// <summary>The user cancelled (Esc) a pick or an operation.</summary>
public class OperationCanceledException : ApplicationException
{
	public OperationCanceledException() { }
	public OperationCanceledException(string message) : base(message) { }
}

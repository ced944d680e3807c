// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Exceptions;

public class InvalidOperationException : ApplicationException
{
	public InvalidOperationException() { }
	public InvalidOperationException(string message) : base(message) { }
}

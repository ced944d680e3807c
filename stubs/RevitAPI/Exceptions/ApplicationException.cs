// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
	public ApplicationException() { }
	public ApplicationException(string message) : base(message) { }
	public ApplicationException(string message, Exception inner) : base(message, inner) { }
}

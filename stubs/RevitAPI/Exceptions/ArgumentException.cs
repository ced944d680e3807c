// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Exceptions;

public class ArgumentException : ApplicationException
{
	public ArgumentException() { }
	public ArgumentException(string message) : base(message) { }
}

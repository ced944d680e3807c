// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Exceptions;

/// <summary>A change to a document or view asked for outside a transaction.</summary>
public class ModificationOutsideTransactionException : InvalidOperationException
{
	public ModificationOutsideTransactionException() { }
	public ModificationOutsideTransactionException(string message) : base(message) { }
}

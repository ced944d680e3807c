// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
	public TransactionAttribute(TransactionMode mode) { Mode = mode; }
	public TransactionMode Mode { get; }
}

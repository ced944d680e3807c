// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class RegenerationAttribute : Attribute
{
	public RegenerationAttribute(RegenerationOption option) { Option = option; }
	public RegenerationOption Option { get; }
}

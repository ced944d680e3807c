// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>A button that runs an external command: the class Revit loads from the assembly.</summary>
public class PushButtonData : ButtonData
{
	public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
	{
		AssemblyName = assemblyName;
		ClassName = className;
	}

	public string AssemblyName { get; set; }
	public string ClassName { get; set; }
	public string AvailabilityClassName { get; set; }
}

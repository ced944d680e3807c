// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public class PushButton : RibbonButton
{
	public PushButton(PushButtonData data) : base(data)
	{
		ClassName = data.ClassName;
		AssemblyName = data.AssemblyName;
		AvailabilityClassName = data.AvailabilityClassName;
	}

	public string ClassName { get; }
	public string AssemblyName { get; }
	public string AvailabilityClassName { get; set; }
}

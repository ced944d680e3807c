// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>A button with a drop-down of push buttons.</summary>
public class SplitButton : RibbonButton
{
	readonly List<PushButton> buttons = new();

	public SplitButton(SplitButtonData data) : base(data) { }

	public bool IsSynchronizedWithCurrentItem { get; set; } = true;

	public PushButton AddPushButton(PushButtonData buttonData)
	{
		PushButton button = new PushButton(buttonData);
		buttons.Add(button);
		return button;
	}

	public IList<PushButton> GetItems() => buttons.ToList();
}

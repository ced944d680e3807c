// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>A panel of a ribbon tab: keeps the items added to it.</summary>
public class RibbonPanel
{
	readonly List<RibbonItem> items = new();

	public RibbonPanel(string name) { Name = name; }

	public string Name { get; set; }

	public RibbonItem AddItem(RibbonItemData itemData)
	{
		RibbonItem item = Create(itemData);
		items.Add(item);
		return item;
	}

	public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => new[] { item1, item2 }.Select(AddItem).ToList();

	public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => new[] { item1, item2, item3 }.Select(AddItem).ToList();

	public void AddSeparator() { }

	public IList<RibbonItem> GetItems() => items.ToList();

	static RibbonItem Create(RibbonItemData data) => data switch
	{
		PushButtonData push => new PushButton(push),
		SplitButtonData split => new SplitButton(split),
		_ => throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in makes push and split buttons only.")
	};
}

// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI;

/// <summary>What an add-in gets at startup: the session, before any document.</summary>
public class UIControlledApplication
{
	public UIControlledApplication(UIApplication application) { UIApplication = application; }

	/// <summary>Off Revit: the session this startup belongs to.</summary>
	public UIApplication UIApplication { get; }
	public Application ControlledApplication => UIApplication.Application;

	public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling
	{
		add => UIApplication.Idling += value;
		remove => UIApplication.Idling -= value;
	}

	public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated
	{
		add => UIApplication.ViewActivated += value;
		remove => UIApplication.ViewActivated -= value;
	}

	readonly Dictionary<string, List<RibbonPanel>> tabs = new();

	/// <summary>Adds a ribbon tab; a tab of that name already there is an ArgumentException.</summary>
	public void CreateRibbonTab(string tabName)
	{
		if (tabs.ContainsKey(tabName)) throw new ArgumentException("The tab " + tabName + " already exists.");
		tabs[tabName] = new List<RibbonPanel>();
	}

	public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
	{
		if (!tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new ArgumentException("There is no tab " + tabName + ".");
		RibbonPanel panel = new RibbonPanel(panelName);
		panels.Add(panel);
		return panel;
	}

	public List<RibbonPanel> GetRibbonPanels(string tabName) => tabs.TryGetValue(tabName, out List<RibbonPanel> panels) ? panels.ToList() : throw new ArgumentException("There is no tab " + tabName + ".");
}

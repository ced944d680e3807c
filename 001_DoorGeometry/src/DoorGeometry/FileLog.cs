/*
 * Helpers for choosing a point cloud and holding picker results. PermSelec returns the first point
 * cloud in the current selection, or null. PickPoint asks the user to pick one, and its filter
 * allows only point cloud elements.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Document = Autodesk.Revit.DB.Document;

namespace DoorGeometry;

public static class PointCloudPicker
{
	private const int MaxPickCount = 50;

	private static PointCloudInstance PermSelec(UIDocument uidoc)
	{
		return uidoc.Selection.GetElementIds().Select(uidoc.Document.GetElement).OfType<PointCloudInstance>()
			.FirstOrDefault();
	}

	private static PointCloudInstance PickPoint(UIDocument uidoc)
	{
		Reference r = uidoc.Selection.PickObject(ObjectType.Element, new PointCloudSelectionFilter(), "Select a point cloud");
		return (PointCloudInstance)uidoc.Document.GetElement(r);
	}

	private sealed class PointCloudSelectionFilter : ISelectionFilter
	{
		public bool AllowElement(Element elem)
		{
			return elem is PointCloudInstance;
		}

		/// <summary>
		/// No sub-element reference is accepted, so only whole elements can be picked.
		/// </summary>
		public bool AllowReference(Reference r, XYZ p)
		{
			return false;
		}
	}
}

public sealed class PointCloudSelection(PointCloudInstance cloud, TimeSpan elapsed, bool wasCropBoxEnabled)
{
	public PointCloudInstance Instance
	{
		get;
	} = cloud;

	public TimeSpan Elapsed
	{
		get;
	} = elapsed;

	public bool Ready
	{
		get;
	} = wasCropBoxEnabled;
}

public sealed class CategoryOption(BuiltInCategory category, string name)
{
	public BuiltInCategory Category { get; } = category;

	public string Name { get; } = name;

	/// <summary>
	/// Lists and combo boxes show the category's name.
	/// </summary>
	public override string ToString()
	{
		return this.Name;
	}
}

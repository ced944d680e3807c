// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A cell of a curtain grid: a panel of a panel type (or of a curtain panel family), between its grid lines.</summary>
public class Panel : FamilyInstance
{
	public Panel() { }

	/// <summary>The cell's corners on the wall: from the lower start corner to the upper end corner.</summary>
	public XYZ Low { get; internal set; }
	public XYZ High { get; internal set; }
	public ElementType PanelType => Document?.GetElement(GetTypeId()) as ElementType;
}

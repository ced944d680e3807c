// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class MEPSystemType : ElementType
{
	public MEPSystemType() { }
	public MEPSystemType(Document document) : base(document) { }

	public MEPSystemClassification SystemClassification { get; set; }

	/// <summary>The copy keeps the classification.</summary>
	public override ElementType Duplicate(string name)
	{
		MEPSystemType copy = (MEPSystemType)base.Duplicate(name);
		copy.SystemClassification = SystemClassification;
		return copy;
	}
}

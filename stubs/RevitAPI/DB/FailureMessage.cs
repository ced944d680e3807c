// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A failure posted to the document: its text, its severity and the elements it is about.</summary>
public class FailureMessage
{
	List<ElementId> failing = new(), additional = new();

	public FailureMessage(string description, FailureSeverity severity = FailureSeverity.Warning) { Description = description; Severity = severity; }

	internal string Description { get; }
	public FailureSeverity Severity { get; }
	public string GetDescriptionText() => Description;
	public FailureSeverity GetSeverity() => Severity;
	public FailureMessage SetFailingElements(ICollection<ElementId> ids) { failing = ids.ToList(); return this; }
	public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { additional = ids.ToList(); return this; }
	public ICollection<ElementId> GetFailingElements() => failing;
	public ICollection<ElementId> GetAdditionalElements() => additional;
}

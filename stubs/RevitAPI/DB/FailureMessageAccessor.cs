// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class FailureMessageAccessor
{
	readonly string text;
	readonly FailureSeverity severity;

	public FailureMessageAccessor(string text, FailureSeverity severity) { this.text = text; this.severity = severity; }

	internal FailureMessage Message { get; set; }
	public string GetDescriptionText() => text;
	public FailureSeverity GetSeverity() => severity;
	public ICollection<ElementId> GetFailingElementIds() => Message?.GetFailingElements() ?? new List<ElementId>();
	public ICollection<ElementId> GetAdditionalElementIds() => Message?.GetAdditionalElements() ?? new List<ElementId>();
	/// <summary>Off Revit: an error about two or more elements can be fixed by detaching (unjoining) them.</summary>
	public bool HasResolutionOfType(FailureResolutionType type) => type == FailureResolutionType.DetachElements && GetFailingElementIds().Concat(GetAdditionalElementIds()).Distinct().Count() > 1;
	public FailureResolutionType CurrentResolutionType { get; private set; } = FailureResolutionType.Default;
	public void SetCurrentResolutionType(FailureResolutionType type) => CurrentResolutionType = type;
}

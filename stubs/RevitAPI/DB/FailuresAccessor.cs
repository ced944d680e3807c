// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The failures a change raised; a warning deleted here is gone from the list.</summary>
public class FailuresAccessor
{
	readonly List<FailureMessageAccessor> messages;

	public FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
	{
		Document = document;
		this.messages = messages.ToList();
	}

	public Document Document { get; }
	public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
	public void DeleteWarning(FailureMessageAccessor message)
	{
		if (message.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("Only warnings can be deleted.");
		messages.Remove(message);
	}
	/// <summary>Applies the message's chosen resolution: the failure is gone from the list.</summary>
	public void ResolveFailure(FailureMessageAccessor message) => messages.Remove(message);
}

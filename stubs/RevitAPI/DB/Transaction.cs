// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// One change to a document. Tracks its status; a rollback (or disposing while started) takes back
/// the elements it added and brings back those it deleted.
/// </summary>
public class Transaction : IDisposable
{
	readonly Document document;
	TransactionStatus status = TransactionStatus.Uninitialized;
	internal readonly List<Element> Added = new();
	internal readonly List<Element> Deleted = new();
	internal readonly List<FailureMessage> Failures = new();

	public Transaction(Document document) : this(document, "") { }
	public Transaction(Document document, string name) { this.document = document; Name = name; }

	string Name { get; set; }
	public string GetName() => Name;
	public void SetName(string name) => Name = name;
	public TransactionStatus GetStatus() => status;
	public bool HasStarted() => status != TransactionStatus.Uninitialized;
	public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
	/// <summary>
	/// This is always true here, even after Dispose, whereas in Revit the object is no longer valid
	/// once disposed.
	/// </summary>
	public bool IsValidObject => true;

	public TransactionStatus Start()
	{
		if (status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
		if (document.OpenTransaction != null) throw new InvalidOperationException("Another transaction is already open in the document.");
		document.OpenTransaction = this;
		return status = TransactionStatus.Started;
	}

	public TransactionStatus Start(string name) { Name = name; return Start(); }

	FailureHandlingOptions failureHandling = new();
	public FailureHandlingOptions GetFailureHandlingOptions() => new FailureHandlingOptions().SetFailuresPreprocessor(failureHandling.Preprocessor);
	public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandling = options;

	public TransactionStatus Commit()
	{
		if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
		if (Failures.Count > 0)
		{
			// The failures go to the transaction's preprocessor, then to FailuresProcessing; an error left in, or a rollback asked for, rolls it back.
			List<FailureMessageAccessor> posted = Failures.Select(f => new FailureMessageAccessor(f.GetDescriptionText(), f.GetSeverity()) { Message = f }).ToList();
			FailuresAccessor accessor = new FailuresAccessor(document, posted);
			FailureProcessingResult result = failureHandling.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
			if (result != FailureProcessingResult.ProceedWithRollBack) result = document.Application.RaiseFailuresProcessing(accessor);
			IList<FailureMessageAccessor> left = accessor.GetFailureMessages();
			if (result == FailureProcessingResult.ProceedWithRollBack || left.Any(m => m.GetSeverity() != FailureSeverity.Warning)) return RollBack();
			document.Warnings.AddRange(left.Select(m => m.Message));
		}
		document.OpenTransaction = null;
		return status = TransactionStatus.Committed;
	}

	/// <summary>
	/// This rollback removes the elements the transaction added and restores those it deleted.
	/// Nothing else the transaction changed is undone by it, while Revit's rollback undoes every
	/// change made in the transaction.
	/// </summary>
	public TransactionStatus RollBack()
	{
		if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
		document.OpenTransaction = null;
		foreach (Element e in Added) document.Remove(e);
		foreach (Element e in Deleted) if (!Added.Contains(e)) document.Restore(e);
		return status = TransactionStatus.RolledBack;
	}

	public void Dispose()
	{
		if (status == TransactionStatus.Started) RollBack();
	}
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A part of an open transaction; its rollback takes out what was added since it started.</summary>
public class SubTransaction : IDisposable
{
	readonly Document document;
	TransactionStatus status = TransactionStatus.Uninitialized;
	HashSet<long> before;

	public SubTransaction(Document document) { this.document = document; }

	public TransactionStatus GetStatus() => status;
	public bool HasStarted() => status != TransactionStatus.Uninitialized;
	public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;

	public TransactionStatus Start()
	{
		if (!document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
		before = document.AllElements.Select(e => e.Id.Value).ToHashSet();
		return status = TransactionStatus.Started;
	}

	public TransactionStatus Commit() => status = TransactionStatus.Committed;

	public TransactionStatus RollBack()
	{
		List<ElementId> added = document.AllElements.Where(e => !before.Contains(e.Id.Value)).Select(e => e.Id).ToList();
		if (added.Count > 0) document.Delete(added);
		return status = TransactionStatus.RolledBack;
	}

	public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Groups transactions into one undo step; a rollback takes back what its transactions committed.</summary>
public class TransactionGroup : IDisposable
{
	readonly Document document;
	TransactionStatus status = TransactionStatus.Uninitialized;
	List<long> before;

	public TransactionGroup(Document document) : this(document, "") { }
	public TransactionGroup(Document document, string name) { this.document = document; Name = name; }

	public string Name { get; set; }
	public TransactionStatus GetStatus() => status;
	public bool HasStarted() => status != TransactionStatus.Uninitialized;

	public TransactionStatus Start()
	{
		if (status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The group has already been started.");
		before = document.AllElements.Select(e => e.Id.Value).ToList();
		return status = TransactionStatus.Started;
	}

	public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
	public TransactionStatus Commit() => End(TransactionStatus.Committed);

	/// <summary>
	/// Only elements added since Start are removed. Deleted or changed elements are not restored,
	/// unlike Revit, which undoes everything the group committed.
	/// </summary>
	public TransactionStatus RollBack()
	{
		if (status == TransactionStatus.Started)
			foreach (Element e in document.AllElements.Where(e => !before.Contains(e.Id.Value))) document.Remove(e);
		return End(TransactionStatus.RolledBack);
	}

	TransactionStatus End(TransactionStatus end)
	{
		if (status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started.");
		return status = end;
	}

	public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

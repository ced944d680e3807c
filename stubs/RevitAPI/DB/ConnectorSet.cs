// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Copies the given connectors into a list; Insert refuses a duplicate and returns false.
/// </summary>
public class ConnectorSet : IEnumerable<Connector>
{
	readonly List<Connector> items;

	public ConnectorSet() : this(new List<Connector>()) { }
	internal ConnectorSet(IEnumerable<Connector> connectors) { items = connectors.ToList(); }

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public bool Contains(Connector c) => items.Contains(c);
	public bool Insert(Connector c) { if (items.Contains(c)) return false; items.Add(c); return true; }
	public IEnumerator<Connector> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

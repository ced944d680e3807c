// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ParameterSet : IEnumerable<Parameter>
{
	readonly List<Parameter> items;

	internal ParameterSet(IEnumerable<Parameter> parameters) { items = parameters.ToList(); }

	public int Size => items.Count;
	public bool IsEmpty => items.Count == 0;
	public bool Contains(Parameter p) => items.Contains(p);
	public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>The worksets of a workshared document, filtered by kind.</summary>
public class FilteredWorksetCollector : IEnumerable<Workset>
{
	readonly IEnumerable<Workset> worksets;

	public FilteredWorksetCollector(Document document) { worksets = document.Worksets; }
	FilteredWorksetCollector(IEnumerable<Workset> worksets) { this.worksets = worksets; }

	public FilteredWorksetCollector OfKind(WorksetKind kind) => new FilteredWorksetCollector(worksets.Where(w => w.Kind == kind).ToList());
	public IEnumerator<Workset> GetEnumerator() => worksets.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

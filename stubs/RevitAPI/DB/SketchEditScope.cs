// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The edit mode of one sketch: its curves are model curves between Start and Commit.</summary>
public class SketchEditScope : IDisposable
{
	readonly Document document;
	Sketch sketch;

	public SketchEditScope(Document document, string transactionName) { this.document = document; }

	public bool IsActive => sketch != null;

	public void Start(ElementId sketchId)
	{
		sketch = document.GetElement(sketchId) as Sketch ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a sketch.");
		sketch.BeginEdit();
	}

	public void Commit(IFailuresPreprocessor failuresPreprocessor)
	{
		if (sketch == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope has not been started.");
		sketch.EndEdit(true);
		sketch = null;
	}

	public void Cancel() { sketch?.EndEdit(false); sketch = null; }

	public void Dispose() => Cancel();
}

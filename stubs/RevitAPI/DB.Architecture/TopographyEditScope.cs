// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Architecture;

/// <summary>The edit mode of one toposurface: its points may change between Start and Commit.</summary>
public class TopographyEditScope : IDisposable
{
	readonly Document document;
	TopographySurface surface;

	public TopographyEditScope(Document document, string transactionName) { this.document = document; }

	public bool IsActive => surface != null;

	public ElementId Start(ElementId topoSurfaceId)
	{
		surface = document.GetElement(topoSurfaceId) as TopographySurface
			?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a toposurface.");
		surface.Editing = true;
		return topoSurfaceId;
	}

	public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
	{
		if (surface == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope has not been started.");
		surface.Editing = false;
		surface = null;
		return TransactionStatus.Committed;
	}

	public void Dispose() { if (surface != null) surface.Editing = false; surface = null; }
}

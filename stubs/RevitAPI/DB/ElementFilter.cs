// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public abstract class ElementFilter : IDisposable
{
	public bool Inverted { get; protected set; }
	public bool PassesFilter(Element element) => Passes(element) != Inverted;
	public bool PassesFilter(Document document, ElementId id) { Element e = document.GetElement(id); return e != null && PassesFilter(e); }
	protected abstract bool Passes(Element element);
	public void Dispose() { }
}

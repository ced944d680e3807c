// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Material : Element
{
	public Material() { }
	public Material(Document document) : base(document) { }

	protected override Type NameScope => typeof(Material);

	public Color Color { get; set; } = new Color(127, 127, 127);
	public int Transparency { get; set; }

	public static ElementId Create(Document document, string name) => new Material(document) { Name = name }.Id;
}

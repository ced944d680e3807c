// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A named value on an element; Set stores it when the storage type fits.</summary>
public class Parameter
{
	object value;

	internal Parameter(Element element, Definition definition, StorageType storage, BuiltInParameter builtIn, bool readOnly)
	{
		Element = element; Definition = definition; StorageType = storage; BuiltInParameter = builtIn; IsReadOnly = readOnly;
	}

	public Element Element { get; }
	public Definition Definition { get; }
	public StorageType StorageType { get; }
	public BuiltInParameter BuiltInParameter { get; }
	public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((long)BuiltInParameter) : ElementId.InvalidElementId;
	public bool IsReadOnly { get; set; }
	/// <summary>A shared parameter is known by its GUID; the others have none.</summary>
	public bool IsShared => Definition is ExternalDefinition;
	public Guid GUID => Definition is ExternalDefinition external ? external.GUID : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not shared.");
	public bool HasValue => value != null;

	public bool Set(string v) => Store(StorageType.String, v);
	public bool Set(int v) => Store(StorageType.Integer, v);
	public bool Set(double v) => Store(StorageType.Double, v);
	public bool Set(ElementId v) => Store(StorageType.ElementId, v);

	bool Store(StorageType type, object v)
	{
		if (type != StorageType || IsReadOnly) return false;
		value = v;
		return true;
	}

	public string AsString() => StorageType == StorageType.String ? (string)value : null;
	public int AsInteger() => value is int i ? i : 0;
	public double AsDouble() => value is double d ? d : 0;
	public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

	/// <summary>The value as Revit shows it: lengths in millimetres, angles in degrees.</summary>
	public string AsValueString()
	{
		if (value == null) return null;
		var c = System.Globalization.CultureInfo.InvariantCulture;
		if (value is double d)
		{
			ForgeTypeId type = Definition.GetDataType();
			if (type == SpecTypeId.Length) return (d * 304.8).ToString("0.#", c) + " mm";
			if (type == SpecTypeId.Angle) return (d * 180 / Math.PI).ToString("0.##", c) + "°";
			return d.ToString("0.###", c);
		}
		if (value is ElementId id) return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
		return Convert.ToString(value, c);
	}
}

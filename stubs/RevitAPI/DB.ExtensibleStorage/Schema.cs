// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>A registered layout of named fields that elements can carry data in; one per GUID in the session.</summary>
public class Schema
{
	static readonly Dictionary<Guid, Schema> registered = new();

	internal Schema(Guid guid, string name, IDictionary<string, Type> fields)
	{
		GUID = guid;
		SchemaName = name;
		Fields = new Dictionary<string, Type>(fields);
	}

	public Guid GUID { get; }
	public string SchemaName { get; }
	internal IReadOnlyDictionary<string, Type> Fields { get; }

	public static Schema Lookup(Guid guid) => registered.TryGetValue(guid, out Schema schema) ? schema : null;

	internal static Schema Register(Schema schema) => registered[schema.GUID] = schema;
}

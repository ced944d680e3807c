// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public class SchemaBuilder
{
	readonly Guid guid;
	readonly Dictionary<string, Type> fields = new();
	string name = "";

	public SchemaBuilder(Guid guid) { this.guid = guid; }

	public void SetSchemaName(string schemaName) => name = schemaName;
	public void SetVendorId(string vendorId) { }
	public void SetReadAccessLevel(AccessLevel level) { }
	public void SetWriteAccessLevel(AccessLevel level) { }
	public void SetDocumentation(string documentation) { }
	public void AddSimpleField(string fieldName, Type fieldType) => fields.Add(fieldName, fieldType);

	/// <summary>Registers the schema; a GUID already registered is an ArgumentException.</summary>
	public Schema Finish()
	{
		if (Schema.Lookup(guid) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
		return Schema.Register(new Schema(guid, name, fields));
	}
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>The values of one schema's fields, as an element carries them.</summary>
public class Entity
{
	readonly Dictionary<string, object> values = new();

	public Entity() { }

	public Entity(Schema schema) { Schema = schema; }

	internal Entity(Entity other) { Schema = other.Schema; values = new Dictionary<string, object>(other.values); }

	public Schema Schema { get; }

	public bool IsValid() => Schema != null;

	public T Get<T>(string fieldName)
	{
		CheckField(fieldName);
		return values.TryGetValue(fieldName, out object value) ? (T)value : default;
	}

	public void Set<T>(string fieldName, T value)
	{
		CheckField(fieldName);
		values[fieldName] = value;
	}

	void CheckField(string fieldName)
	{
		if (Schema == null || !Schema.Fields.ContainsKey(fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field " + fieldName + ".");
	}
}

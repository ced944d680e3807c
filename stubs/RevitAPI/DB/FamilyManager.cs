// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// The parameters and types of a family document. Values are set on the current type; a formula is kept as text
/// (off Revit nothing evaluates it). Document.LoadFamily makes a project type of each family type, with its values.
/// </summary>
public class FamilyManager
{
	readonly List<FamilyParameter> parameters = new();
	readonly List<FamilyType> types = new();

	internal FamilyManager() { }

	public IList<FamilyParameter> Parameters => parameters.ToList();
	public FamilyType CurrentType { get; set; }
	internal IList<FamilyType> Types => types;

	public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

	public FamilyType NewType(string typeName)
	{
		if (types.Any(t => t.Name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name '" + typeName + "' is already in use.");
		FamilyType type = new FamilyType(typeName);
		if (CurrentType != null) foreach (KeyValuePair<FamilyParameter, object> value in CurrentType.Values) type.Values[value.Key] = value.Value;
		types.Add(type);
		return CurrentType = type;
	}

	public void RenameCurrentType(string typeName)
	{
		if (CurrentType == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
		if (types.Any(t => t != CurrentType && t.Name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name '" + typeName + "' is already in use.");
		CurrentType.Name = typeName;
	}

	/// <summary>A new family parameter; its storage follows the spec (a length or number is a double, an integer an int, a text a string).</summary>
	public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
	{
		if (get_Parameter(parameterName) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name '" + parameterName + "' is already in use.");
		StorageType storage = specTypeId == SpecTypeId.String.Text ? StorageType.String : specTypeId == SpecTypeId.Int.Integer || specTypeId == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
		FamilyParameter parameter = new FamilyParameter(new Definition(parameterName, specTypeId), storage, isInstance);
		parameters.Add(parameter);
		return parameter;
	}

	public void Set(FamilyParameter familyParameter, double value) => Store(familyParameter, StorageType.Double, value);
	public void Set(FamilyParameter familyParameter, int value) => Store(familyParameter, StorageType.Integer, value);
	public void Set(FamilyParameter familyParameter, string value) => Store(familyParameter, StorageType.String, value);

	void Store(FamilyParameter parameter, StorageType storage, object value)
	{
		if (parameter == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The family parameter is missing.");
		if (parameter.StorageType != storage) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not fit the parameter " + parameter.Definition.Name + ".");
		if (parameter.IsDeterminedByFormula) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter " + parameter.Definition.Name + " is driven by a formula.");
		(CurrentType ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.")).Values[parameter] = value;
	}

	public void SetFormula(FamilyParameter familyParameter, string formula) => familyParameter.Formula = formula;

	/// <summary>Makes the element's parameter follow the family parameter; true when it was joined.</summary>
	public bool AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
	{
		if (elementParameter.StorageType != familyParameter.StorageType) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters are not of one kind.");
		familyParameter.AssociatedParameters.Add(elementParameter);
		return true;
	}
}

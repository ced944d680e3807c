// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The groups parameters are listed under.</summary>
public static class GroupTypeId
{
	public static ForgeTypeId Construction => new("autodesk.parameter.group:construction-1.0.0");
	public static ForgeTypeId Constraints => new("autodesk.parameter.group:constraints-1.0.0");
	public static ForgeTypeId Data => new("autodesk.parameter.group:data-1.0.0");
	public static ForgeTypeId Geometry => new("autodesk.parameter.group:geometry-1.0.0");
	public static ForgeTypeId IdentityData => new("autodesk.parameter.group:identityData-1.0.0");
	public static ForgeTypeId Ifc => new("autodesk.parameter.group:ifcParameters-1.0.0");
	public static ForgeTypeId Mechanical => new("autodesk.parameter.group:mechanical-1.0.0");
	public static ForgeTypeId Visibility => new("autodesk.parameter.group:visibility-1.0.0");
}

// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Holds only a few of the specs the Revit class offers; Revit also has others, such as Area, which
/// this stub lacks.
/// </summary>
public static class SpecTypeId
{
	public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0");
	public static ForgeTypeId Angle => new("autodesk.spec.aec:angle-2.0.0");
	public static ForgeTypeId Volume => new("autodesk.spec.aec:volume-2.0.0");
	public static ForgeTypeId Number => new("autodesk.spec:number-2.0.0");
	public static ForgeTypeId PipeSize => new("autodesk.spec.aec.piping:pipeSize-2.0.0");
	public static ForgeTypeId DuctSize => new("autodesk.spec.aec.hvac:ductSize-2.0.0");
	public static ForgeTypeId CableTraySize => new("autodesk.spec.aec.electrical:cableTraySize-2.0.0");
	public static ForgeTypeId ConduitSize => new("autodesk.spec.aec.electrical:conduitSize-2.0.0");

	public static class String
	{
		public static ForgeTypeId Text => new("autodesk.spec:string.text-2.0.0");
	}

	public static class Boolean
	{
		public static ForgeTypeId YesNo => new("autodesk.spec:bool-1.0.0");
	}

	public static class Int
	{
		public static ForgeTypeId Integer => new("autodesk.spec:int.integer-2.0.0");
	}
}

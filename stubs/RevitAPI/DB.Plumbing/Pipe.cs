// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public class Pipe : MEPCurve
{
	public Pipe() { }

	public bool IsPlaceholder { get; set; }

	/// <summary>A pipe of the type and piping system between the points, on the level.</summary>
	public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
	{
		if (document.GetElement(systemTypeId) is not PipingSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a piping system type.");
		if (document.GetElement(pipeTypeId) is not Autodesk.Revit.DB.Plumbing.PipeType) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
		Pipe pipe = new Pipe().Made<Pipe>(document, pipeTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_PipeCurves, 1.0 / 12, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
		pipe.AddSystem(systemTypeId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
		return pipe;
	}

	public PipeType PipeType
	{
		get => Document?.GetElement(GetTypeId()) as PipeType;
		set => ChangeTypeId(value.Id);
	}
}

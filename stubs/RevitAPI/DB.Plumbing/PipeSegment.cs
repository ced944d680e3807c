// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public class PipeSegment : Segment
{
	public PipeSegment() { }

	public ElementId MaterialId { get; private set; } = ElementId.InvalidElementId;
	public ElementId ScheduleTypeId { get; private set; } = ElementId.InvalidElementId;

	public static PipeSegment Create(Document document, ElementId materialId, ElementId scheduleId, ICollection<MEPSize> sizeSet)
	{
		if (sizeSet == null || sizeSet.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The segment needs at least one size.");
		// Revit checks materialId and scheduleId; this stub stores them unchecked.
		PipeSegment segment = document.AddElement(new PipeSegment { MaterialId = materialId, ScheduleTypeId = scheduleId });
		foreach (MEPSize size in sizeSet) segment.AddSize(size);
		return segment;
	}
}

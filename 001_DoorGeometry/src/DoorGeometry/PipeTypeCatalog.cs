/*
 * Lists the document's pipe types and piping system types as name-and-id entries, each list sorted
 * by name with the default string ordering. Pipe type entries also carry the text from
 * GetPipeTypeInfo. Each list is new, and it is empty when the document has no such types.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DoorGeometry;

public static partial class PipeTypeCatalog
{
  public static IList<PipeTypeEntry> GetPipeTypes(Document document)
  {
    return new FilteredElementCollector(document).OfClass(typeof(PipeType)).Cast<PipeType>().Select((PipeType pipeType) => new PipeTypeEntry(pipeType.Name, pipeType.Id, GetPipeTypeInfo(document, pipeType))).OrderBy(delegate (PipeTypeEntry entry)
    {
      return entry.Name();
    }).ToList();
  }

  public static IList<NamedTypeId> GetPipingSystemTypes(Document document)
  {
    return new FilteredElementCollector(document).OfClass(typeof(PipingSystemType)).Select(delegate (Element element)
    {
      return new NamedTypeId(element.Name, element.Id);
    }).OrderBy(delegate (NamedTypeId entry)
    {
      return entry.Name;
    }).ToList();
  }
}

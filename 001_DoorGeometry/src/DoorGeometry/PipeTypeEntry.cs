/*
 * Holds a pipe type's name, element id and descriptive text. ToString returns the name, so the
 * entry shows by name wherever it is turned into text.
 */
using Autodesk.Revit.DB;

namespace DoorGeometry;

public sealed class PipeTypeEntry
{
  private readonly string name;

  private readonly ElementId id;

  private readonly string info;

  public PipeTypeEntry(string name, ElementId id, string info)
  {
    this.name = name;
    this.id = id;
    this.info = info;
  }

  public string Name()
  {
    return name;
  }

  public ElementId Id()
  {
    return id;
  }

  /// <summary>The type's pipe segment, as the lists describe it.</summary>
  public string Info()
  {
    return info;
  }

  public override string ToString()
  {
    return Name();
  }
}

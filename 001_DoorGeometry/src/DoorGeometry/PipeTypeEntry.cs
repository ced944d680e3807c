using Autodesk.Revit.DB;

namespace DoorGeometry;

/// <summary>
/// A pipe type's name and element id; ToString returns the name so lists can show it directly.
/// </summary>
public sealed class PipeTypeEntry
{
  private readonly string name;

  private readonly ElementId id;

  public string Name()
  {
    return name;
  }

  public ElementId Id()
  {
    return id;
  }

  public override string ToString()
  {
    return Name();
  }
}

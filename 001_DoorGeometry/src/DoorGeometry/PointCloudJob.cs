using System.Collections.Generic;
using Autodesk.Revit.DB;
using TormeTia.Revit.Services;

namespace DoorGeometry
{
  /// <summary>
  /// The inputs and settings of one point-cloud job: the source element, the
  /// surface kind, the cloud instances and the sampling values.
  /// </summary>
  public sealed class PointCloudJob
  {
    /// <summary>
    /// Settings of one job with no checks of their own. Values are taken as set, and Instances may
    /// be null until filled.
    /// </summary>
    public Element SourceElement { get; set; }

    public SurfaceKind SurfaceKind { get; set; }

    public global::WindowGeometry.OutlineBundle Batch { get; set; }

    public double Spacing { get; set; }

    public int Count { get; set; }

    public double Offset { get; set; }

    public List<PointCloudInstance> Instances { get; set; }

    /// <summary>
    /// Nothing here keeps MinimumDensity at or below MaximumDensity, or keeps Spacing, SamplePitch
    /// and Count positive. Whatever reads these must hold to that.
    /// </summary>
    public double MinimumDensity { get; set; }

    public double MaximumDensity { get; set; }

    public double SamplePitch { get; set; }

    public double Padding { get; set; }

    /// <summary>
    /// The saved terrain preset a failed fit may fall back to, or null.
    /// </summary>
    public string FallbackPreset { get; set; }
  }
}

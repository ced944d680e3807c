/*
 * Lets the user click points on point clouds in the active Revit view, either as free point picks
 * on a work plane or as picks on the cloud element itself. StartPickSession chooses the mode; when
 * it prepares a work plane, it returns an active session whose Dispose puts back the view's
 * earlier plane and deletes any temporary one. PickRawPoint falls back to picking the cloud as an
 * element when the session is inactive or the point pick is refused, and reports which path it
 * took so that ResolveCloudPoint can treat the raw point to match. Dispose the session after the
 * last pick.
 */
using System;
using System.Collections.Generic;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace DoorGeometry;

public static partial class PipeFitPicker
{
  /// <summary>
  /// Owns the optional restorer for the pick work plane; IsActive tells whether point picks on a
  /// plane are tried first.
  /// </summary>
  public sealed class PickSession : IDisposable
  {
    private IDisposable restorer;

    private readonly bool isActive;

    internal PickSession(bool isActive, IDisposable restorer)
    {
      this.isActive = isActive;
      this.restorer = restorer;
    }

    public bool IsActive()
    {
      return isActive;
    }

    /// <summary>
    /// Clears the restorer after disposing it, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
      if (restorer != null)
      {
        restorer.Dispose();
      }
      restorer = null;
    }
  }

  /// <summary>
  /// Undoes CreatePickWorkPlane in its own transaction: it puts back the view's earlier sketch
  /// plane and deletes the temporary one.
  /// </summary>
  private sealed class WorkPlaneRestorer : IDisposable
  {
    private readonly Document document;

    private readonly View view;

    private readonly SketchPlane previousPlane;

    private readonly ElementId temporaryPlaneId;

    public WorkPlaneRestorer(Document document, View view, SketchPlane previousPlane, ElementId temporaryPlaneId)
    {
      this.document = document;
      this.view = view;
      this.previousPlane = previousPlane;
      this.temporaryPlaneId = temporaryPlaneId;
    }

    public void Dispose()
    {
      // Failures are logged, not thrown, so an error here does not escape the using block that
      // ends the pick session.
      try
      {
        using Transaction transaction = new Transaction(document, "TormeTia: restore the work plane");
        transaction.Start();
        // The earlier plane is put back only if there was one and it is still valid.
        if (previousPlane != null && previousPlane.IsValidObject)
        {
          view.SketchPlane = previousPlane;
        }
        // The temporary plane is deleted only if it is still in the document.
        if (document.GetElement(temporaryPlaneId) != null)
        {
          document.Delete(temporaryPlaneId);
        }
        transaction.Commit();
      }
      catch (Exception ex)
      {
        Log.Warn("Point pick: could not restore the view's work plane: " + ex.Message);
      }
    }
  }

  private sealed class PickPoints
  {
    public XYZ Start;

    public XYZ End;

    public string Label;
  }

  /// <summary>
  /// Lets PickObject select only point cloud instances; it accepts every reference on them.
  /// </summary>
  private sealed class PointCloudSelectionFilter : ISelectionFilter
  {
    public bool AllowElement(Element element)
    {
      return element is PointCloudInstance;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
      return true;
    }
  }

  private const double CloudSearchDistance = 50.0;

  /// <summary>
  /// Passed by PickPointWithRetries as the pick number, which PickRawPoint uses only in its log
  /// messages.
  /// </summary>
  private const int RetryPickNumber = 5;

  private const double RayLength = 100000.0;

  /// <summary>
  /// Smallest absolute cosine between the view's work-plane normal and the view direction for that
  /// plane to be reused; 0.3 lets the plane tilt up to about 72.5 degrees from facing the viewer.
  /// </summary>
  private const double MinPlaneAlignment = 0.3;

  /// <summary>
  /// Takes two picks and resolves each to a cloud point before the next prompt. The first prompt
  /// starts with the title, or with the command name when the title is null; the second prompt
  /// always starts with the command name. pickedOnPlane is set again by each pick, so each resolve
  /// sees the mode of its own pick.
  /// </summary>
  public static PipeFitResult FitPipeSegment(UIDocument uiDocument, List<PointCloudInstance> pointClouds, FitSettings settings, string title, string commandName = "Fit Pipe", string subject = "pipe", PickSession session = null)
  {
    bool pickedOnPlane;
    XYZ rawStart = PickRawPoint(uiDocument, session, ((title != null) ? (title + "  ·  ") : (commandName + "  ·  ")) + "Click point 1 on the " + subject + " (Esc to stop)", 1, out pickedOnPlane);
    XYZ start = ResolveCloudPoint(uiDocument, pointClouds, rawStart, pickedOnPlane, settings, 1);
    XYZ rawEnd = PickRawPoint(uiDocument, session, commandName + "  ·  Click point 2 at the other end of the " + subject + " (Esc to stop)", 2, out pickedOnPlane);
    XYZ end = ResolveCloudPoint(uiDocument, pointClouds, rawEnd, pickedOnPlane, settings, 2);
    return new PipeFitResult(pointClouds, start, end);
  }

  /// <summary>
  /// One pick followed by the same resolve step that FitPipeSegment uses.
  /// </summary>
  public static XYZ PickFitPoint(UIDocument uiDocument, List<PointCloudInstance> pointClouds, FitSettings settings, string prompt, int pickNumber, PickSession session = null)
  {
    bool pickedOnPlane;
    XYZ rawPoint = PickRawPoint(uiDocument, session, prompt, pickNumber, out pickedOnPlane);
    return ResolveCloudPoint(uiDocument, pointClouds, rawPoint, pickedOnPlane, settings, pickNumber);
  }

  /// <summary>
  /// Without PickWithoutHighlight or force, returns an inactive session, so picks select the cloud
  /// element. Otherwise it prepares a work plane, and a failure there also gives an inactive
  /// session instead of an exception. An active session holds a null restorer when the view's own
  /// plane is reused, and its Dispose then changes nothing.
  /// </summary>
  public static PickSession StartPickSession(UIDocument uiDocument, List<PointCloudInstance> pointClouds, FitSettings settings, bool force = false)
  {
    if (!settings.PickWithoutHighlight && !force)
    {
      Log.Info("Picking: the cloud as an element (PickWithoutHighlight is off)");
      return new PickSession(isActive: false, null);
    }
    try
    {
      return new PickSession(isActive: true, CreatePickWorkPlane(uiDocument, pointClouds));
    }
    catch (Exception ex)
    {
      Log.Warn("Picking: no work plane for point picks (" + ex.Message + "); the cloud is picked as an element instead");
      return new PickSession(isActive: false, null);
    }
  }

  /// <summary>
  /// Returns the raw picked point without resolving it to the cloud, and discards the mode flag.
  /// </summary>
  public static XYZ PickPoint(UIDocument uiDocument, PickSession session, string prompt)
  {
    bool pickedOnPlane;
    return PickRawPoint(uiDocument, session, prompt, 1, out pickedOnPlane);
  }

  public static XYZ PickPointWithRetries(UIDocument uiDocument, PickSession session, string prompt)
  {
    bool pickedOnPlane;
    return PickRawPoint(uiDocument, session, prompt, RetryPickNumber, out pickedOnPlane);
  }

  /// <summary>
  /// pickedOnPlane starts as whether the session is active, and is cleared when Revit refuses the
  /// point pick.
  /// </summary>
  private static XYZ PickRawPoint(UIDocument uiDocument, PickSession session, string prompt, int pickNumber, out bool pickedOnPlane)
  {
    pickedOnPlane = session != null && session.IsActive();
    if (pickedOnPlane)
    {
      try
      {
        return uiDocument.Selection.PickPoint(ObjectSnapTypes.None, prompt);
      }
      catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
      {
        Log.Warn($"Pick {pickNumber}: point pick refused ({ex.Message}); picking the cloud as an element");
        pickedOnPlane = false;
      }
    }
    // The element pick reuses the prompt and is not wrapped, so a cancel or an error here reaches
    // the caller; GlobalPoint is where the cursor hit the cloud.
    return uiDocument.Selection.PickObject(ObjectType.PointOnElement, new PointCloudSelectionFilter(), prompt).GlobalPoint;
  }

  /// <summary>
  /// Keeps the view's plane and returns null when that plane faces the viewer enough. Otherwise it
  /// creates a plane normal to the view direction through the centre of the first cloud's bounding
  /// box, or through the view origin when there is no cloud or no box, and sets it on the view.
  /// </summary>
  private static IDisposable CreatePickWorkPlane(UIDocument uiDocument, List<PointCloudInstance> pointClouds)
  {
    Document document = uiDocument.Document;
    View activeView = uiDocument.ActiveView;
    XYZ viewDirection = activeView.ViewDirection;
    SketchPlane sketchPlane = activeView.SketchPlane;
    // Example: in a plan view looking down, a horizontal plane gives a dot of 1 and is reused,
    // while a vertical plane gives 0 and is replaced.
    if (sketchPlane != null && Math.Abs(sketchPlane.GetPlane().Normal.DotProduct(viewDirection)) >= MinPlaneAlignment)
    {
      Log.Info($"Point pick: the view's work plane '{sketchPlane.Name}' is used");
      return null;
    }
    XYZ point = activeView.Origin;
    BoundingBoxXYZ boundingBoxXYZ = ((pointClouds.Count > 0) ? pointClouds[0].get_BoundingBox(null) : null);
    if (boundingBoxXYZ != null)
    {
      // Min and Max are in the box's own frame, so the midpoint goes through the box Transform to
      // reach model coordinates.
      point = boundingBoxXYZ.Transform.OfPoint((boundingBoxXYZ.Min + boundingBoxXYZ.Max) / 2.0);
    }
    ElementId id;
    // Setting the view's sketch plane needs an open transaction, which is committed so the plane
    // exists while the user picks.
    using (Transaction transaction = new Transaction(document, "TormeTia: work plane for picking"))
    {
      transaction.Start();
      SketchPlane sketchPlane2 = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(viewDirection, point));
      activeView.SketchPlane = sketchPlane2;
      id = sketchPlane2.Id;
      transaction.Commit();
    }
    Log.Info($"Point pick: a temporary work plane across the view was set (the view had {((sketchPlane == null) ? "none" : ("'" + sketchPlane.Name + "', too edge-on"))})");
    // The restorer keeps the original plane (possibly null) and the new plane's id, so Dispose can
    // undo both.
    return new WorkPlaneRestorer(document, activeView, sketchPlane, id);
  }

  /// <summary>
  /// The view-scoped collector yields elements in the view, and clouds hidden in it are skipped.
  /// Returns an empty list when there are none.
  /// </summary>
  public static List<PointCloudInstance> GetPointCloudInstances(Document document, View view)
  {
    List<PointCloudInstance> list = new List<PointCloudInstance>();
    foreach (Element item in new FilteredElementCollector(document, view.Id).OfClass(typeof(PointCloudInstance)))
    {
      if (!item.IsHidden(view))
      {
        list.Add((PointCloudInstance)item);
      }
    }
    return list;
  }

  /// <summary>
  /// Builds, without throwing, the error for a pick that found no cloud point.
  /// </summary>
  private static UtilityException NoPointFound(int pickNumber, string subject)
  {
    return new UtilityException($"No point cloud point was found at pick {pickNumber}. Click directly on {subject}, in a view that shows the point cloud.");
  }

  /// <summary>
  /// Slab test in the box's local frame: each axis narrows the caller's starting [entry, exit]
  /// range in place to where the ray lies between Min and Max. Example: a local origin x of 0, a
  /// direction x of 1 and a box x from 2 to 5 give t values of 2 and 5 on that axis.
  /// </summary>
  private static bool IntersectRay(BoundingBoxXYZ box, XYZ origin, XYZ direction, ref double entry, ref double exit)
  {
    Transform transform = box.Transform.Inverse;
    XYZ localOrigin = transform.OfPoint(origin);
    XYZ localDirection = transform.OfVector(direction);
    for (int i = 0; i < 3; i++)
    {
      double min = box.Min[i];
      double max = box.Max[i];
      // A ray parallel to this axis never crosses its slab, so it can hit only if its origin
      // already lies between the bounds.
      if (Math.Abs(localDirection[i]) < 1E-12)
      {
        if (localOrigin[i] < min || localOrigin[i] > max)
        {
          return false;
        }
        continue;
      }
      double t1 = (min - localOrigin[i]) / localDirection[i];
      double t2 = (max - localOrigin[i]) / localDirection[i];
      entry = Math.Max(entry, Math.Min(t1, t2));
      exit = Math.Min(exit, Math.Max(t1, t2));
    }
    // The comparison is strict, so a ray that only touches an edge or corner counts as a miss.
    return entry < exit;
  }

  /// <summary>
  /// Converts each internal coordinate to millimetres and rounds it to a whole number for log text.
  /// </summary>
  private static string FormatMillimeters(XYZ point)
  {
    return $"({UnitConversion.FromInternalMillimeters(point.X):0}, {UnitConversion.FromInternalMillimeters(point.Y):0}, {UnitConversion.FromInternalMillimeters(point.Z):0})";
  }

  /// <summary>
  /// Prints internal coordinates (feet) to three decimals, with no conversion.
  /// </summary>
  private static string FormatFeet(XYZ point)
  {
    return $"({point.X:0.000}, {point.Y:0.000}, {point.Z:0.000})";
  }

  /// <summary>
  /// Gives the direction from the viewer into the scene at the point. In a perspective 3D view, it
  /// is the unit vector from the eye to the point, flipped if it points behind the eye's forward
  /// direction. In other views, ViewDirection points toward the viewer, so it is negated.
  /// </summary>
  internal static XYZ GetViewRayDirection(View view, XYZ point)
  {
    if (view is View3D { IsPerspective: not false } view3D)
    {
      ViewOrientation3D orientation = view3D.GetOrientation();
      XYZ eyeToPoint = (point - orientation.EyePosition).Normalize();
      // A dot of exactly 0 counts as ahead, so the vector is kept.
      if (!(eyeToPoint.DotProduct(orientation.ForwardDirection) < 0.0))
      {
        return eyeToPoint;
      }
      return eyeToPoint.Negate();
    }
    return view.ViewDirection.Negate();
  }
}

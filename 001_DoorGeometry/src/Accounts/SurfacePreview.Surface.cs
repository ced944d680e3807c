using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DoorGeometry;

namespace Accounts
{
    /// <summary>
    /// The surface tools' use of the preview: Fast Surface shows the points of its fit with the
    /// outline through the corners; Pick to Surface the clicked points with the outline through
    /// the points it fits; Edit Surface the points of its BoundaryEditor with its boundary.
    /// </summary>
    internal sealed partial class SurfacePreview
    {
        private static readonly ColorWithTransparency GroundColor = new ColorWithTransparency(0, 170, 0, 0);
        private static readonly ColorWithTransparency LeftOutColor = new ColorWithTransparency(220, 0, 0, 0);
        private static readonly ColorWithTransparency GreyColor = new ColorWithTransparency(150, 150, 150, 0);

        /// <summary>Shows a fit, and with matchZoom (the window's ground box ticked) also its ground samples green and the points of the objects left out red.</summary>
        public void Update(SurfaceRequest result, bool matchZoom)
        {
            List<XYZ> outline = result.Corners.ToList();
            if (outline.Count > 0)
            {
                outline.Add(outline[0]);
            }
            SetPoints(result.Corners.Concat(result.InsidePoints).ToList(), outline, !matchZoom ? null
                : result.Scan.GroundSamples.Select(p => (PipeFitPicker.ToModel(p), GroundColor)).Concat(result.Scan.ObjectPoints.Select(p => (PipeFitPicker.ToModel(p), LeftOutColor))));
        }

        /// <summary>The clicked points (and any more given), and the closed outline through the points fitted.</summary>
        public void FitFromPoints(List<XYZ> points, List<XYZ> fitPoints, List<XYZ> morePoints)
        {
            List<XYZ> outline = fitPoints.ToList();
            if (outline.Count > 0)
            {
                outline.Add(outline[0]);
            }
            SetPoints(points.Concat(morePoints ?? new List<XYZ>()).ToList(), outline);
        }

        /// <summary>Edit Surface's points: those no click has placed grey, the placed ones as the scan points, and the closed boundary.</summary>
        public void ShowEditor(global::Geometry.BoundaryEditor editor)
        {
            List<XYZ> outline = editor.Corners.Select(p => PipeFitPicker.ToModel(p.Point)).ToList();
            outline.Add(outline[0]);
            List<Measurements.BoundaryPoint> all = editor.Corners.Concat(editor.InnerPoints).ToList();
            SetPoints(all.Where(p => p.IsPlaced).Select(p => PipeFitPicker.ToModel(p.Point)).ToList(), outline,
                all.Where(p => !p.IsPlaced).Select(p => (PipeFitPicker.ToModel(p.Point), GreyColor)));
        }

        /// <summary>Redraws the view once the preview is closed, so nothing of it stays on screen.</summary>
        public static void RestoreView(UIDocument uidoc)
        {
            Refresh(uidoc);
        }
    }
}

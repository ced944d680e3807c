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
    /// the points it fits.
    /// </summary>
    internal sealed partial class SurfacePreview
    {
        /// <summary>Shows a fit; matchZoom is taken care of by Revit's own zoom, which the preview follows.</summary>
        public void Update(SurfaceRequest result, bool matchZoom)
        {
            List<XYZ> outline = result.Corners.ToList();
            if (outline.Count > 0)
            {
                outline.Add(outline[0]);
            }
            SetPoints(result.Corners.Concat(result.InsidePoints).ToList(), outline);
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

        /// <summary>Redraws the view once the preview is closed, so nothing of it stays on screen.</summary>
        public static void RestoreView(UIDocument uidoc)
        {
            Refresh(uidoc);
        }
    }
}

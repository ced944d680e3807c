using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Accounts
{
    /// <summary>
    /// The box tools' use of the preview: Fit Box shows the clicked corners (and the fifth click)
    /// with the box's edges; Cylindrical Box its two circles.
    /// </summary>
    internal sealed partial class SurfacePreview
    {
        /// <summary>The corners and the fifth click (none when null) as points, the edges as one line.</summary>
        public void Update(IList<XYZ> edges, XYZ[] corners, XYZ? fifthClick)
        {
            SetPoints(fifthClick == null ? corners.ToList() : corners.Append(fifthClick).ToList(), edges.ToList());
        }

        /// <summary>The circle at the clicked face, then the one at the other end, as one line.</summary>
        public void Update(List<XYZ> eyelineBasePts, List<XYZ> eyelineHeightPts)
        {
            SetPoints(new List<XYZ>(), eyelineBasePts.Concat(eyelineHeightPts).ToList());
        }
    }
}

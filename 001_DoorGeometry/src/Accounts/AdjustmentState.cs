using System.Collections.Generic;
using Autodesk.Revit.DB;
using TormeTia.Revit.Views;

namespace Accounts
{
    /// <summary>
    /// One arrow of the Move MEP / Move Beam preview: which end it moves (0, 1; 2 the middle),
    /// the way it moves, where it is drawn (a straight arrow from StartPoint to EndPoint, or a
    /// curved one along Points round StartPoint at radius Offset) and its scale (Distance).
    /// </summary>
    public sealed class AdjustmentState
    {
        public int Index;
        public AdjustDirection Direction;
        public XYZ StartPoint;
        public XYZ EndPoint;
        public List<XYZ> Points;
        public double Offset;
        public double Distance;
    }
}

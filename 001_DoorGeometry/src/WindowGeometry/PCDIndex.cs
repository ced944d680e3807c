/*
 * Holds small mutable records for shapes, labels, export requests and view sizes. Orientation is
 * the only type with behaviour: it maps a placement to its rotated form according to its shape
 * kind, and it tests whether that mapping leaves the placement unchanged. The other types only
 * carry values and do no checking of their own.
 */
namespace WindowGeometry
{
    internal sealed class Orientation
    {
        /// <summary>
        /// Returns a new Orientation and leaves this one as it is. Length, Depth and Elevation
        /// carry over, and each kind changes only X, Y or Angle. For Resistor, X=1 and Y=2 give
        /// X=-3 with Y kept. Solder turns (1, 2) into (-2, -1). Fiducial turns an Angle of 30 into
        /// 150. Unlisted kinds negate both X and Y.
        /// </summary>
        public Orientation Rotated() =>
            Kind switch
            {
                ShapeKind.Resistor or ShapeKind.Diode => new(Kind, Direction, -(X + Y), Y, this.Length, this.Angle, this.Depth, this.Elevation),
                ShapeKind.Hole                => new(Kind, Direction, X, Y, this.Length, -this.Angle, this.Depth, this.Elevation),
                ShapeKind.Solder                => new(Kind, Direction, -Y, -X, this.Length, this.Angle, this.Depth, this.Elevation),
                ShapeKind.ResistorCap or ShapeKind.Via => new(Kind, Direction, -X, Y, this.Length, this.Angle, this.Depth, this.Elevation),
                ShapeKind.Fiducial                => new(Kind, Direction, X, Y, this.Length, 180.0 - this.Angle, this.Depth, this.Elevation),
                _                          => new(Kind, Direction, -X, -Y, this.Length, this.Angle, this.Depth, this.Elevation)
            };
        /// <summary>
        /// True when Rotated would leave the value within 0.5 of itself. 2X+Y near 0 is where
        /// -(X+Y) equals X, and X+Y near 0 is where Solder maps the point onto itself. X or Angle
        /// near 0 is where negating it changes nothing. Fiducial and unlisted kinds report false.
        /// </summary>
        public bool IsAligned
        {
            get
            {
                return Kind switch
                {
                    ShapeKind.Resistor or ShapeKind.Diode => System.Math.Abs(X + X + Y) < 0.5,
                    ShapeKind.Hole                => System.Math.Abs(this.Angle) < 0.5,
                    ShapeKind.Solder                => System.Math.Abs(X + Y) < 0.5,
                    ShapeKind.ResistorCap or ShapeKind.Via => System.Math.Abs(X) < 0.5,
                    _                          => false
                };
            }
        }

        public ShapeKind Kind;
        public Axis Direction;
        public double X;
        public double Y;
        public double Length;
        public double Angle;
        public double Depth;
        public double Elevation;

        public Orientation(ShapeKind kind, Axis direction, double x, double y, double length,
            double angle = 0, double depth = 0, double elevation = 0)
        {
            Kind = kind; Direction = direction; X = x; Y = y; Length = length; Angle = angle; Depth = depth; Elevation = elevation;
        }
    }

    internal sealed class LabelFormatter
    {
        public int Style;
        public int Number;
        public string Text;
        /// <summary>
        /// Imperial adds an inch mark to Text; any other style gives "DN" plus Number, so 50 yields
        /// "DN50".
        /// </summary>
        public string Format(LabelStyle style)
        {
            return style switch
            {
                LabelStyle.Imperial => Text + "\"",
                _            => "DN" + Number
            };
        }
    }

    internal sealed class ExportRequest
    {
        public ExportFormat Mode;
        public string Name;
        public string Path;
        public string Description;
        public EndConnection[] Steps;
        public OperatorType[] Items;
        public bool IsEnabled;
        public int Priority;
    }

    internal sealed class ViewBounds
    {
        public double Length;
        public double Height;
        public double Width;
        public double FlangeDiameter;
        public double FlangeThickness;
        public double BodyDiameter;
        public double Depth;
        public double PadSize;
        public string Label;
        public bool IsEstimated;
    }
}

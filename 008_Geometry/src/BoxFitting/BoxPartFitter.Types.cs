/*
 * Immutable holders for box fitting: specs and candidates, an oriented box, a scan model, a
 * reference plane, an oriented bounding box, search options and regions, depth levels, projection
 * inputs and edge frames. Most fields are set once in a constructor and read through accessor
 * methods of the same name. ScanModel alone has fields that change later. The geometry helpers
 * work in a frame where one axis comes from the data and the other is world Z. Corners come from a
 * center plus half-extent offsets, midpoints from the U and V bounds, and containment and plane
 * distance from dot products.
 */
using System;
using System.Collections.Generic;
using TormeTia.Core.Fitting.Box;
using Geometry;

namespace BoxFitting
{
    /// <summary>
    /// The internal constructor limits creation to this assembly, and every accessor returns its
    /// argument unchanged, with no check on counts, width or angle.
    /// </summary>
    public sealed class BoxSpec
    {
        private readonly Vector3D origin;
        private readonly double width;
        private readonly Vector3D anchor;
        private readonly int rows;
        private readonly int columns;
        private readonly int depth;
        private readonly double angle;
        private readonly string label;

        internal BoxSpec(Vector3D origin, double width, Vector3D anchor, int rows, int columns, int depth, double angle, string label)
        {
            this.origin = origin;
            this.width = width;
            this.anchor = anchor;
            this.rows = rows;
            this.columns = columns;
            this.depth = depth;
            this.angle = angle;
            this.label = label;
        }

        public Vector3D Origin() => origin;
        public double Width() => width;
        public Vector3D Anchor() => anchor;
        public int Rows() => rows;
        public int Columns() => columns;
        public int Depth() => depth;
        public double Angle() => angle;
        public string Label() => label;
    }


    /// <summary>
    /// Holds its own origin and size next to a BoxSpec and a DepthLevel, kept by reference, so
    /// several candidates can share one spec or level.
    /// </summary>
    public sealed class BoxCandidate
    {
        private readonly Vector3D origin;
        private readonly double width;
        private readonly double height;
        private readonly BoxSpec spec;
        private readonly DepthLevel level;

        internal BoxCandidate(Vector3D origin, double width, double height, BoxSpec spec, DepthLevel level)
        {
            this.origin = origin;
            this.width = width;
            this.height = height;
            this.spec = spec;
            this.level = level;
        }

        public Vector3D Origin() => origin;
        public double Width() => width;
        public double Height() => height;
        public BoxSpec Spec() => spec;
        public DepthLevel Level() => level;
    }


    /// <summary>
    /// Box in the plane defined by center, axis, length and thickness, kept with the edges,
    /// vertices, region and options passed in; isClosed and count are stored as given and no member
    /// here uses them.
    /// </summary>
    public sealed class OrientedBox
    {
        private readonly IReadOnlyList<EdgeFrame> edges;
        private readonly IReadOnlyList<Vector3D> vertices;
        private readonly Vector3D center;
        private readonly Vector3D axis;
        private readonly double length;
        private readonly double thickness;
        private readonly Vector3D offset;
        private readonly SearchRegion region;
        private readonly SearchOptions options;
        private readonly bool isClosed;
        private readonly int count;

        internal OrientedBox(
            IReadOnlyList<EdgeFrame> edges,
            IReadOnlyList<Vector3D> vertices,
            Vector3D center,
            Vector3D axis,
            double length,
            double thickness,
            Vector3D offset,
            SearchRegion region,
            SearchOptions options,
            bool isClosed,
            int count)
        {
            this.edges = edges;
            this.vertices = vertices;
            this.center = center;
            this.axis = axis;
            this.length = length;
            this.thickness = thickness;
            this.offset = offset;
            this.region = region;
            this.options = options;
            this.isClosed = isClosed;
            this.count = count;
        }

        public IReadOnlyList<EdgeFrame> Edges() => edges;
        public IReadOnlyList<Vector3D> Vertices() => vertices;
        public Vector3D Center() => center;
        public Vector3D Axis() => axis;
        public double Length() => length;
        public double Thickness() => thickness;
        public Vector3D Offset() => offset;
        public SearchRegion Region() => region;
        public SearchOptions Options() => options;
        public bool IsClosed() => isClosed;
        public int Count() => count;

        /// <summary>
        /// Offsets by half the length along the axis and by half the thickness along Z cross axis,
        /// then lists the corners in order around the rectangle. Example: center origin, axis
        /// (1,0,0), length 4, thickness 2 gives halfAlong (2,0,0) and halfAcross (0,1,0), so the
        /// corners are (-2,-1,0), (2,-1,0), (2,1,0), (-2,1,0). The width equals thickness only when
        /// the axis is a unit vector in the XY plane.
        /// </summary>
        public Vector3D[] Corners()
        {
            var halfAlong = Axis() * (Length() / 2.0);
            var halfAcross = Vector3D.UnitZ.Cross(Axis()) * (Thickness() / 2.0);

            return new[]
            {
                Center() - halfAlong - halfAcross,
                Center() + halfAlong - halfAcross,
                Center() + halfAlong + halfAcross,
                Center() - halfAlong + halfAcross
            };
        }
    }


    /// <summary>
    /// Scan data with the options and region that frame it; its center and spans come from the
    /// region rather than from stored fields.
    /// </summary>
    public sealed class ScanModel
    {
        private readonly IReadOnlyList<EdgeFrame> edges;
        private readonly IReadOnlyList<Vector3D> vertices;
        private readonly SearchOptions options;
        private readonly SearchRegion region;
        private readonly int[] indices;
        private readonly IReadOnlyList<int> groups;
        private readonly int pointCount;
        /// <summary>
        /// These are the only fields that change after construction: isScanned starts false and
        /// description starts as "the scan", each changed only through the internal setters below.
        /// </summary>
        private bool isScanned;
        private string description = "the scan";

        internal ScanModel(
            IReadOnlyList<EdgeFrame> edges,
            IReadOnlyList<Vector3D> vertices,
            SearchOptions options,
            SearchRegion region,
            int[] indices,
            IReadOnlyList<int> groups,
            int pointCount)
        {
            this.edges = edges;
            this.vertices = vertices;
            this.options = options;
            this.region = region;
            this.indices = indices;
            this.groups = groups;
            this.pointCount = pointCount;
        }

        public IReadOnlyList<EdgeFrame> Edges() => edges;
        public IReadOnlyList<Vector3D> Vertices() => vertices;
        public SearchOptions Options() => options;
        public SearchRegion Region() => region;
        public int[] Indices() => indices;
        public IReadOnlyList<int> Groups() => groups;
        public int PointCount() => pointCount;
        public string Description() => description;

        internal void SetDescription(string value)
        {
            description = value;
        }

        public bool IsScanned() => isScanned;

        internal void SetIsScanned(bool value)
        {
            isScanned = value;
        }

        /// <summary>
        /// Returns the normal that PlaneReference already normalized; Center uses the region's
        /// Midpoint, not its stored Center, so the bound offsets are included.
        /// </summary>
        public Vector3D PlaneNormal() => Options().Plane().Plane();
        public Vector3D Center() => Region().Midpoint();
        public double SpanU() => Region().SpanU();
        public double SpanV() => Region().SpanV();

        /// <summary>
        /// Same corner order as OrientedBox, but U runs along the region axis and V is plain world
        /// Z. Example: SpanU 4 on axis (1,0,0) and SpanV 2 give offsets (2,0,0) and (0,0,1) around
        /// the region midpoint.
        /// </summary>
        public Vector3D[] Corners()
        {
            var halfU = Region().Axis() * (SpanU() / 2.0);
            var halfV = Vector3D.UnitZ * (SpanV() / 2.0);

            return new[]
            {
                Center() - halfU - halfV,
                Center() + halfU - halfV,
                Center() + halfU + halfV,
                Center() - halfU + halfV
            };
        }
    }


    /// <summary>
    /// Plane stored as a unit normal and an offset: basisU is normalized once here and the angle
    /// argument is kept as the offset that SignedDistance subtracts.
    /// </summary>
    public sealed class PlaneReference
    {
        private readonly Vector3D plane;
        private readonly double offset;
        public PlaneReference(Vector3D basisU, double angle)
        {
            plane = basisU.Normalized();
            offset = angle;
        }

        public Vector3D Plane() => plane;
        public double Offset() => offset;

        /// <summary>
        /// Positive on the side the normal points to. Example: basis (0,0,2) becomes (0,0,1); with
        /// offset 1, the point (5,5,3) gives 3 - 1 = 2.
        /// </summary>
        public double SignedDistance(Vector3D point)
        {
            return Plane().Dot(point) - Offset();
        }
    }


    /// <summary>
    /// The axes are stored as given, neither normalized nor checked for being perpendicular.
    /// </summary>
    public sealed class BoundingBox
    {
        private readonly Vector3D origin;
        private readonly Vector3D xAxis;
        private readonly Vector3D yAxis;
        private readonly Vector3D zAxis;
        private readonly double xHalfExtent;
        private readonly double yHalfExtent;
        private readonly double zHalfExtent;

        public BoundingBox(
            Vector3D center,
            Vector3D tangent,
            Vector3D normal,
            Vector3D widthAxis,
            double halfX,
            double halfY,
            double halfZ)
        {
            origin = center;
            xAxis = tangent;
            yAxis = normal;
            zAxis = widthAxis;
            xHalfExtent = halfX;
            yHalfExtent = halfY;
            zHalfExtent = halfZ;
        }

        public Vector3D Origin() => origin;
        public Vector3D XAxis() => xAxis;
        public Vector3D YAxis() => yAxis;
        public Vector3D ZAxis() => zAxis;
        public double XHalfExtent() => xHalfExtent;
        public double YHalfExtent() => yHalfExtent;
        public double ZHalfExtent() => zHalfExtent;

        /// <summary>
        /// Projects the offset from the origin onto each axis and compares its absolute value with
        /// that half extent, boundaries included. Example: unit axes, half extents 1, 2, 3:
        /// (1,0,-3) is inside because 1&lt;=1, 0&lt;=2 and 3&lt;=3, while (1.1,0,0) is outside.
        /// With non-unit axes the projections scale by the axis lengths.
        /// </summary>
        public bool Contains(Vector3D point)
        {
            var delta = point - Origin();

            return Math.Abs(delta.Dot(XAxis())) <= XHalfExtent()
                && Math.Abs(delta.Dot(YAxis())) <= YHalfExtent()
                && Math.Abs(delta.Dot(ZAxis())) <= ZHalfExtent();
        }
    }


    /// <summary>
    /// Nothing here checks ranges, so zero or negative counts, tolerances and step sizes pass
    /// through unchanged.
    /// </summary>
    public sealed class SearchOptions
    {
        private readonly PlaneReference plane;
        private readonly bool enabled;
        private readonly int maxIterations;
        private readonly int sampleCount;
        private readonly double tolerance;
        private readonly double stepSize;
        private readonly double minScale;
        private readonly string label;

        public SearchOptions(PlaneReference plane, bool enabled, int maxIterations, int sampleCount, double tolerance, double stepSize, double minScale, string label)
        {
            this.plane = plane;
            this.enabled = enabled;
            this.maxIterations = maxIterations;
            this.sampleCount = sampleCount;
            this.tolerance = tolerance;
            this.stepSize = stepSize;
            this.minScale = minScale;
            this.label = label;
        }

        public PlaneReference Plane() => plane;
        public bool Enabled() => enabled;
        public int MaxIterations() => maxIterations;
        public int SampleCount() => sampleCount;
        public double Tolerance() => tolerance;
        public double StepSize() => stepSize;
        public double MinScale() => minScale;
        public string Label() => label;
    }


    public sealed class DepthLevel
    {
        private readonly DepthLevel parent;
        private readonly double threshold;
        private readonly BoxDepthMethod method;
        private readonly int minDepth;
        private readonly int maxDepth;
        private readonly double weight;
        private readonly string name;

        /// <summary>
        /// parent defaults to null, so a level built without one ends the chain that Parent()
        /// walks.
        /// </summary>
        public DepthLevel(double threshold, BoxDepthMethod method, int minDepth, int maxDepth, double weight, string name, DepthLevel parent = null)
        {
            this.threshold = threshold;
            this.method = method;
            this.minDepth = minDepth;
            this.maxDepth = maxDepth;
            this.weight = weight;
            this.name = name;
            this.parent = parent;
        }

        public DepthLevel Parent() => parent;
        public double Threshold() => threshold;
        public BoxDepthMethod Method() => method;
        public int MinDepth() => minDepth;
        public int MaxDepth() => maxDepth;
        public double Weight() => weight;
        public string Name() => name;
    }


    public sealed class ProjectionInput
    {
        private readonly PlaneReference plane;
        private readonly IReadOnlyList<int> indices;
        private readonly double scaleX;
        private readonly double scaleY;
        private readonly double scaleZ;

        /// <summary>
        /// The index list is kept by reference, so later changes by its owner show through
        /// Indices().
        /// </summary>
        public ProjectionInput(PlaneReference plane, IReadOnlyList<int> castedIndices, double scaleX, double scaleY, double scaleZ)
        {
            this.plane = plane;
            indices = castedIndices;
            this.scaleX = scaleX;
            this.scaleY = scaleY;
            this.scaleZ = scaleZ;
        }

        public PlaneReference Plane() => plane;
        public IReadOnlyList<int> Indices() => indices;
        public double ScaleX() => scaleX;
        public double ScaleY() => scaleY;
        public double ScaleZ() => scaleZ;
    }

    public sealed class SearchRegion
    {
        private readonly Vector3D center;
        private readonly Vector3D axis;
        private readonly double minU;
        private readonly double maxU;
        private readonly double minV;
        private readonly double maxV;
        private readonly IReadOnlyList<double> weights;
        private readonly IReadOnlyList<bool> flags;
        private readonly IReadOnlyList<string> names;


        /// <summary>
        /// U runs along the given normal and V along world Z; the three arrays are kept as
        /// read-only views without copying and without checking that their lengths match.
        /// </summary>
        public SearchRegion(
            Vector3D geometricCenter,
            Vector3D largestPlaneNormal,
            double minAlong,
            double maxAlong,
            double minAcross,
            double maxAcross,
            double[] siblingAlongMaxOnes,
            bool[] siblingBack,
            string[] siblingNames)
        {
            center = geometricCenter;
            axis = largestPlaneNormal;
            minU = minAlong;
            maxU = maxAlong;
            minV = minAcross;
            maxV = maxAcross;
            weights = siblingAlongMaxOnes;
            flags = siblingBack;
            names = siblingNames;
        }

        public Vector3D Center() => center;
        public Vector3D Axis() => axis;
        public double MinU() => minU;
        public double MaxU() => maxU;
        public double MinV() => minV;
        public double MaxV() => maxV;
        public IReadOnlyList<double> Weights() => weights;
        public IReadOnlyList<bool> Flags() => flags;
        public IReadOnlyList<string> Names() => names;

        /// <summary>
        /// Reversed bounds give a negative span, and that sign carries into ScanModel's corners.
        /// </summary>
        public double SpanU()
        {
            return MaxU() - MinU();
        }

        public double SpanV()
        {
            return MaxV() - MinV();
        }

        /// <summary>
        /// Moves from the stored center to the middle of each bound range. Example: U bounds -1..3
        /// and V bounds 0..2 give center + axis*1 + (0,0,1).
        /// </summary>
        public Vector3D Midpoint()
        {
            return Center() + (Axis() * ((MinU() + MaxU()) / 2.0)) + (Vector3D.UnitZ * ((MinV() + MaxV()) / 2.0));
        }

        /// <summary>
        /// Order is minU, maxU, minV, maxV.
        /// </summary>
        public double[] Bounds()
        {
            return new[] { MinU(), MaxU(), MinV(), MaxV() };
        }
    }


    public sealed class EdgeFrame
    {
        private readonly Vector3D start;
        private readonly Vector3D end;
        private readonly Vector3D normal;

        /// <summary>
        /// Only the normal is normalized; start and end are stored as given.
        /// </summary>
        public EdgeFrame(Vector3D start, Vector3D end, Vector3D normal)
        {
            this.start = start;
            this.end = end;
            this.normal = normal.Normalized();
        }

        public Vector3D Start() => start;
        public Vector3D End() => end;
        public Vector3D Normal() => normal;
    }

}

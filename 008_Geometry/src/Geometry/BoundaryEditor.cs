/*
 * Keeps an editable closed boundary of corners and a set of inner points, with a single undo stack
 * for its edits. The constructor cleans and orients the corner list. After that, clicks move, add
 * or insert points, and the removal methods drop points by distance or by a test. Every edit works
 * on a clone of the live state. The clone replaces the live state, with the old state pushed, only
 * when the edit is accepted, so a refused edit leaves nothing to undo. Edits that change corners
 * check that the loop does not cross itself and then drop inner points left outside, and every
 * geometric test uses X and Y only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TormeTia.Core.Geometry;
using Measurements;

namespace Geometry
{
    public sealed class BoundaryEditor
    {
        /// <summary>
        /// The snap and clearance distance: a click this close to a point moves it, a new inner
        /// point must be at least this far from every edge, and a thousandth of it is the
        /// duplicate-corner tolerance in the constructor.
        /// </summary>
        private readonly double _radius;
        /// <summary>
        /// Replaced whole and never edited in place, so the states already on the undo stack stay
        /// as they were.
        /// </summary>
        private BoundaryState _live;
        /// <summary>
        /// Earlier states with the most recent on top: SetLive pushes one for each accepted edit
        /// and Undo pops one.
        /// </summary>
        private readonly Stack<BoundaryState> _rings = new Stack<BoundaryState>();

        /// <summary>
        /// Starts editing a boundary: a corner closer than a thousandth of the
        /// radius to the previous one is dropped, a last corner that repeats the
        /// first is removed, and the boundary is kept counter clockwise.
        /// </summary>
        public BoundaryEditor(IEnumerable<Vector3D> boundary,
            IEnumerable<Vector3D> bodies, double radius)
        {
            this._radius = radius;
            // Consecutive corners within radius * 0.001 collapse to the first one; with radius 2,
            // a point 0.0015 from the last kept corner is skipped and one 0.003 away is kept.
            var corners = new List<Vector3D>();
            foreach (var point in boundary)
                if (corners.Count == 0 || PointSetGeometry.Distance(corners[corners.Count - 1], point) > radius * 0.001)
                    corners.Add(point);
            // The loop already closes from the last corner back to the first, so a last corner
            // repeating the first would give a zero-length edge.
            if (corners.Count > 1 && PointSetGeometry.Distance(corners[0], corners[corners.Count - 1]) <= radius * 0.001)
                corners.RemoveAt(corners.Count - 1);
            if (corners.Count < 3)
                throw new ArgumentException("A boundary needs at least 3 corners.");
            // A negative signed area is taken as clockwise and the list is reversed. Inner points
            // are taken as given, without any check that they lie inside.
            if (PointSetGeometry.PolygonArea(corners) < 0.0)
                corners.Reverse();
            // Starting points are all marked as not placed, so PlacedPointCount counts only points
            // placed by clicks.
            this._live = new BoundaryState
            {
                Corners = corners.Select(p => new BoundaryPoint(p, false)).ToList(),
                InnerPoints = bodies.Select(p => new BoundaryPoint(p, false)).ToList()
            };
        }

        /// <summary>The live boundary (counter clockwise).</summary>
        public IReadOnlyList<BoundaryPoint> Corners => _live.Corners;
        /// <summary>The live inner points.</summary>
        public IReadOnlyList<BoundaryPoint> InnerPoints => _live.InnerPoints;
        /// <summary>The live modifications: removals and points dropped with them.</summary>
        public int Version => _live.Version;
        /// <summary>The live points placed by clicks: corners and inner points.</summary>
        public int PlacedPointCount =>
            _live.Corners.Count(p => p.IsPlaced) + _live.InnerPoints.Count(p => p.IsPlaced);
        /// <summary>True if <see cref="Undo"/> has anything left.</summary>
        public bool CanUndo => _rings.Count > 0;
        public bool HasUndoStates => _rings.Count > 0;
        /// <summary>
        /// The absolute value keeps the area positive whichever way the corners run.
        /// </summary>
        public double Area => Math.Abs(
            PointSetGeometry.PolygonArea(_live.Corners.Select(p => p.Point).ToList()));

        /// <summary>
        /// Places a click on the live surface: near an existing point it moves
        /// that point (a corner only if the boundary stays simple); inside the
        /// boundary and clear of it by the radius it adds an inner point;
        /// otherwise it is inserted as a new corner into the nearest edge that
        /// keeps the boundary simple. Inner points left outside are removed.
        /// </summary>
        public SurfaceClick HandleClick(
            Vector3D click,
            out string note)
        {
            // All changes go to this copy, so an early return leaves both the editor and its undo
            // stack untouched.
            var live = _live.Clone();
            var polygon = Vertices(live.Corners);
            int cornerIndex = NearestIndex(live.Corners, click);
            int innerIndex = NearestIndex(live.InnerPoints, click);
            double cornerReach = cornerIndex < 0
                ? double.MaxValue
                : PointSetGeometry.Distance(live.Corners[cornerIndex].Point, click);
            // An inner point is a move target only when the click is inside the boundary; a click
            // outside leaves innerReach at MaxValue.
            double innerReach = innerIndex < 0 || !PolygonGeometry.ContainsPoint(polygon, click)
                ? double.MaxValue
                : PointSetGeometry.Distance(live.InnerPoints[innerIndex].Point, click);
            // A click within the radius of a point moves that point, and a tie goes to the corner:
            // with radius 1, a corner 0.4 away and an inner point 0.6 away, the corner moves.
            if (Math.Min(cornerReach, innerReach) < _radius)
            {
                if (cornerReach <= innerReach)
                {
                    live.Corners[cornerIndex] = new BoundaryPoint(click, true);
                    // A move that folds the loop over itself is refused and returns Corner with no
                    // change of state.
                    if (!IsSimplePolygon(Vertices(live.Corners)))
                    {
                        note = "moving that corner there would make the boundary cross itself";
                        return SurfaceClick.Corner;
                    }
                    // Moving the corner can shrink the boundary, and inner points that fall
                    // outside it are removed and added to Version.
                    int removed = RemoveOutside(live);
                    note = $"corner {cornerIndex + 1} moved to the click{((removed > 0) ? $" ({removed} inner point(s) left outside removed)" : "")}";
                }
                else
                {
                    live.InnerPoints[innerIndex] = new BoundaryPoint(click, true);
                    note = "inner point moved to the click";
                }
                // Both move branches push the old state here and return Vertex.
                SetLive(live);
                return SurfaceClick.Vertex;
            }
            bool inside = PolygonGeometry.ContainsPoint(polygon, click);
            // A click inside but closer than the radius to an edge adds no inner point; it falls
            // through and becomes a corner.
            if (inside && PolygonGeometry.DistanceToBoundary(polygon, click) >= _radius)
            {
                live.InnerPoints.Add(new BoundaryPoint(click, true));
                SetLive(live);
                note = "added inside the boundary";
                return SurfaceClick.Nothing;
            }
            // On the edge, or on the outside: the click becomes a new corner on
            // the nearest edge that keeps the boundary from crossing itself.
            foreach (int edge in Enumerable.Range(0, polygon.Count)
                .OrderBy(i => PolygonGeometry.DistanceToSegment(polygon[i], polygon[(i + 1) % polygon.Count], click)))
            {
                // Edges are tried nearest first, and OrderBy keeps index order on ties. Edge i
                // runs from corner i to corner (i + 1) % n, so inserting at i + 1 puts the click
                // between them. For the closing edge of a 4-corner loop, i is 3 and the click goes
                // at the end of the list.
                var corners = live.Corners.ToList();
                corners.Insert(edge + 1, new BoundaryPoint(click, true));
                if (IsSimplePolygon(Vertices(corners)))
                {
                    live.Corners = corners;
                    int removed = RemoveOutside(live);
                    SetLive(live);
                    // Edge numbers in the note are one based: the closing edge of a 4-corner loop
                    // reads as 4-1.
                    note = $"{(inside ? "on the edge: inserted into" : "outside: the boundary extended through")} edge {edge + 1}-{(edge + 1) % polygon.Count + 1}{((removed > 0) ? $" ({removed} inner point(s) left outside removed)" : "")}";
                    // Returns Face when the click was inside near an edge and Edge when it was
                    // outside.
                    return inside ? SurfaceClick.Face : SurfaceClick.Edge;
                }
            }
            // Reached only when every insertion makes the loop cross itself, and nothing changes.
            note = "no edge can take the click without the boundary crossing itself";
            return SurfaceClick.Corner;
        }

        public bool RemoveNearestPoint(Func<
            Vector3D, double> reach,
            double cornerMax, out string note)
        {
            // Corners and then inner points are scanned for the smallest reach value no greater
            // than cornerMax. With <=, a later point wins a tie, so an inner point beats a corner
            // with the same value.
            int index = -1;
            bool isCorner = false;
            double bestReach = cornerMax;
            BoundaryState live;
            for (int i = 0; i < _live.Corners.Count; i++)
            {
                double distance = reach(_live.Corners[i].Point);
                if (distance <= bestReach)
                {
                    bestReach = distance;
                    index = i;
                    isCorner = true;
                }
            }
            for (int i = 0; i < _live.InnerPoints.Count; i++)
            {
                double distance = reach(_live.InnerPoints[i].Point);
                if (distance <= bestReach)
                {
                    bestReach = distance;
                    index = i;
                    isCorner = false;
                }
            }
            if (index < 0)
            {
                note = "no point near the click";
                return false;
            }
            live = _live.Clone();
            if (isCorner)
            {
                // Removing a corner of a triangle would leave no surface, so the removal is
                // refused before any change.
                if (live.Corners.Count <= 3)
                {
                    note = "a surface needs at least 3 corners";
                    return false;
                }
                live.Corners.RemoveAt(index);
                // The removed corner's neighbours become joined by a new edge, and that edge can
                // cross another.
                if (!IsSimplePolygon(Vertices(live.Corners)))
                {
                    note = "removing that corner would make the boundary cross itself";
                    return false;
                }
                // Version counts the corner here, and RemoveOutside adds the inner points that the
                // smaller boundary leaves outside.
                live.Version++;
                int outside = RemoveOutside(live);
                note = $"corner {index + 1} removed{(outside > 0 ? $" ({outside} inner point(s) left outside removed too)" : "")}";
            }
            else
            {
                live.InnerPoints.RemoveAt(index);
                live.Version++;
                note = "inner point removed";
            }
            SetLive(live);
            return true;
        }

        public int RemovePointsWhere(Func<
            Vector3D, bool> reach, out string note)
        {
            var live = _live.Clone();
            int before = live.InnerPoints.Count;
            // Only inner points are removed; corners that pass the test are counted for the note
            // but kept.
            live.InnerPoints = live.InnerPoints.Where(
                p => !reach(p.Point)).ToList();
            int removed = before - live.InnerPoints.Count;
            // When nothing is removed no state is pushed, so Undo never meets an empty step.
            if (removed == 0)
            {
                note = "no inner point in the area";
                return 0;
            }
            // Version grows by one for each removed point, so removing 3 points raises it by 3.
            live.Version += removed;
            int kept = _live.Corners.Count(
                p => reach(p.Point));
            note = $"{removed} inner point(s) removed{((kept > 0) ? $" ({kept} corner(s) in the area kept: remove corners one by one)" : "")}";
            SetLive(live);
            return removed;
        }

        public bool Undo()
        {
            if (_rings.Count == 0)
                return false;
            // Restores the whole earlier state, Version included. The replaced state is not kept,
            // so an undo cannot be redone.
            _live = _rings.Pop();
            return true;
        }

        /// <summary>
        /// True if no edge of the loop crosses another edge: a boundary that
        /// does would make inside and outside meaningless. Neighbouring edges
        /// are not checked against each other.
        /// </summary>
        public static bool IsSimplePolygon(IReadOnlyList<Vector3D> poly)
        {
            int n = poly.Count;
            if (n < 3)
                return false;
            for (int i = 0; i < n; i++)
            {
                var a1 = poly[i]; var b1 = poly[(i + 1) % n];
                // Two equal neighbouring corners give a zero-length edge, and the loop counts as
                // not simple.
                if (PointSetGeometry.Distance(a1, b1) <= 0)
                    return false; // two same corners side by side
                for (int j = i + 1; j < n; j++)
                {
                    // Because j starts after i, each pair of edges is tested once. The (j + 1) % n
                    // == i case catches the first and last edges, which are edges 0 and 3 in a
                    // 4-corner loop.
                    if (j == i || (j + 1) % n == i || (i + 1) % n == j)
                        continue; // share an end point
                    if (Cross(a1, b1, poly[j], poly[(j + 1) % n]))
                        return false;
                }
            }
            // A loop with no crossings but zero area, such as corners all on one line, is still
            // rejected.
            return Math.Abs(PointSetGeometry.PolygonArea(poly)) > 0;
        }

        /// <summary>
        /// Apart from Undo, this is the only place the live state changes.
        /// </summary>
        private void SetLive(BoundaryState next) { _rings.Push(_live); _live = next; }

        private static int RemoveOutside(BoundaryState target)
        {
            // Changes the given state, which callers pass as their clone. The returned count of
            // dropped inner points is also added to Version.
            var polygon = Vertices(target.Corners);
            int before = target.InnerPoints.Count;
            target.InnerPoints = target.InnerPoints.Where(
                p => PolygonGeometry.ContainsPoint(polygon, p.Point)).ToList();
            target.Version += before - target.InnerPoints.Count;
            return before - target.InnerPoints.Count;
        }

        private static int NearestIndex(List<BoundaryPoint> points, Vector3D p)
        {
            // Returns -1 for an empty list, and strict < keeps the first of equally near points.
            int n = -1; double m = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double d = PointSetGeometry.Distance(points[i].Point, p);
                if (d < m)
                {
                    m = d;
                    n = i;
                }
            }
            return n;
        }

        private static List<Vector3D> Vertices(List<BoundaryPoint>
            points) => points.Select(p => p.Point).ToList();

        private static bool Cross(Vector3D p1, Vector3D p2, Vector3D p3, Vector3D p4)
        {
            // d1 and d2 are the sides of p1 and p2 relative to p3-p4, and d3 and d4 are the sides
            // of p3 and p4 relative to p1-p2. Opposite signs in both pairs mean a proper crossing.
            double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
            double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            // A zero side value puts the end on the other segment's line, and the box test then
            // decides whether it lies on the segment. Touching therefore counts as crossing.
            if (d1 == 0 && OnSegment(p3, p4, p1)) return true;
            if (d2 == 0 && OnSegment(p3, p4, p2)) return true;
            if (d3 == 0 && OnSegment(p1, p2, p3)) return true;
            if (d4 == 0 && OnSegment(p1, p2, p4)) return true;
            return false;
        }

        /// <summary>
        /// This is the Z part of the 2-D cross product of a1-&gt;a2 and a1-&gt;p, positive when p
        /// lies left of a1-&gt;a2: a1 (0,0), a2 (1,0), p (0,1) gives 1*1 - 0*0 = 1.
        /// </summary>
        private static double Cross(Vector3D a1, Vector3D a2, Vector3D p) => (a2.X - a1.X) * (p.Y - a1.Y) - (a2.Y - a1.Y) * (p.X - a1.X);

        /// <summary>
        /// Only a bounding-box check, which is enough because it runs only after the point is known
        /// to be collinear with a and b.
        /// </summary>
        private static bool OnSegment(Vector3D a, Vector3D b, Vector3D p) => Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);

        /// <summary>
        /// One undoable snapshot of the corners, inner points and Version.
        /// </summary>
        private sealed class BoundaryState
        {
            public List<BoundaryPoint> Corners, InnerPoints;
            public int Version;

            /// <summary>
            /// Copies both lists, so adding, removing or replacing entries in the copy leaves the
            /// original unchanged. BoundaryPoint is a struct, so its elements are copied by value.
            /// </summary>
            public BoundaryState Clone()
            {
                var copy = new BoundaryState();
                copy.Corners = Corners.ToList();
                copy.InnerPoints = InnerPoints.ToList();
                copy.Version = Version;
                return copy;
            }
        }
    }
}

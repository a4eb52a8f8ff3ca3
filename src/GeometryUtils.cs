using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Small computational-geometry helpers built on AutoCAD's managed API
    /// (Point3d / Vector3d). No external libraries required.
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// Shared threshold for zero-length and parallel tests; OnSegment uses a looser 1e-6 for
        /// the final distance check.
        /// </summary>
        public const double Tolerance = 1e-9;

        /// <summary>Perpendicular (to the left, i.e. +90 deg) of a unit or non-unit dir.</summary>
        public static Vector3d PerpLeft(Vector3d dir)
        {
            // Rotates by +90 degrees in XY and drops Z, e.g. (1,0) gives (0,1); length is kept.
            return new Vector3d(-dir.Y, dir.X, 0.0);
        }

        /// <summary>Offsets a directed segment towards its left by dist.</summary>
        public static (Point3d S, Point3d E) OffsetSegment(Point3d a, Point3d b, double dist)
        {
            var dir = (b - a);
            // A zero-length segment has no direction, so it is returned unmoved rather than
            // normalising a zero vector.
            if (dir.Length < Tolerance) return (a, b);
            var perp = PerpLeft(dir.GetNormal()) * dist;
            return (a + perp, b + perp);
        }

        /// <summary>
        /// Infinite-line intersection (XY plane). Returns null when the lines
        /// are (near) parallel.
        /// </summary>
        public static Point3d? LineLineIntersection(Point3d a1, Point3d a2, Point3d b1, Point3d b2)
        {
            double x1 = a1.X, y1 = a1.Y;
            double x2 = a2.X, y2 = a2.Y;
            double x3 = b1.X, y3 = b1.Y;
            double x4 = b2.X, y4 = b2.Y;

            // Cross product of the two directions; zero means parallel or coincident lines, which
            // have no single meeting point.
            double denom = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(denom) < Tolerance) return null;

            double a = x1 * y2 - y1 * x2;
            double c = x3 * y4 - y3 * x4;
            // Determinant form of the two-line intersection, e.g. x-axis with the line x=2 gives
            // (2,0). Z is always 0.
            double x = (a * (x3 - x4) - (x1 - x2) * c) / denom;
            double y = (a * (y3 - y4) - (y1 - y2) * c) / denom;
            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// Segment/segment intersection with parametric bounds; writes the
        /// intersection point into pt when the segments actually cross.
        /// </summary>
        public static bool SegmentIntersection(Point3d a1, Point3d a2, Point3d b1, Point3d b2, out Point3d pt)
        {
            pt = Point3d.Origin;
            var p = LineLineIntersection(a1, a2, b1, b2);
            if (p == null) return false;
            // The point must lie within both segments, not just on both infinite lines.
            if (OnSegment(a1, a2, p.Value) && OnSegment(b1, b2, p.Value))
            {
                pt = p.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Miter/corner point where two offsets meet at shared vertex b
        /// (a -> b -> c). Falls back to the simple corner offset when
        /// parallel/degenerate.
        /// </summary>
        public static Point3d MiterPoint(Point3d a, Point3d b, Point3d c, double dist)
        {
            var (s1, e1) = OffsetSegment(a, b, dist);
            var (s2, e2) = OffsetSegment(b, c, dist);
            var ip = LineLineIntersection(s1, e1, s2, e2);
            // For parallel legs the end of the first offset leg is the corner, since both offsets
            // meet there.
            return ip.HasValue ? ip.Value : e1;
        }

        /// <summary>Creates a lightweight 2D open/closed polyline through the given points.</summary>
        public static Polyline PolylineFromPoints(IEnumerable<Point2d> pts, bool closed = false)
        {
            var pl = new Polyline();
            int i = 0;
            // Bulge and widths of 0 make every segment straight with no width.
            foreach (var p in pts) pl.AddVertexAt(i++, p, 0.0, 0.0, 0.0);
            pl.Closed = closed;
            return pl;
        }

        /// <summary>Overload that accepts 3D points and projects onto XY.</summary>
        public static Polyline PolylineFromPoints(IEnumerable<Point3d> pts, bool closed = false)
        {
            var pl = new Polyline();
            int i = 0;
            // Z is discarded, so points at different elevations flatten onto the XY plane.
            foreach (var p in pts) pl.AddVertexAt(i++, new Point2d(p.X, p.Y), 0.0, 0.0, 0.0);
            pl.Closed = closed;
            return pl;
        }

        private static bool OnSegment(Point3d s, Point3d e, Point3d p)
        {
            var seg = e - s;
            double len2 = seg.DotProduct(seg);
            // A degenerate segment matches only points at its single location.
            if (len2 < Tolerance) return (p - s).Length < Tolerance;
            double t = (p - s).DotProduct(seg) / len2;
            // Small slack on t so intersections exactly at an end point still count.
            if (t < -1e-9 || t > 1.0 + 1e-9) return false;
            var closest = s + seg * t;
            return closest.DistanceTo(p) < 1e-6;
        }
    }
}

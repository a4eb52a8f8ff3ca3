/*
 * Supplies 2D distance and rectangle tests for the adjacency, clearance and placement checks,
 * ignoring Z throughout. RectCorners turns a center, size and rotation into four corners;
 * RectToPoint and RectGap measure rectangle distances through SegDist and SegSegDist; ParallelGap
 * and ParallelClose find parallel segments a small distance apart. Tolerances are fixed in the
 * code: 1e-6 for zero-length segments and 0.05 for the parallel test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // Pure-math 2D geometry shared by the adjacency / clearance / placement checks.
    internal static class PlacementGeometry
    {
        // Tangent direction of the wall nearest to a point (along-wall unit vector).
        internal static Vector3d WallDirAt(WallInfo w, Point3d at)
        {
            // X axis is the result when the centerline has no segment of usable length.
            double best = double.MaxValue; Vector3d dir = Vector3d.XAxis;
            for (int i = 0; i + 1 < w.Centerline.Count; i++)
            {
                var a = w.Centerline[i]; var b = w.Centerline[i + 1];
                if (a.DistanceTo(b) < 1e-6) continue;
                double d = SegDist(a, b, at);
                if (d < best) { best = d; dir = (b - a).GetNormal(); }
            }
            return dir;
        }

        // Rectangle corners for a w x d footprint at a center, rotated by rot (CCW).
        internal static Point3d[] RectCorners(Point3d c, double w, double d, double rot)
        {
            // Example: center (0,0), w 2000, d 900, rot 0 gives (-1000,-450), (1000,-450),
            // (1000,450), (-1000,450), counterclockwise from the bottom-left corner.
            Vector3d ux = new Vector3d(Math.Cos(rot), Math.Sin(rot), 0);
            Vector3d uy = new Vector3d(-Math.Sin(rot), Math.Cos(rot), 0);
            Vector3d hx = ux * (w / 2), hy = uy * (d / 2);
            return new[] { c - hx - hy, c + hx - hy, c + hx + hy, c - hx + hy };
        }

        internal static IEnumerable<Point3d> EdgeMids(Point3d[] rect)
        {
            // The modulo closes the ring, so the last midpoint lies on the edge from the final
            // corner back to the first.
            for (int i = 0; i < rect.Length; i++)
                yield return rect[i] + (rect[(i + 1) % rect.Length] - rect[i]) * 0.5;
        }

        // Minimum distance from a rectangle to a point — 0 when the point is
        // inside the rectangle.
        internal static double RectToPoint(Point3d[] rect, Point3d p)
        {
            if (RoomGeometry.Contains(rect, p)) return 0;
            double best = double.MaxValue;
            for (int i = 0; i < rect.Length; i++)
                best = Math.Min(best, SegDist(rect[i], rect[(i + 1) % rect.Length], p));
            return best;
        }

        /// <summary>
        /// Distance between two rectangles: 0 when a corner of either lies inside the other,
        /// otherwise the smallest distance over all edge pairs. Edges that cross with no corner
        /// inside give 0 through SegSegDist.
        /// </summary>
        internal static double RectGap(Point3d[] a, Point3d[] b)
        {
            if (a.Any(p => RoomGeometry.Contains(b, p)) || b.Any(p => RoomGeometry.Contains(a, p)))
                return 0;
            double best = double.MaxValue;
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                    best = Math.Min(best, SegSegDist(a[i], a[(i + 1) % a.Length], b[j], b[(j + 1) % b.Length]));
            return best;
        }

        internal static bool ParallelClose(Point3d a1, Point3d a2, Point3d b1, Point3d b2, double gapMax, double overlapMin)
        {
            // The -1 sentinel from ParallelGap fails gap >= 0, so non-parallel or non-overlapping
            // pairs are never close.
            double gap = ParallelGap(a1, a2, b1, b2, overlapMin);
            return gap >= 0 && gap <= gapMax;
        }

        // Perpendicular gap between two parallel segments with
        // overlapping spans; -1 when not parallel or no overlap.
        internal static double ParallelGap(Point3d a1, Point3d a2, Point3d b1, Point3d b2, double overlapMin)
        {
            Vector3d u = a2 - a1, v = b2 - b1;
            if (u.Length < 1e-6 || v.Length < 1e-6) return -1;
            Vector3d ud = u.GetNormal(), vd = v.GetNormal();
            // The cross product of the unit directions is the sine of the angle between them, so
            // up to about 2.9 degrees counts as parallel and opposite directions count too.
            if (Math.Abs(ud.X * vd.Y - ud.Y * vd.X) > 0.05) return -1;          // not parallel
            double span = u.Length;
            // b's endpoints are projected onto a's axis and clipped to a's span [0, span] to get
            // the shared run. Example: a (0,0)-(4000,0), b (0,500)-(4000,500) gives lo 0, hi 4000
            // and a gap of 500.
            double bb1 = (b1 - a1).DotProduct(ud), bb2 = (b2 - a1).DotProduct(ud);
            double lo = Math.Max(0, Math.Min(bb1, bb2)), hi = Math.Min(span, Math.Max(bb1, bb2));
            if (hi - lo < overlapMin) return -1;                                // no usable overlap
            Vector3d nrm = new Vector3d(-ud.Y, ud.X, 0);
            // The gap is measured from b1 only, so the result assumes the segments are parallel
            // within the tolerance above.
            return Math.Abs((b1 - a1).DotProduct(nrm));
        }

        // Point-to-segment distance (XY only).
        internal static double SegDist(Point3d a, Point3d b, Point3d q)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // t is the projection of q onto the segment as a fraction of its length. It is clamped
            // to the ends, and a near-zero segment is treated as point a. Example: a (0,0), b
            // (10,0), q (15,5) gives t 1.5, clamped to 1, so the distance is about 7.07.
            double t = len2 < 1e-9 ? 0 : ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double px = a.X + t * dx, py = a.Y + t * dy;
            return Math.Sqrt(Math.Pow(q.X - px, 2) + Math.Pow(q.Y - py, 2));
        }

        internal static double SegSegDist(Point3d a1, Point3d a2, Point3d b1, Point3d b2)
        {
            if (SegsCross(a1, a2, b1, b2)) return 0;
            // Without a proper crossing, the nearest points of two 2D segments include an endpoint
            // of one, so the four endpoint-to-segment distances are enough.
            return Math.Min(Math.Min(SegDist(a1, a2, b1), SegDist(a1, a2, b2)),
                            Math.Min(SegDist(b1, b2, a1), SegDist(b1, b2, a2)));
        }

        private static bool SegsCross(Point3d a1, Point3d a2, Point3d b1, Point3d b2)
        {
            double d1 = Cross2(b1, b2, a1), d2 = Cross2(b1, b2, a2);
            double d3 = Cross2(a1, a2, b1), d4 = Cross2(a1, a2, b2);
            // Strict signs make touching or collinear segments not count as crossing; those cases
            // still give 0 through the endpoint distances.
            return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
        }

        private static double Cross2(Point3d o, Point3d a, Point3d b)
        {
            // Z component of (a-o)×(b-o): positive when b lies left of the direction o→a, and zero
            // when collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}

using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // 2-D (XY) helpers for room boundaries — the boundary polygon's XY, Z ignored.
    public static class RoomGeometry
    {
        // Unsigned area of a (possibly open) XY polygon, shoelace formula.
        public static double Area(IList<Point3d> p)
        {
            // Fewer than three points has no area; the closing edge from the last point back to
            // the first is always included.
            if (p == null || p.Count < 3) return 0;
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            // Abs makes the result independent of the vertex winding order.
            return Math.Abs(s) * 0.5;
        }

        // Area-weighted centroid of an XY polygon (Z = 0).
        public static Point3d Centroid(IList<Point3d> p)
        {
            if (p == null || p.Count == 0) return Point3d.Origin;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                Point3d p0 = p[i], p1 = p[(i + 1) % p.Count];
                double cross = p0.X * p1.Y - p1.X * p0.Y;
                a += cross;
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;
            }
            // A near-zero signed area, as with collinear points, would divide by about zero, so
            // the vertex average is used instead.
            if (Math.Abs(a) < 1e-6)
            {
                // Degenerate — fall back to vertex average.
                double sx = 0, sy = 0;
                foreach (Point3d pt in p) { sx += pt.X; sy += pt.Y; }
                return new Point3d(sx / p.Count, sy / p.Count, 0);
            }
            a *= 0.5;
            // With the accumulated sum halved, dividing by 6A gives the centroid; e.g. the square
            // (0,0),(2,0),(2,2),(0,2) gives (1,1).
            return new Point3d(cx / (6 * a), cy / (6 * a), 0);
        }

        // Ray-cast point-in-polygon (XY).
        public static bool Contains(IList<Point3d> p, Point3d q)
        {
            if (p == null || p.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                // An edge is counted only when it straddles q's Y, which also rules out horizontal
                // edges, so the division below never divides by zero.
                if ((p[i].Y > q.Y) != (p[j].Y > q.Y))
                {
                    double x = (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X;
                    // Each edge crossing to the right of q flips the state, so an odd number of
                    // crossings means q is inside.
                    if (q.X < x) inside = !inside;
                }
            }
            return inside;
        }

        // Distance from a point to the nearest edge of an XY polygon (open or closed).
        public static double DistanceToEdges(IList<Point3d> p, Point3d q)
        {
            // One point has no edge; MaxValue means no edge is near.
            if (p == null || p.Count < 2) return double.MaxValue;
            double best = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
            {
                // The wrap-around always adds the closing edge, so an open polyline is measured as
                // if it were closed.
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                best = Math.Min(best, SegDist(a, b, q));
            }
            return best;
        }

        private static double SegDist(Point3d a, Point3d b, Point3d q)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A zero-length segment is measured to its start point; t is then clamped so
            // projections past an end snap to that end.
            double t = len2 < 1e-9 ? 0 : ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double cx = a.X + t * dx, cy = a.Y + t * dy;
            return Math.Sqrt((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy));
        }
    }

    // A structured room — boundary polygon + metadata + the linked door ids.
    // Persisted by RoomStore.
    public sealed class RoomRecord
    {
        public Guid Id;                              // stable record key, assigned on creation
        public string Name = "";
        public string Building = "";
        public string Type = "";
        public double Area => RoomGeometry.Area(Boundary);
        public System.Collections.Generic.List<Point3d> Boundary = new System.Collections.Generic.List<Point3d>();
        public System.Collections.Generic.List<Guid> Doors = new System.Collections.Generic.List<Guid>();
        public bool Contains(Point3d p) => RoomGeometry.Contains(Boundary, p);
        /// <summary>
        /// Kept in the coordinates of the file the record is stored in, so a room stored in a floor
        /// file has its seed shifted by the floor offset.
        /// </summary>
        public Point3d Seed;         // the original pick point, for re-deriving
        public bool HasTag;          // an area tag is drawn for this room
        public Point3d TagLoc;       // where that tag sits
    }
}

using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>Resolves a door's hinge side and swing direction.</summary>
    internal static class DoorSwing
    {
        /// <summary>Resolve a door's hinge side (bit 0: hinge at the +along
        /// jamb) and swing side (bit 1: swings to the -across side), hints
        /// first:
        ///
        /// 1. The swing hint's side of the opening decides the swing; the
        ///    hinge hint's nearer jamb decides the hinge.
        /// 2. Without a swing hint, the side facing the room(s) decides.
        /// 3. Without a hinge hint, the jamb nearer a perpendicular wall
        ///    corner carries the hinge.</summary>
        internal static int Resolve(
            Point3d center, Vector3d along, Vector3d across, double width,
            Point3d? swingHint, Point3d? hingeHint,
            IEnumerable<IList<Point3d>> rooms,
            IEnumerable<Point3d> perpCorners = null)
        {
            along = Flat(along);
            // A degenerate direction falls back to the X axis, and a degenerate across to its left
            // perpendicular.
            if (along.Length < 1e-9) along = Vector3d.XAxis;
            along = along.GetNormal();
            across = Flat(across);
            if (across.Length < 1e-9) across = new Vector3d(-along.Y, along.X, 0);
            across = across.GetNormal();

            // Width is floored at 1 so the two jambs never coincide.
            double half = System.Math.Max(width, 1) / 2;
            Point3d jambA = center - along * half, jambB = center + along * half;

            int swingSide = 0;
            if (swingHint.HasValue)
            {
                Point3d mid = swingHint.Value;
                // A hint lying on the opening line gives sign 0 and falls through to the room
                // test.
                swingSide = System.Math.Sign(Flat(mid - center).DotProduct(across));
            }
            if (swingSide == 0) swingSide = InteriorSide(center, across, width, rooms);
            bool opensNeg = swingSide < 0;
            bool hingeB;
            if (hingeHint.HasValue)
            {
                Point3d h = hingeHint.Value;
                hingeB = h.DistanceTo(jambB) < h.DistanceTo(jambA);
            }
            else hingeB = HingeAtB(jambA, jambB, perpCorners);
            // Bit 0: hinge at jambB; bit 1: opens toward -across. For example, 3 means hinge at B,
            // swinging to -across.
            return (hingeB ? 1 : 0) | (opensNeg ? 2 : 0);
        }

        /// <summary>+1 if the +across side is the room side.
        /// Containment first: the larger room containing a probe point wins;
        /// when neither probe point is inside any room, the side facing the
        /// mean room centroid decides.</summary>
        private static int InteriorSide(
            Point3d center, Vector3d across, double width,
            IEnumerable<IList<Point3d>> rooms)
        {
            // The probe sits well past the wall, e.g. a 900 mm width gives 0.75*900+300 = 975
            // along across on each side.
            double probe = System.Math.Max(width, 300) * 0.75 + 300.0;
            Point3d plus = center + across * probe, minus = center - across * probe;
            double areaPlus = 0, areaMinus = 0;
            List<IList<Point3d>> pool = (rooms ?? System.Linq.Enumerable.Empty<IList<Point3d>>())
                .Where(r => r != null && r.Count >= 3).ToList();
            foreach (var room in pool)
            {
                double area = RoomGeometry.Area(room);
                if (RoomGeometry.Contains(room, plus))
                    areaPlus = System.Math.Max(areaPlus, area);
                if (RoomGeometry.Contains(room, minus))
                    areaMinus = System.Math.Max(areaMinus, area);
            }
            // The side inside the larger containing room wins; a tie goes to +across.
            if (areaPlus > 0 || areaMinus > 0) return areaPlus >= areaMinus ? 1 : -1;
            if (pool.Count > 0)
            {
                double sx = 0, sy = 0;
                foreach (var room in pool)
                {
                    Point3d c = RoomGeometry.Centroid(room);
                    sx += c.X; sy += c.Y;
                }
                Point3d cen = new Point3d(sx / pool.Count, sy / pool.Count, 0);
                double tPlus = Flat(cen - center).DotProduct(across);
                return tPlus >= 0 ? 1 : -1;
            }
            return 1;  // no rooms known: default to the +across face
        }

        private static bool HingeAtB(Point3d jambA, Point3d jambB,
                                     IEnumerable<Point3d> perpCorners)
        {
            double dA = double.MaxValue, dB = double.MaxValue;
            foreach (var c in perpCorners ?? System.Linq.Enumerable.Empty<Point3d>())
            {
                dA = System.Math.Min(dA, c.DistanceTo(jambA));
                dB = System.Math.Min(dB, c.DistanceTo(jambB));
            }
            // No corners given: the hinge stays at jamb A.
            if (dA == double.MaxValue) return false;  // default: hinge at A
            return dB < dA;
        }

        private static Vector3d Flat(Vector3d v) { return new Vector3d(v.X, v.Y, 0); }
    }
}

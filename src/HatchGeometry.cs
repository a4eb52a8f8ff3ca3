using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>Hatches from a boundary given as points, or from the wall loop around a point, on
    /// the hatch layer. Each returns how many hatches it made.</summary>
    public static class HatchGeometry
    {
        public static int Hatch(Transaction tr, Database db, List<Point3d> boundary, string pattern, double scale, int color) =>
            Hatch(tr, db, boundary.Select(p => new Point2d(p.X, p.Y)).ToArray(), pattern, scale, color);

        public static int Hatch(Transaction tr, Database db, Point2d[] loop, string pattern, double scale, int color)
        {
            if (loop == null || loop.Length < 3) return 0;
            var pl = new Polyline { Closed = true };
            for (int i = 0; i < loop.Length; i++) pl.AddVertexAt(i, loop[i], 0, 0, 0);
            using (pl) return Hatching.HatchBounds(tr, db, new DBObjectCollection { pl }, pattern, scale, 0, color);
        }

        /// <summary>The enclosed wall loop around the point (inset to the inner faces), hatched.</summary>
        public static int HatchLoopHostAt(Transaction tr, Database db, Point3d pick, string pattern, double scale, int color)
        {
            var loop = RoomDetect.FaceAt(tr, db, pick);
            return loop == null ? 0 : Hatch(tr, db, loop, pattern, scale, color);
        }
    }
}

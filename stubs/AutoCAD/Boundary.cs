// Part of the AutoCAD stand-in: Editor.TraceBoundary. It finds the smallest closed curve of model space
// (closed polyline, circle) around the seed point and hands back a copy of it; it does not build
// boundaries out of crossing open lines as AutoCAD's BOUNDARY does.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcStub
{
    internal static class Boundary
    {
        internal static DBObjectCollection Trace(Database db, Point3d seed)
        {
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            Curve best = null;
            foreach (ObjectId id in ms)
            {
                if (!(id.Target is Curve c) || !c.Closed) continue;
                if (!Inside(c.Sample(), seed)) continue;
                if (best == null || c.Area < best.Area) best = c;
            }
            var r = new DBObjectCollection();
            if (best != null) r.Add((DBObject)best.Clone());
            return r;
        }

        internal static bool Inside(List<Point3d> poly, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }
    }
}

using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The ADOPT fixture as source shapes: the single-line sample drawn double-line, as CCADOPTTEST
    /// draws it — each centerline as its two faces (the four outer runs 230 thick, the rest 115) on
    /// A-WALL, the door arcs on DOOR, the labels on TEXT, the dimensions on DIM, a 300 square
    /// column on S-COL and one never-seen block on MISC.
    /// </summary>
    internal static class AdoptSample
    {
        internal static List<SourceShape> Shapes(Point3d basePt)
        {
            var shapes = new List<SourceShape>();
            int run = 0;
            foreach (var s in SingleLineSample.Shapes(basePt))
            {
                switch (s.Kind)
                {
                    case "line":
                        double off = (run++ < SingleLineSample.OuterLineCount ? 230.0 : 115.0) / 2;
                        Vector3d u = (s.Pts[1] - s.Pts[0]).GetNormal(), n = new Vector3d(-u.Y, u.X, 0) * off;
                        foreach (var side in new[] { ("a", n), ("b", -n) })
                            shapes.Add(new SourceShape { Id = s.Id + side.Item1, Kind = "line", Layer = "A-WALL",
                                Pts = { s.Pts[0] + side.Item2, s.Pts[1] + side.Item2 }, Anchor = s.Pts[0] + side.Item2 });
                        continue;
                    case "arc": s.Layer = "DOOR"; break;
                    case "text": s.Layer = "TEXT"; break;
                    default: s.Layer = "DIM"; break;
                }
                shapes.Add(s);
            }
            Point3d P(double x, double y) => new Point3d(basePt.X + x, basePt.Y + y, 0);
            shapes.Add(new SourceShape { Id = "col1", Kind = "polyline", Layer = "S-COL", Closed = true,
                Pts = { P(3850, 3850), P(4150, 3850), P(4150, 4150), P(3850, 4150) }, Anchor = P(3850, 3850) });
            shapes.Add(new SourceShape { Id = "blk1", Kind = "block", Layer = "MISC", Text = "MYSTERY-01",
                Pts = { P(8000, 6500) }, Anchor = P(8000, 6500) });
            return shapes;
        }
    }
}

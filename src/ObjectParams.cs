using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// What a type draws from, in the symbol's own block: the origin is the opening's centre on
    /// the wall axis, +X runs along the wall and +Y across it to the wall's left. Doors and
    /// windows read the opening and wall values; stairs get their flight values through
    /// StairRecord.ApplyTo.
    /// </summary>
    public sealed class ObjectParams
    {
        public double Width;          // opening width (stair width for stairs)
        public double WallWidth;      // host wall thickness
        /// <summary>Hand bits, as the edit dialog lists them: bit 0 hinges on jamb B (+X) rather than A,
        /// bit 1 opens to the far side (the wall's right, -Y) rather than the near one.</summary>
        public int Hand;
        public int Risers, Flight1Risers, Flight2Risers;
        public double Riser, Going, Height;

        public ObjectParams() { }

        public ObjectParams(double width, double wallWidth, int hand)
        {
            Width = width; WallWidth = wallWidth; Hand = hand;
        }

        public double Half => Width / 2.0;
        public double HalfWall => WallWidth / 2.0;
        public bool HingeB => (Hand & 1) != 0;
        /// <summary>+1 when the leaf swings to the wall's left (near) side, -1 to its right (far).</summary>
        public int Side => (Hand & 2) != 0 ? -1 : 1;
        public Point3d Center => Point3d.Origin;
        public Point3d JambA => At(-Half, 0);
        public Point3d JambB => At(Half, 0);
        public Point3d Hinge => HingeB ? JambB : JambA;
        public Point3d FreeJamb => HingeB ? JambA : JambB;

        /// <summary>A point at <paramref name="along"/> the wall and <paramref name="across"/> it.</summary>
        public Point3d At(double along, double across) => new Point3d(along, across, 0);
    }

    /// <summary>Plan-symbol primitives the door, window and stair types draw with, into the symbol's block.</summary>
    public static class Sym
    {
        /// <summary>The wall's two face lines carried across the opening (sill lines).</summary>
        public static void Faces(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Line(p, tr, ms, p.At(-p.Half, -p.HalfWall), p.At(p.Half, -p.HalfWall));
            Line(p, tr, ms, p.At(-p.Half, p.HalfWall), p.At(p.Half, p.HalfWall));
        }

        /// <summary>The glass: two close lines either side of the axis.</summary>
        public static void Glazing(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            double g = p.WallWidth * 0.05;
            Line(p, tr, ms, p.At(-p.Half, -g), p.At(p.Half, -g));
            Line(p, tr, ms, p.At(-p.Half, g), p.At(p.Half, g));
        }

        /// <summary>The two jamb lines across the wall at the opening's ends.</summary>
        public static void Jambs(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Line(p, tr, ms, p.At(-p.Half, -p.HalfWall), p.At(-p.Half, p.HalfWall));
            Line(p, tr, ms, p.At(p.Half, -p.HalfWall), p.At(p.Half, p.HalfWall));
        }

        /// <summary>A leaf standing open at 90° from the hinge on the swing-side face, and its
        /// quarter swing arc back to the free jamb.</summary>
        public static void Leaf(ObjectParams p, Transaction tr, BlockTableRecord ms, Point3d hinge, Point3d free, double width)
        {
            var face = new Vector3d(0, p.Side * p.HalfWall, 0);
            Point3d b = hinge + face, tip = b + new Vector3d(0, p.Side * width, 0), shut = b + (free - hinge).GetNormal() * width;
            Line(p, tr, ms, b, tip);
            double a1 = Math.Atan2(tip.Y - b.Y, tip.X - b.X), a2 = Math.Atan2(shut.Y - b.Y, shut.X - b.X);
            // an arc runs counter-clockwise from its start angle, so start at whichever end makes
            // the sweep the quarter turn rather than three quarters
            double sweep = Norm(a2 - a1);
            var arc = sweep <= Math.PI
                ? new Arc(b, width, Norm(a1), Norm(a2))
                : new Arc(b, width, Norm(a2), Norm(a1));
            Add(tr, ms, arc);
        }

        public static void Line(ObjectParams p, Transaction tr, BlockTableRecord ms, Point3d a, Point3d b) =>
            Add(tr, ms, new Line(a, b));

        /// <summary>A closed rectangle given by its along (x) and across (y) bounds.</summary>
        public static void Rect(ObjectParams p, Transaction tr, BlockTableRecord ms, double x0, double x1, double y0, double y1)
        {
            var pl = Pl((x0, y0), (x1, y0), (x1, y1), (x0, y1));
            pl.Closed = true;
            Add(tr, ms, pl);
        }

        /// <summary>An open polyline through (along, across) points.</summary>
        public static void Poly(ObjectParams p, Transaction tr, BlockTableRecord ms, params (double, double)[] pts) =>
            Add(tr, ms, Pl(pts));

        private static Polyline Pl(params (double, double)[] pts)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i].Item1, pts[i].Item2), 0, 0, 0);
            return pl;
        }

        private static double Norm(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        private static void Add(Transaction tr, BlockTableRecord ms, Entity e)
        {
            // layer 0 inside the symbol block, so the parts take the reference's layer
            e.Layer = "0";
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
    }
}

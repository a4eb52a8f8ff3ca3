/*
 * Defines a component type whose plan graphic is drawn by a delegate over an abstract pen, so one
 * drawing routine can create AutoCAD entities or feed any other pen. ComponentPen offers
 * primitives in coordinates centred on the footprint. AcadPen turns each primitive into an entity
 * appended to a block table record inside the caller's transaction. ProceduralComponent stores the
 * delegate and hands it a new AcadPen on Draw, or any pen on Paint, while Components maps a
 * footprint's corners to world points for a placement.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix {
    /// <summary>
    /// Width runs along local x and depth along local y, in drawing units; the pens and
    /// FootprintCorners both read it that way.
    /// </summary>
    public readonly struct Footprint {
        public double Width { get; }
        public double Depth { get; }
        public Footprint(double width, double depth) { Width = width; Depth = depth; }
        public double Area => Width * Depth;
    }

    /// <summary>Drawing primitives a component's graphic is built from, centred on its footprint.</summary>
    public abstract class ComponentPen {
        public abstract void Line(double x0, double y0, double x1, double y1);
        public abstract void Circle(double cx, double cy, double r);
        public abstract void Arc(double cx, double cy, double r, double a0, double a1);
        /// <summary>Axis aligned ellipse from the centre point.</summary>
        public abstract void Oval(double cx, double cy, double rx, double ry);
        public abstract void Poly(bool closed, params (double X, double Y)[] pts);

        public double W { get; }
        public double D { get; }
        /// <summary>
        /// Half sizes let graphics be written about the origin: a 1000 by 500 footprint spans x
        /// from -500 to 500 and y from -250 to 250.
        /// </summary>
        public double HW => W / 2;
        public double HD => D / 2;

        /// <summary>Corner to corner rectangle, drawn as a closed polyline by default.</summary>
        public virtual void Rect(double x0, double y0, double x1, double y1) =>
            Poly(true, (x0, y0), (x1, y0), (x1, y1), (x0, y1));

        protected ComponentPen(Footprint f) { W = f.Width; D = f.Depth; }

        /// <summary>Outline of the footprint.</summary>
        public void Outline() => Rect(-HW, -HD, HW, HD);

        /// <summary>Outline of the footprint inset by a margin.</summary>
        public void InsetRect(double m) => Rect(-HW + m, -HD + m, HW - m, HD - m);
    }

    /// <summary>Strokes straight into the given block table record on layer 0.</summary>
    public sealed class AcadPen : ComponentPen {
        private readonly Transaction tr;
        private readonly BlockTableRecord btr;

        public AcadPen(Transaction tr, BlockTableRecord btr, Footprint f) : base(f) { this.tr = tr; this.btr = btr; }

        /// <summary>
        /// Every entity goes on layer 0 before being appended. AddNewlyCreatedDBObject follows
        /// AppendEntity so the transaction owns the new object and commits or rolls it back with
        /// the rest.
        /// </summary>
        private void Add(Entity e) {
            e.Layer = "0";
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        public override void Line(double x0, double y0, double x1, double y1) =>
            Add(new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));

        public override void Rect(double x0, double y0, double x1, double y1) {
            var p = new Polyline();
            p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            p.Closed = true;
            Add(p);
        }

        /// <summary>
        /// Zero or negative radii draw nothing instead of reaching the entity constructor.
        /// </summary>
        public override void Circle(double cx, double cy, double r) {
            if (r > 0) Add(new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, r));
        }

        /// <summary>
        /// Angles are in radians, and the arc runs counterclockwise from a0 to a1, as AutoCAD arcs
        /// do.
        /// </summary>
        public override void Arc(double cx, double cy, double r, double a0, double a1) {
            if (r > 0) Add(new Arc(new Point3d(cx, cy, 0), r, a0, a1));
        }

        public override void Oval(double cx, double cy, double rx, double ry) {
            if (rx <= 0 || ry <= 0) return;
            // An AutoCAD ellipse takes a major axis vector and a minor to major ratio, so the
            // larger radius picks the axis. For rx 400 and ry 250, the major axis is 400 along X
            // and the ratio is 0.625.
            double majR = Math.Max(rx, ry), minR = Math.Min(rx, ry);
            var majorAxis = (rx >= ry ? Vector3d.XAxis : Vector3d.YAxis) * majR;
            Add(new Ellipse(new Point3d(cx, cy, 0), Vector3d.ZAxis, majorAxis, minR / majR, 0, 2 * Math.PI));
        }

        public override void Poly(bool closed, params (double X, double Y)[] pts) {
            var p = new Polyline();
            for (int i = 0; i < pts.Length; i++) p.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            p.Closed = closed;
            Add(p);
        }
    }

    /// <summary>A type whose graphic is drawn by code, runnable by any host.</summary>
    public sealed class ProceduralComponent : IComponentType {
        public const string ProcKey = "procedural";

        public string Family { get; }
        /// <summary>
        /// Every procedural type reports the same key, so Family and Display are what tell them
        /// apart.
        /// </summary>
        public string Key => ProcKey;
        public string Display { get; }
        public string Role => Family;
        public Footprint Footprint { get; }
        public PlacementHint Hint { get; }
        public bool IsPreset => false;
        /// <summary>Layer assigned to the component.</summary>
        public string FurnitureLayer { get; }

        private readonly Action<ComponentPen> draw;

        public ProceduralComponent(string family, string display, double width, double depth, PlacementHint hint,
            string layer, Action<ComponentPen> draw) {
            Family = family; Display = display; Footprint = new Footprint(width, depth); Hint = hint;
            FurnitureLayer = layer; this.draw = draw;
        }

        /// <summary>
        /// A new AcadPen is made for each call and bound to the caller's transaction and record, so
        /// drawing needs an open transaction with ms open for write.
        /// </summary>
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms) =>
            draw(new AcadPen(tr, ms, Footprint));

        /// <summary>Draws with any pen, no open transaction needed.</summary>
        public void Paint(ComponentPen pen) => draw(pen);
    }

    public static class Components {
        public const string DefaultLayer = "A-FURN";
        public static bool Is(IObjectType t) => t is IComponentType;

        /// <summary>Footprint corners in plan at a position and rotation, drawn at a world scale.</summary>
        public static Point3d[] FootprintCorners(IComponentType t, Point3d pos, double rot, double scale = 1) {
            // A non positive scale falls back to 1. The corners are rotated by rot radians about
            // pos, in order from the local bottom left. For example, width 1000, depth 500 and rot
            // pi/2 at the origin give (250,-500), (250,500), (-250,500) and (-250,-500).
            if (scale <= 0) scale = 1;
            double hw = t.Footprint.Width * scale / 2, hd = t.Footprint.Depth * scale / 2;
            double c = Math.Cos(rot), s = Math.Sin(rot);
            Point3d Map(double x, double y) => new Point3d(pos.X + x * c - y * s, pos.Y + x * s + y * c, 0);
            return new[] { Map(-hw, -hd), Map(hw, -hd), Map(hw, hd), Map(-hw, hd) };
        }
    }
}

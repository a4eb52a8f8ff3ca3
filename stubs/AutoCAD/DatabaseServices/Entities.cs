// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): entities with the geometry
// queries FentaLix calls, computed for real.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "no extents");
            return new Extents3d(new Point3d(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), new Point3d(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)));
        }
        public void AddExtents(Extents3d e) => this = Of(new[] { MinPoint, MaxPoint, e.MinPoint, e.MaxPoint });
        public void AddPoint(Point3d p) => this = Of(new[] { MinPoint, MaxPoint, p });
    }

    public abstract class Entity : DBObject
    {
        string layer = "0";
        int colorIndex = 256;
        string linetype = "ByLayer";
        double linetypeScale = 1.0;
        bool visible = true;

        public string Layer
        {
            get => layer;
            set
            {
                var d = db ?? HostApplicationServices.WorkingDatabase;
                if (d != null && !d.LayerTableId.IsNull && !((LayerTable)d.LayerTableId.Target).Has(value))
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound, "layer not found: " + value);
                layer = value;
            }
        }
        public ObjectId LayerId
        {
            get { var d = db ?? HostApplicationServices.WorkingDatabase; var t = (LayerTable)d.LayerTableId.Target; return t.Has(layer) ? t[layer] : ObjectId.Null; }
            set => layer = ((LayerTableRecord)value.Target).Name;
        }
        public int ColorIndex { get => colorIndex; set => colorIndex = value; }
        public Color Color { get => Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex); set => colorIndex = value.ColorIndex; }
        public string Linetype { get => linetype; set => linetype = value; }
        public double LinetypeScale { get => linetypeScale; set => linetypeScale = value; }
        public bool Visible { get => visible; set => visible = value; }
        public ObjectId BlockId => ownerId;

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database sourceDatabase)
        {
            if (sourceDatabase == null) return;
            layer = ((LayerTableRecord)sourceDatabase.Clayer.Target).Name;
            // The colour, linetype and linetype scale are reset to ByLayer, ByLayer and 1 in this
            // stub. AutoCAD's SetDatabaseDefaults takes them, like the layer, from the database's
            // current settings.
            colorIndex = 256; linetype = "ByLayer"; linetypeScale = 1.0;
        }

        internal bool OnLockedLayer()
        {
            if (db == null) return false;
            var t = (LayerTable)db.LayerTableId.Target;
            return t.Has(layer) && ((LayerTableRecord)t[layer].Target).IsLocked;
        }

        /// <summary>Points whose bounding box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();
        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());

        /// <summary>
        /// A type without its own override throws here, as Viewport does. In AutoCAD, viewports and
        /// the other entities can be transformed.
        /// </summary>
        public virtual void TransformBy(Matrix3d m) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed");
        public Entity GetTransformedCopy(Matrix3d m) { var c = (Entity)Clone(); c.TransformBy(m); return c; }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual bool Closed { get => false; set { } }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        public Curve3d GetGeCurve() => new ParametricCurve3d(GetPointAtParameter, StartParam, EndParam);

        /// <summary>Fine sampling used by the length, area, extents and closest-point queries of curved entities.</summary>
        internal virtual List<Point3d> Sample()
        {
            // Curves without an exact override get their length, area, extents and closest point
            // from these 257 sampled points, so those results are approximate here, where AutoCAD
            // computes them exactly.
            var l = new List<Point3d>(); int n = 256;
            for (int i = 0; i <= n; i++) l.Add(GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n));
            return l;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Sample();
        public virtual double Length => Len(Sample());
        internal static double Len(List<Point3d> p) { double s = 0; for (int i = 1; i < p.Count; i++) s += p[i - 1].DistanceTo(p[i]); return s; }
        public virtual double Area
        {
            get
            {
                var p = Sample(); double a = 0;
                for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; }
                return Math.Abs(a) / 2;
            }
        }
        /// <summary>
        /// The extend flag is ignored and the result stays on the sampled curve. AutoCAD, given
        /// true, also searches the curve's extension.
        /// </summary>
        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var p = Sample(); Point3d best = p[0]; double bd = double.MaxValue;
            for (int i = 1; i < p.Count; i++)
            {
                var c = ClosestOnSegment(p[i - 1], p[i], givenPoint);
                double d = c.DistanceTo(givenPoint);
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }
        internal static Point3d ClosestOnSegment(Point3d a, Point3d b, Point3d p)
        {
            var ab = b - a; double l2 = ab.DotProduct(ab);
            if (l2 == 0) return a;
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
            return a + ab * t;
        }
    }

    public class Line : Curve
    {
        Point3d start, end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }
        public override Point3d StartPoint { get => start; set => start = value; }
        public override Point3d EndPoint { get => end; set => end = value; }
        public override double EndParam => start.DistanceTo(end);
        public override double Length => start.DistanceTo(end);
        public Vector3d Delta => end - start;
        public double Angle { get { double a = Math.Atan2(end.Y - start.Y, end.X - start.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public override Point3d GetPointAtParameter(double value) => Length == 0 ? start : start + (end - start) * (value / Length);
        internal override List<Point3d> Sample() => new List<Point3d> { start, end };
        public override Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            if (!extend) return ClosestOnSegment(start, end, p);
            var ab = end - start; double l2 = ab.DotProduct(ab);
            return l2 == 0 ? start : start + ab * ((p - start).DotProduct(ab) / l2);
        }
        public override void TransformBy(Matrix3d m) { start = start.TransformBy(m); end = end.TransformBy(m); }
    }

    public class Circle : Curve
    {
        Point3d center; Vector3d normal = Vector3d.ZAxis; double radius;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { this.center = center; this.normal = normal; this.radius = radius; }
        public Point3d Center { get => center; set => center = value; }
        public double Radius { get => radius; set => radius = value; }
        public Vector3d Normal => normal;
        public override bool Closed { get => true; set { } }
        public override double EndParam => 2 * Math.PI;
        public override double Length => 2 * Math.PI * radius;
        public override double Area => Math.PI * radius * radius;
        public double Diameter => 2 * radius;
        /// <summary>
        /// The normal is ignored: points always lie in a plane parallel to XY. AutoCAD places the
        /// circle in the plane of its normal.
        /// </summary>
        public override Point3d GetPointAtParameter(double v) => new Point3d(center.X + radius * Math.Cos(v), center.Y + radius * Math.Sin(v), center.Z);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { new Point3d(center.X - radius, center.Y - radius, center.Z), new Point3d(center.X + radius, center.Y + radius, center.Z) };
        public override void TransformBy(Matrix3d m) { var e = (center + Vector3d.XAxis * radius).TransformBy(m); center = center.TransformBy(m); radius = center.DistanceTo(e); }
    }

    public class Arc : Curve
    {
        Point3d center; double radius, startAngle, endAngle;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { this.center = center; this.radius = radius; this.startAngle = Norm(startAngle); this.endAngle = Norm(endAngle); }
        static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public Point3d Center { get => center; set => center = value; }
        public double Radius { get => radius; set => radius = value; }
        public double StartAngle { get => startAngle; set => startAngle = Norm(value); }
        public double EndAngle { get => endAngle; set => endAngle = Norm(value); }
        public double TotalAngle { get { double t = endAngle - startAngle; return t <= 0 ? t + 2 * Math.PI : t; } }
        public override double StartParam => startAngle;
        public override double EndParam => startAngle + TotalAngle;
        public override double Length => radius * TotalAngle;
        public override Point3d GetPointAtParameter(double v) => new Point3d(center.X + radius * Math.Cos(v), center.Y + radius * Math.Sin(v), center.Z);
        public override void TransformBy(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m); center = center.TransformBy(m);
            radius = center.DistanceTo(s); startAngle = Norm(Math.Atan2(s.Y - center.Y, s.X - center.X)); endAngle = Norm(Math.Atan2(e.Y - center.Y, e.X - center.X));
        }
    }

    public class Ellipse : Curve
    {
        Point3d center; Vector3d normal = Vector3d.ZAxis, major = Vector3d.XAxis; double ratio = 1, startAngle, endAngle = 2 * Math.PI;
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { this.center = center; normal = unitNormal; major = majorAxis; ratio = radiusRatio; this.startAngle = startAngle; this.endAngle = endAngle == startAngle ? startAngle + 2 * Math.PI : endAngle; }
        public Point3d Center => center;
        public Vector3d MajorAxis => major;
        public Vector3d MinorAxis => normal.CrossProduct(major) * ratio;
        public double RadiusRatio => ratio;
        public override bool Closed { get => Math.Abs(endAngle - startAngle - 2 * Math.PI) < 1e-9; set { } }
        /// <summary>
        /// The start and end angles serve directly as parameters here. AutoCAD's ellipse derives
        /// its parameters from those angles, so the two differ unless the radius ratio is 1.
        /// </summary>
        public override double StartParam => startAngle;
        public override double EndParam => endAngle;
        public override Point3d GetPointAtParameter(double v) => center + major * Math.Cos(v) + MinorAxis * Math.Sin(v);
        public override void TransformBy(Matrix3d m) { var mj = (center + major).TransformBy(m); var mn = (center + MinorAxis).TransformBy(m); center = center.TransformBy(m); major = mj - center; ratio = (mn - center).Length / major.Length; }
    }

    public class Polyline : Curve
    {
        internal List<Vertex> verts = new List<Vertex>();
        bool closed; double elevation; Vector3d normal = Vector3d.ZAxis; double constantWidth;

        internal class Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }

        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => verts.Count;
        public override bool Closed { get => closed; set => closed = value; }
        public double Elevation { get => elevation; set => elevation = value; }
        public Vector3d Normal { get => normal; set => normal = value; }
        public double ConstantWidth { get => constantWidth; set { constantWidth = value; foreach (var v in verts) v.StartWidth = v.EndWidth = value; } }
        public bool HasBulges => verts.Any(v => v.Bulge != 0);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > verts.Count) throw new Runtime.Exception(ErrorStatus.InvalidInput, "vertex index out of range");
            verts.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }
        public void RemoveVertexAt(int index) { Check(index); verts.RemoveAt(index); }
        public void SetPointAt(int index, Point2d pt) { Check(index); verts[index].P = pt; }
        public void SetBulgeAt(int index, double bulge) { Check(index); verts[index].Bulge = bulge; }
        public double GetBulgeAt(int index) { Check(index); return verts[index].Bulge; }
        public Point2d GetPoint2dAt(int index) { Check(index); return verts[index].P; }
        /// <summary>
        /// Vertices are read as world X and Y with the elevation as Z, and Normal is never used.
        /// AutoCAD takes them in the coordinate system of the polyline's normal.
        /// </summary>
        public Point3d GetPoint3dAt(int value) { Check(value); return new Point3d(verts[value].P.X, verts[value].P.Y, elevation); }
        void Check(int i) { if (i < 0 || i >= verts.Count) throw new Runtime.Exception(ErrorStatus.InvalidInput, "vertex index out of range"); }

        int Segments => verts.Count < 2 ? 0 : (closed ? verts.Count : verts.Count - 1);
        public override double EndParam => Segments;
        public override Point3d StartPoint { get => verts.Count == 0 ? Point3d.Origin : GetPoint3dAt(0); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint { get => verts.Count == 0 ? Point3d.Origin : (closed ? GetPoint3dAt(0) : GetPoint3dAt(verts.Count - 1)); set => SetPointAt(verts.Count - 1, new Point2d(value.X, value.Y)); }

        /// <summary>Point at a parameter: the integer part picks the segment, a bulge makes it an arc.</summary>
        public override Point3d GetPointAtParameter(double value)
        {
            if (verts.Count == 0) return Point3d.Origin;
            int n = Segments;
            if (n == 0) return GetPoint3dAt(0);
            int i = (int)Math.Floor(value); if (i >= n) i = n - 1; if (i < 0) i = 0;
            double t = value - i;
            var a = verts[i].P; var b = verts[(i + 1) % verts.Count].P; double bulge = verts[i].Bulge;
            if (bulge == 0) return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, elevation);
            ArcOf(a, b, bulge, out var c, out double r, out double a0, out double sweep);
            double ang = a0 + sweep * t;
            return new Point3d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), elevation);
        }

        internal static void ArcOf(Point2d a, Point2d b, double bulge, out Point2d c, out double r, out double a0, out double sweep)
        {
            sweep = 4 * Math.Atan(bulge);
            double chord = a.GetDistanceTo(b);
            r = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double h = r * Math.Cos(sweep / 2); // signed distance from chord midpoint to centre (left of a->b for positive bulge)
            double dx = (b.X - a.X) / chord, dy = (b.Y - a.Y) / chord;
            c = new Point2d(mx - dy * h, my + dx * h);
            a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
        }

        internal override List<Point3d> Sample()
        {
            var l = new List<Point3d>();
            for (int i = 0; i < Segments; i++)
            {
                int steps = verts[i].Bulge == 0 ? 1 : 64;
                for (int k = 0; k < steps; k++) l.Add(GetPointAtParameter(i + (double)k / steps));
            }
            if (verts.Count > 0) l.Add(EndPoint);
            return l;
        }

        public override double Length
        {
            get
            {
                double s = 0;
                for (int i = 0; i < Segments; i++)
                {
                    var a = verts[i].P; var b = verts[(i + 1) % verts.Count].P;
                    if (verts[i].Bulge == 0) s += a.GetDistanceTo(b);
                    else { ArcOf(a, b, verts[i].Bulge, out _, out double r, out _, out double sw); s += Math.Abs(sw) * r; }
                }
                return s;
            }
        }

        public override double Area
        {
            get
            {
                if (verts.Count < 3 && !HasBulges) return 0;
                double a = 0;
                for (int i = 0; i < verts.Count; i++)
                {
                    var p = verts[i].P; var q = verts[(i + 1) % verts.Count].P;
                    a += p.X * q.Y - q.X * p.Y;
                }
                a /= 2;
                // Each bulged segment adds (or takes away) the circular segment between chord and arc.
                for (int i = 0; i < Segments; i++)
                {
                    if (verts[i].Bulge == 0) continue;
                    ArcOf(verts[i].P, verts[(i + 1) % verts.Count].P, verts[i].Bulge, out _, out double r, out _, out double sw);
                    a += Math.Sign(sw) * r * r * (Math.Abs(sw) - Math.Sin(Math.Abs(sw))) / 2;
                }
                return Math.Abs(a);
            }
        }

        public override Point3d GetClosestPointTo(Point3d p, bool extend) => verts.Count == 1 ? StartPoint : base.GetClosestPointTo(p, extend);

        /// <summary>
        /// Only vertex positions and the elevation move; bulges, widths and the normal are left as
        /// they were. AutoCAD's TransformBy also scales widths and turns the normal.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            foreach (var v in verts) { var q = new Point3d(v.P.X, v.P.Y, elevation).TransformBy(m); v.P = new Point2d(q.X, q.Y); }
            var o = new Point3d(0, 0, elevation).TransformBy(m); elevation = o.Z;
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public class DBText : Entity
    {
        string text = ""; Point3d position, alignment; double height = 2.5, rotation, widthFactor = 1;
        TextHorizontalMode hmode; TextVerticalMode vmode; ObjectId styleId;
        public string TextString { get => text; set => text = value ?? ""; }
        public Point3d Position { get => position; set => position = value; }
        public Point3d AlignmentPoint { get => alignment; set => alignment = value; }
        public double Height { get => height; set => height = value; }
        public double Rotation { get => rotation; set => rotation = value; }
        public double WidthFactor { get => widthFactor; set => widthFactor = value; }
        public TextHorizontalMode HorizontalMode { get => hmode; set => hmode = value; }
        public TextVerticalMode VerticalMode { get => vmode; set => vmode = value; }
        public ObjectId TextStyleId
        {
            get { if (styleId.IsNull) { var d = db ?? HostApplicationServices.WorkingDatabase; if (d != null) return ((TextStyleTable)d.TextStyleTableId.Target)["Standard"]; } return styleId; }
            set => styleId = value;
        }
        bool Aligned => hmode != TextHorizontalMode.TextLeft || vmode != TextVerticalMode.TextBase;
        /// <summary>Text box from an average glyph width of 0.6 of the height.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            // Extents come from an estimated box 0.6 of the height wide per character, not from
            // the font's glyphs as in AutoCAD.
            double w = Math.Max(1, text.Length) * height * 0.6 * widthFactor;
            var at = Aligned ? alignment : position;
            double x0 = hmode == TextHorizontalMode.TextCenter || hmode == TextHorizontalMode.TextMid ? -w / 2 : hmode == TextHorizontalMode.TextRight ? -w : 0;
            double y0 = vmode == TextVerticalMode.TextVerticalMid || hmode == TextHorizontalMode.TextMid ? -height / 2 : vmode == TextVerticalMode.TextTop ? -height : 0;
            var dir = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0); var up = new Vector3d(-dir.Y, dir.X, 0);
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + height), (x0 + w, y0 + height) }) yield return at + dir * x + up * y;
        }
        /// <summary>
        /// Only the two points move; rotation, height and width factor stay as they were, whereas
        /// AutoCAD also rotates and scales the text.
        /// </summary>
        public override void TransformBy(Matrix3d m) { position = position.TransformBy(m); alignment = alignment.TransformBy(m); }
    }

    public class MText : Entity
    {
        string contents = ""; Point3d location; double textHeight = 2.5, width, rotation;
        public string Contents { get => contents; set => contents = value ?? ""; }
        /// <summary>The text with formatting codes taken out.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;]*;|[{}]", "");
        public Point3d Location { get => location; set => location = value; }
        public double TextHeight { get => textHeight; set => textHeight = value; }
        public double Width { get => width; set => width = value; }
        public double Rotation { get => rotation; set => rotation = value; }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            // An estimate running right and down from the location that ignores rotation and the
            // attachment point, unlike AutoCAD's extents.
            var lines = Text.Split('\n'); double w = width > 0 ? width : lines.Max(l => l.Length) * textHeight * 0.6;
            yield return location; yield return location + new Vector3d(w, -lines.Length * textHeight * 1.667, 0);
        }
        /// <summary>
        /// Only the location moves; AutoCAD would also change the rotation, height and width.
        /// </summary>
        public override void TransformBy(Matrix3d m) { location = location.TransformBy(m); }
    }

    public class Hatch : Entity
    {
        string patternName = "SOLID"; double patternScale = 1, patternAngle; bool associative;
        internal List<Polyline> loops = new List<Polyline>();
        public string PatternName => patternName;
        public double PatternScale { get => patternScale; set => patternScale = value; }
        public double PatternAngle { get => patternAngle; set => patternAngle = value; }
        public bool Associative { get => associative; set => associative = value; }
        /// <summary>
        /// The pattern type argument is ignored in this stub.
        /// </summary>
        public void SetHatchPattern(HatchPatternType type, string name) { patternName = name; }
        public int NumberOfLoops => loops.Count;
        /// <summary>A loop of vertices with the bulge of each segment (the last vertex repeats the first).</summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            // The loop type argument is ignored here; AutoCAD stores it with the loop.
            var pl = new Polyline { Closed = true };
            int n = vertices.Count;
            if (n > 1 && vertices[0] == vertices[n - 1]) n--;
            for (int i = 0; i < n; i++) pl.AddVertexAt(i, vertices[i], i < bulges.Count ? bulges[i] : 0, 0, 0);
            loops.Add(pl);
        }
        /// <summary>
        /// Does nothing in this stub, while AutoCAD builds the hatch's pattern lines from its
        /// loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        /// <summary>The outer loops' area less the holes (every loop after the first counts as a hole).</summary>
        public double Area => loops.Count == 0 ? 0 : loops[0].Area - loops.Skip(1).Sum(l => l.Area);
        internal override IEnumerable<Point3d> ExtentPoints() => loops.SelectMany(l => l.Sample());
        public override void TransformBy(Matrix3d m) { foreach (var l in loops) l.TransformBy(m); }
    }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    public class BlockReference : Entity
    {
        Point3d position; ObjectId btr; double rotation; Scale3d scale = new Scale3d(1);
        public BlockReference(Point3d position, ObjectId blockTableRecord) { this.position = position; btr = blockTableRecord; }
        public Point3d Position { get => position; set => position = value; }
        public ObjectId BlockTableRecord { get => btr; set => btr = value; }
        public ObjectId DynamicBlockTableRecord => btr;
        public double Rotation { get => rotation; set => rotation = value; }
        public Scale3d ScaleFactors { get => scale; set => scale = value; }
        public string Name => (btr.Target as BlockTableRecord)?.Name ?? "";
        /// <summary>
        /// Fixed false here, and DynamicBlockTableRecord is just the block. For a reference to a
        /// dynamic block, AutoCAD reports true and the dynamic definition.
        /// </summary>
        public bool IsDynamicBlock => false;
        public Matrix3d BlockTransform
        {
            get
            {
                var o = (btr.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
                // Only the X scale factor is applied, on all three axes alike, whereas AutoCAD's
                // BlockTransform scales X, Y and Z separately.
                return Matrix3d.Displacement(position.GetAsVector()) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(scale.X, Point3d.Origin) * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var b = btr.Target as BlockTableRecord; var m = BlockTransform; var pts = new List<Point3d>();
            if (b != null)
                foreach (ObjectId id in b)
                    if (id.Target is Entity e) { try { var x = e.GeometricExtents; pts.Add(x.MinPoint.TransformBy(m)); pts.Add(x.MaxPoint.TransformBy(m)); } catch (Runtime.Exception) { } }
            if (pts.Count == 0) pts.Add(position);
            return pts;
        }
        /// <summary>
        /// Only position and rotation change, and the scale factors are kept. AutoCAD also changes
        /// the scale when the matrix scales.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var p2 = (position + new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)).TransformBy(m);
            position = position.TransformBy(m); rotation = Math.Atan2(p2.Y - position.Y, p2.X - position.X);
        }
    }

    public abstract partial class Dimension : Entity
    {
        string dimText = ""; ObjectId dimStyle; Point3d textPosition;
        public string DimensionText { get => dimText; set => dimText = value ?? ""; }
        public ObjectId DimensionStyle { get => dimStyle; set => dimStyle = value; }
        public Point3d TextPosition { get => textPosition; set => textPosition = value; }
        public abstract double Measurement { get; }
    }

    public class AlignedDimension : Dimension
    {
        Point3d x1, x2, dimLine;
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { x1 = xLine1Point; x2 = xLine2Point; dimLine = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle; }
        public Point3d XLine1Point { get => x1; set => x1 = value; }
        public Point3d XLine2Point { get => x2; set => x2 = value; }
        public Point3d DimLinePoint { get => dimLine; set => dimLine = value; }
        public override double Measurement => x1.DistanceTo(x2);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { x1, x2, dimLine };
        public override void TransformBy(Matrix3d m) { x1 = x1.TransformBy(m); x2 = x2.TransformBy(m); dimLine = dimLine.TransformBy(m); TextPosition = TextPosition.TransformBy(m); }
    }

    public class RotatedDimension : Dimension
    {
        Point3d x1, x2, dimLine; double rotation;
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        { this.rotation = rotation; x1 = line1Point; x2 = line2Point; dimLine = dimensionLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d XLine1Point { get => x1; set => x1 = value; }
        public Point3d XLine2Point { get => x2; set => x2 = value; }
        public double Rotation { get => rotation; set => rotation = value; }
        /// <summary>The distance measured along the dimension's direction.</summary>
        public override double Measurement => Math.Abs((x2 - x1).DotProduct(new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0)));
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { x1, x2, dimLine };
        // Moves only (the direction stays): what copying a plan between drawings needs.
        public override void TransformBy(Matrix3d m) { x1 = x1.TransformBy(m); x2 = x2.TransformBy(m); dimLine = dimLine.TransformBy(m); TextPosition = TextPosition.TransformBy(m); }
    }

    public class Viewport : Entity
    {
        Point3d center; double width, height, customScale = 1; bool locked, on; Point2d viewCenter;
        public Point3d CenterPoint { get => center; set => center = value; }
        /// <summary>The model-space point shown at the viewport's centre.</summary>
        public Point2d ViewCenter { get => viewCenter; set => viewCenter = value; }
        public bool On { get => on; set => on = value; }
        public double Width { get => width; set => width = value; }
        public double Height { get => height; set => height = value; }
        public double CustomScale { get => customScale; set => customScale = value; }
        public bool Locked { get => locked; set => locked = value; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { center - new Vector3d(width / 2, height / 2, 0), center + new Vector3d(width / 2, height / 2, 0) };
    }
}

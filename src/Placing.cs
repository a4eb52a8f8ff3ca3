/*
 * Keeps placed components as Xrecords in one named dictionary of the drawing, keyed by each
 * record's id, and builds a small plan preview of a component type. All ComponentStore calls run
 * inside the caller's transaction: GetDict finds or creates the dictionary, Save writes values in
 * a fixed order, and Parse reads them back by position. PreviewPen captures a type's graphic as
 * point lists instead of entities. ComponentPreview.For gathers those lists once, so Draw can
 * repaint them onto a GDI+ surface as often as needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix {
    /// <summary>Persists placed components in one named dictionary inside the DWG.</summary>
    public static class ComponentStore {
        public const string DictName = "MELBELIX_COMPONENTS";

        /// <summary>
        /// The named objects dictionary is opened for read and upgraded only when the store must be
        /// created; an existing store comes back open for write. With create false, a missing store
        /// gives null, which Load, Remove and LoadAll each check.
        /// </summary>
        private static DBDictionary GetDict(Transaction tr, Database db, bool create) {
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (named.Contains(DictName)) return (DBDictionary)tr.GetObject(named.GetAt(DictName), OpenMode.ForWrite);
            if (!create) return null;
            named.UpgradeOpen();
            var d = new DBDictionary();
            named.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        public static void Save(Transaction tr, Database db, ComponentRecord r) {
            var d = GetDict(tr, db, true);
            // Parse reads these values by index, so their order is a contract: id, family, type
            // key, layer, position, rotation, scale, room id. A null layer is stored as
            // DefaultLayer, and a non positive scale is stored as 1.
            var args = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, r.Id.ToString("N")),
                new TypedValue((int)DxfCode.Text, r.Family),
                new TypedValue((int)DxfCode.Text, r.TypeKey),
                new TypedValue((int)DxfCode.Text, r.Layer ?? Components.DefaultLayer),
                new TypedValue((int)DxfCode.XCoordinate, r.Position),
                new TypedValue((int)DxfCode.Real, r.Rotation),
                new TypedValue((int)DxfCode.Real, r.Scale <= 0 ? 1.0 : r.Scale),
                new TypedValue((int)DxfCode.Text, r.RoomId.ToString("N")));
            var xr = new Xrecord { Data = args };
            // The key is the same 32 digit id text, so Load and Remove can find a record from its
            // Guid alone.
            d.SetAt(r.Id.ToString("N"), xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static ComponentRecord Load(Transaction tr, Database db, Guid id) {
            var d = GetDict(tr, db, false);
            if (d == null) return null;
            var key = id.ToString("N");
            if (!d.Contains(key)) return null;
            var xr = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead);
            return Parse(xr.Data);
        }

        public static void Remove(Transaction tr, Database db, Guid id) {
            var d = GetDict(tr, db, false);
            var key = id.ToString("N");
            if (d != null && d.Contains(key)) d.Remove(key);
        }

        public static List<ComponentRecord> LoadAll(Transaction tr, Database db) {
            var list = new List<ComponentRecord>();
            var d = GetDict(tr, db, false);
            if (d == null) return list;
            foreach (DBDictionaryEntry e in d) {
                // Entries that are not Xrecords or that fail to parse are skipped, so one bad
                // entry does not stop the load.
                var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                var r = Parse(xr?.Data);
                if (r != null) list.Add(r);
            }
            return list;
        }

        private static ComponentRecord Parse(ResultBuffer rb) {
            if (rb == null) return null;
            try {
                var v = rb.AsArray();
                // At least six values are required. The seventh and eighth are optional and
                // default to scale 1 and an empty room id; any cast or parse error yields null.
                if (v.Length < 6) return null;
                return new ComponentRecord {
                    Id = Guid.ParseExact(Convert.ToString(v[0].Value), "N"),
                    Family = Convert.ToString(v[1].Value),
                    TypeKey = Convert.ToString(v[2].Value),
                    Layer = Convert.ToString(v[3].Value),
                    Position = (Point3d)v[4].Value,
                    Rotation = Convert.ToDouble(v[5].Value),
                    Scale = v.Length >= 7 ? Convert.ToDouble(v[6].Value) : 1.0,
                    RoomId = v.Length >= 8 && Guid.TryParseExact(Convert.ToString(v[7].Value), "N", out var rm) ? rm : Guid.Empty
                };
            } catch { return null; }
        }
    }
    /// <summary>Records every primitive into a list instead of drawing, the wizard's live preview.</summary>
    public sealed class PreviewPen : ComponentPen {
        public readonly List<(double X, double Y)[]> Polylines = new List<(double X, double Y)[]>();
        public PreviewPen(Footprint f) : base(f) { }
        public override void Line(double x0, double y0, double x1, double y1) =>
            Polylines.Add(new[] { (x0, y0), (x1, y1) });
        public override void Circle(double cx, double cy, double r) => Sample(cx, cy, r, r, 0, 2 * Math.PI);
        public override void Oval(double cx, double cy, double rx, double ry) => Sample(cx, cy, rx, ry, 0, 2 * Math.PI);
        public override void Arc(double cx, double cy, double r, double a0, double a1) => Sample(cx, cy, r, r, a0, a1);
        public override void Poly(bool closed, params (double X, double Y)[] pts) {
            if (pts == null || pts.Length == 0) return;
            // Only shapes of three or more points are closed, by copying the first point onto the
            // end. A closed two point call stays a single segment, and an open array is stored as
            // given, not copied.
            if (closed && pts.Length > 2) {
                var p = new (double X, double Y)[pts.Length + 1];
                Array.Copy(pts, p, pts.Length);
                p[pts.Length] = pts[0];
                Polylines.Add(p);
            } else {
                Polylines.Add(pts);
            }
        }
        private void Sample(double cx, double cy, double rx, double ry, double a0, double a1) {
            if (rx <= 0 || ry <= 0) return;
            // Curves become 32 segments, or 33 points, from a0 to a1. A quarter arc from 0 to pi/2
            // steps by pi/64, and a full circle ends on its start point.
            const int n = 32;
            var pts = new (double X, double Y)[n + 1];
            for (int i = 0; i <= n; i++) {
                double a = a0 + (a1 - a0) * i / n;
                pts[i] = (cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
            }
            Polylines.Add(pts);
        }
    }
    public sealed class ComponentPreview {
        public double W { get; }
        public double D { get; }
        private readonly List<(double X, double Y)[]> shapes;
        public System.Collections.Generic.IReadOnlyList<(double X, double Y)[]> Shapes => shapes;
        private ComponentPreview(List<(double X, double Y)[]> shapes, double w, double d) { this.shapes = shapes; W = w; D = d; }

        /// <summary>
        /// Procedural types run their delegate, and preset block types paint from the drawing
        /// through tr and db. Any other type falls back to its footprint outline.
        /// </summary>
        public static ComponentPreview For(IComponentType t, Transaction tr, Database db) {
            var pen = new PreviewPen(t.Footprint);
            var proc = t as ProceduralComponent;
            if (proc != null) proc.Paint(pen);
            else {
                var preset = t as PresetBlockType;
                if (preset != null) preset.PaintFrom(tr, db, pen);
                else pen.Outline();
            }
            return new ComponentPreview(pen.Polylines, t.Footprint.Width, t.Footprint.Depth);
        }

        /// <summary>Plan view, sized to fit, y up, x to the right.</summary>
        public void Draw(System.Drawing.Graphics g, int width, int height) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.White);
            // Sizes below 1 are raised to 1 to keep the divisions finite, and m is a 14 pixel
            // margin. For a 200 by 150 pixel box and a 1000 by 500 footprint, sc is the smaller of
            // (200-28)/1000 = 0.172 and (150-28)/500 = 0.244, so 0.172.
            double w = Math.Max(W, 1), d = Math.Max(D, 1), m = 14;
            double sc = Math.Min((width - 2 * m) / w, (height - 2 * m) / d);
            // Maps footprint coordinates to pixels about the box centre, negating y because screen
            // y grows downward.
            System.Drawing.PointF P(double x, double y) => new System.Drawing.PointF(
                (float)(width / 2.0 + x * sc), (float)(height / 2.0 - y * sc));
            // A box no larger than its margins gives a non positive scale, leaving only the white
            // background.
            if (sc <= 0 || double.IsInfinity(sc)) return;
            using (var envelope = new System.Drawing.Pen(System.Drawing.Color.FromArgb(210, 210, 210), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(envelope, P(-w / 2, d / 2).X, P(-w / 2, d / 2).Y, (float)(w * sc), (float)(d * sc));
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1.4f)) {
                foreach (var pl in shapes) {
                    // DrawLines needs at least two points, so shorter arrays are skipped.
                    if (pl.Length < 2) continue;
                    var pts = new System.Drawing.PointF[pl.Length];
                    for (int i = 0; i < pl.Length; i++) pts[i] = P(pl[i].X, pl[i].Y);
                    g.DrawLines(pen, pts);
                }
            }
        }
    }
}

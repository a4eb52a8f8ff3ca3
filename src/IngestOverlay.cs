/*
 * Draws a candidate model as temporary on-screen graphics through the AutoCAD transient manager,
 * without adding any entity to a drawing database. Show first clears the previous overlay, then
 * for each non-rejected candidate builds ghost outlines plus a label, and adds red crosses for
 * unclassified shapes. Add gives each entity its colour and linetype, registers it for display and
 * records it in the shared live list. Clear erases and disposes everything in that list, so each
 * Show replaces the previous overlay rather than stacking on it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace FentaLix
{
    /// <summary>
    /// SKETCH OVERLAY — the candidate ghosts (and unclassified source shapes) drawn as
    /// Transient Graphics. Active = magenta, accepted = green, proposed = yellow, ghosts
    /// dashed; unclassified source shapes get red X marks. Transient only — NEVER written
    /// to the drawing database; Clear() erases it.
    /// </summary>
    public static class IngestOverlay
    {
        /// <summary>
        /// Every entity currently on screen; Clear relies on it to erase and dispose them, and it
        /// is shared by all calls because the class is static.
        /// </summary>
        static readonly List<Drawable> live = new List<Drawable>();

        public static void Show(CandidateModel m, int activeSeq = -1)
        {
            // Clearing first means a second Show replaces the first overlay instead of adding to
            // it.
            Clear();
            if (m == null) return;
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                var vp = new IntegerCollection();
                // Falls back to 1 when there is no calibration or its factor is near zero, so the
                // divisions below never divide by zero.
                double f = m.Cal != null && m.Cal.Factor > 1e-12 ? m.Cal.Factor : 1.0;
                // Marker size shrinks as the factor grows, e.g. factor 10 gives 25 units.
                double mark = 250.0 / f;                    // ~constant screen size
                foreach (var c in m.Items)
                {
                    if (c.Status == CandidateStatus.Rejected) continue;
                    // The active check comes first, so an active candidate is magenta even when it
                    // is accepted.
                    short color = (c.Seq == activeSeq) ? (short)6 :
                                  (c.Status == CandidateStatus.Accepted ? (short)3 : (short)2); // active magenta / accepted green / proposed yellow
                    foreach (var e in Ghost(c, f)) Add(tm, vp, e, color, true);
                    // The label sits 0.4 marker sizes up and to the right of the anchor, so it
                    // does not cover the ghost.
                    var t = new DBText { TextString = c.Label + " " + c.Confidence.ToString("0.00"),
                                         Height = mark, Position = c.AnchorPoint() + new Vector3d(mark * .4, mark * .4, 0) };
                    Add(tm, vp, t, color, false);
                }
                foreach (var s in m.Unclassified)
                    foreach (var e in Cross(s.Anchor, mark)) Add(tm, vp, e, 1, false);  // X marker, red
            }
            catch { /* never let the overlay break the build */ }
        }

        public static void Clear()
        {
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                var vp = new IntegerCollection();
                foreach (var d in live)
                {
                    // Each step has its own try, so one entity that fails to erase is still
                    // disposed, and the loop continues with the rest.
                    try { tm.EraseTransient(d, vp); } catch { }
                    try { d.Dispose(); } catch { }
                }
            }
            catch { }
            // This sits outside the try, so stale references are dropped even when the transient
            // manager could not be reached.
            live.Clear();
        }

        static void Add(TransientManager tm, IntegerCollection vp, Entity e, short color, bool dashed)
        {
            e.ColorIndex = color;
            if (dashed)
            {
                // If the linetype cannot be set, the entity is still drawn, just solid.
                try { e.Linetype = "HIDDEN"; e.LinetypeScale = 40.0; } catch { }
            }
            tm.AddTransient(e, TransientDrawingMode.Main, 128, vp);
            live.Add(e);
        }

        static IEnumerable<Entity> Ghost(Candidate c, double f)
        {
            switch (c.Kind)
            {
                case CandidateKind.Wall:
                    // A wall path with fewer than two points yields no ghost.
                    if (c.Path.Count >= 2)
                    {
                        yield return Poly(WallBuilder.BuildOutline(c.Path, c.Width), true);
                        yield return Poly(c.Path, false);   // the centreline ghost
                    }
                    break;
                case CandidateKind.Opening:
                    // The radius has a floor of 50/f, so a narrow opening stays visible; width 40
                    // with f = 1 gives radius 50, not 20.
                    yield return new Circle(c.Center, Vector3d.ZAxis, System.Math.Max(c.Width / 2.0, 50.0 / f));
                    break;
                case CandidateKind.Room:
                    // A room without a usable polygon is marked by a cross at its centre instead.
                    if (c.Path.Count >= 3) yield return Poly(c.Path, true);
                    else foreach (var e in Cross(c.Center, 300.0 / f)) yield return e;
                    break;
                case CandidateKind.Column:
                    if (c.Round) yield return new Circle(c.Center, Vector3d.ZAxis, c.SizeA / 2.0);
                    else
                    {
                        double hx = c.SizeA / 2, hy = c.SizeB / 2;
                        yield return Poly(new List<Point3d> {
                            new Point3d(c.Center.X - hx, c.Center.Y - hy, 0), new Point3d(c.Center.X + hx, c.Center.Y - hy, 0),
                            new Point3d(c.Center.X + hx, c.Center.Y + hy, 0), new Point3d(c.Center.X - hx, c.Center.Y + hy, 0) }, true);
                    }
                    break;
                default:
                    yield return new Circle(c.Center, Vector3d.ZAxis, 300.0 / f);
                    break;
            }
        }

        static Polyline Poly(IList<Point3d> pts, bool closed)
        {
            var pl = new Polyline();
            // Z is dropped, and zero bulge and widths give straight, thin segments.
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        static IEnumerable<Entity> Cross(Point3d p, double r)
        {
            // r is the half-width, so each diagonal spans 2r in both X and Y.
            yield return new Line(new Point3d(p.X - r, p.Y - r, 0), new Point3d(p.X + r, p.Y + r, 0));
            yield return new Line(new Point3d(p.X - r, p.Y + r, 0), new Point3d(p.X + r, p.Y - r, 0));
        }
    }
}

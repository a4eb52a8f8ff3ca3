using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace FentaLix
{
    /// <summary>Transient dry-run highlight — nothing is added to the drawing or its undo
    /// (a dry run never changes the drawing). Targets draw as red stars, erased after
    /// CCFINDCLEAR or 5 s.</summary>
    public static class DryRunHighlight
    {
        const double R = 90;
        const int LifeMs = 5000;
        static readonly List<Drawable> live = new List<Drawable>();
        static System.Windows.Forms.Timer timer;
        public static void Show(IList<Point3d> points, int lifeMs = LifeMs)
        {
            // Each Show replaces everything currently live, including any path, rather than adding
            // to it.
            Clear();
            var tm = TransientManager.CurrentTransientManager;
            var ic = new IntegerCollection();
            foreach (var p in points)
            {
                var c = new Polyline();              // 10-vertex star — a ring in a
                const int n = 10;                    // crowd reads as a crop circle.
                for (int k = 0; k < n; k++)
                {
                    // Vertices are 36° apart (π / 5), starting straight up. Even vertices lie at R
                    // = 90 and odd ones at 36 (R / 2.5), which gives a five-pointed star.
                    double a = System.Math.PI / 2 + k * System.Math.PI / (n / 2.0);
                    double rr = k % 2 == 0 ? R : R / 2.5;
                    c.AddVertexAt(k, new Point2d(p.X + rr * System.Math.Cos(a),
                        p.Y + rr * System.Math.Sin(a)), 0, 0, 0);
                }
                c.Closed = true;
                c.ColorIndex = 1;                 // red
                // The empty IntegerCollection adds the transient to all viewports.
                tm.AddTransient(c, TransientDrawingMode.DirectShortTerm, 128, ic);
                live.Add(c);
            }
            Arm(lifeMs);
        }

        /// <summary>Route-step transient: a green polyline overlay through the given points (the
        /// calculated egress run), erased on the same CCFINDCLEAR/5 s rule as Show(). Reuses Arm()
        /// so one timer owns all dry-run transients — a fresh path never strands stale markers.</summary>
        public static void ShowPath(IList<Point3d> path, int lifeMs = LifeMs)
        {
            // Fewer than two points cannot form a path, so the call does nothing. Unlike Show,
            // existing transients stay in place and only the timer restarts.
            if (path == null || path.Count < 2) return;
            var tm = TransientManager.CurrentTransientManager;
            var ic = new IntegerCollection();
            var pl = new Polyline();
            for (int i = 0; i < path.Count; i++)
                pl.AddVertexAt(i, new Point2d(path[i].X, path[i].Y), 0, 0, 0);
            pl.ColorIndex = 3;                    // green — red targets, green egress path
            try { pl.Linetype = "HIDDEN"; pl.LinetypeScale = 60; } catch { /* linetype may be unloaded — stay solid */ }
            tm.AddTransient(pl, TransientDrawingMode.DirectShortTerm, 128, ic);
            live.Add(pl);
            Arm(lifeMs);
        }

        /// <summary>(Re)start the vanish timer for whatever is currently live. One timer for all
        /// dry-run transient work so CCFINDCLEAR and the 5 s rule share the exact same teardown.</summary>
        static void Arm(int lifeMs)
        {
            if (live.Count == 0) return;
            if (timer == null)
            {
                timer = new System.Windows.Forms.Timer();
                // The timer is a WinForms timer, so Clear runs on the UI thread that created it.
                // Arm must therefore be called from that thread.
                timer.Tick += (s, e) => Clear();
            }
            timer.Stop();
            // Lifetimes below 1 s are raised to 1 s.
            timer.Interval = System.Math.Max(1000, lifeMs);
            timer.Start();
        }
        public static void Clear()
        {
            timer?.Stop();
            var tm = TransientManager.CurrentTransientManager;
            var ic = new IntegerCollection();
            foreach (var d in live)
            {
                // Each erase and dispose is guarded separately, so one failed transient does not
                // stop the rest from being cleared or the list from being emptied.
                try { tm.EraseTransient(d, ic); } catch { }
                try { d.Dispose(); } catch { }
            }
            live.Clear();
        }
    }

    /// <summary>Developer entry points into the floor collector — the same FloorModel path
    /// the agent uses (no second reader), surfaced as read-only commands.</summary>
    public class FinderCommands
    {
        static Document Doc => Application.DocumentManager.MdiActiveDocument;

        /// <summary>Write the collected FloorModel summary to the command line.</summary>
        [CommandMethod("CCFLOORREAD")]
        public void CcFloorRead()
        {
            var ed = Doc.Editor;
            var pso = new PromptStringOptions("\nFloor to read (index / ground / L2 / name; Enter = active floor): ")
            { AllowSpaces = true };
            var r = ed.GetString(pso);
            // Cancel aborts. None means a bare Enter, which reads the active floor.
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
            string spec = r.Status == PromptStatus.OK ? (r.StringResult ?? "").Trim() : "";
            Txn.Run((tr, db) =>
            {
                FloorTarget t;
                if (spec.Length == 0)
                {
                    t = FloorReader.ActiveFloor(tr, db);
                    if (t == null) { ed.WriteMessage("\nThe active drawing is not a project floor — name one (e.g. 'ground' or 'L1')."); return; }
                }
                else
                {
                    t = FloorReader.Resolve(tr, db, spec, out string err);
                    if (t == null) { ed.WriteMessage("\n" + err); return; }
                }
                var model = FloorReader.Read(tr, db, t);
                ed.WriteMessage("\n" + model.Summary(60));
                // An empty File means the floor lives in the current drawing itself.
                ed.WriteMessage(t.File.Length == 0
                    ? "\n(read from this drawing)"
                    : "\n(read from " + t.File + " directly — the file was not opened; xref shift " +
                      $"({t.Shift.X:0},{t.Shift.Y:0}) maps it into this view)");
            });
        }

        [CommandMethod("CCFIND")]
        public void CcFind()
        {
            var ed = Doc.Editor;
            var pr = ed.GetString(new PromptStringOptions("\nRequest (e.g. 'add a column at every junction and corner of the ground floor'): ")
            { AllowSpaces = true });
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult)) return;
            // The highlight uses TargetPoints as returned. No drawing change is made here.
            var intent = Txn.Run((tr, db) => TargetFinder.Resolve(tr, db, pr.StringResult));
            ed.WriteMessage("\n" + intent.Report.TrimEnd());
            ed.WriteMessage("\nResolvedIntent: " + intent.ToJson());
            if (intent.TargetPoints.Count > 0)
            {
                DryRunHighlight.Show(intent.TargetPoints);
                ed.WriteMessage($"\n{intent.TargetPoints.Count} target(s) highlighted (transient only — " +
                    "fades in 5 s; CCFINDCLEAR clears sooner).");
            }
        }

        [CommandMethod("CCFINDCLEAR")]
        public void CcFindClear()
        {
            DryRunHighlight.Clear();
            Doc.Editor.WriteMessage("\nDry-run highlight cleared.");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DocApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// Beams and slabs: one closed outline each, carrying the structural XData (id, level, w, d),
    /// so the floor reader, the building index and the sections find them with their level and
    /// sizes. A slab's w and d are both its thickness (d is the vertical size, as a beam's depth).
    /// </summary>
    public static class StructuralCommands
    {
        /// <summary>A slab's thickness where the level does not give one (the scaffold's default).</summary>
        const double DefaultSlab = 150;

        /// <summary>The slab thickness the level of the active drawing's level list gives, else 150.</summary>
        public static double SlabDefault(int level)
        {
            var lv = Txn.Run((tr, db) => BuildingModel.Load(tr, db)).FirstOrDefault(l => l.Index == level);
            return lv != null && lv.SlabThickness > 0 ? lv.SlabThickness : DefaultSlab;
        }

        /// <summary>A member <paramref name="w"/> wide along the path (a beam): its outline, the
        /// path's two sides joined at the ends, on <paramref name="layer"/>.</summary>
        public static string DrawPath(Transaction tr, Database db, List<Point3d> pts, double w, double d, int level,
            string kind, string layer)
        {
            var path = Flat(pts);
            if (path.Count < 2) return $"error: a {kind.ToLowerInvariant()} needs at least two distinct path points";
            Add(tr, db, WallBuilder.BuildOutline(path, w), WallXData.StructXData(kind, Guid.NewGuid(), level, w, d), layer);
            return $"{kind.ToLowerInvariant()} {w:0}x{d:0} on level {level}, {path.Count - 1} span(s)";
        }

        /// <summary>A member on a closed boundary (a slab) <paramref name="thk"/> thick.</summary>
        public static string DrawBoundary(Transaction tr, Database db, List<Point3d> pts, double thk, int level,
            string kind, string layer)
        {
            var b = Flat(pts);
            // A boundary given closed repeats its first corner; the polyline closes itself.
            if (b.Count > 1 && b[0].DistanceTo(b[b.Count - 1]) <= 1.0) b.RemoveAt(b.Count - 1);
            if (b.Count < 3) return $"error: a {kind.ToLowerInvariant()} needs at least three distinct boundary points";
            Add(tr, db, b, WallXData.StructXData(kind, Guid.NewGuid(), level, thk, thk), layer);
            return $"{kind.ToLowerInvariant()} {thk:0} thick on level {level}, {b.Count}-pt boundary";
        }

        private static void Add(Transaction tr, Database db, IList<Point3d> outline, ResultBuffer xdata, string layer)
        {
            WallXData.EnsureRegApp(tr, db);
            LayerStandards.EnsureLayer(tr, db, layer);
            var pl = new Polyline { Closed = true, Layer = layer };
            for (int i = 0; i < outline.Count; i++) pl.AddVertexAt(i, new Point2d(outline[i].X, outline[i].Y), 0, 0, 0);
            pl.XData = xdata;
            Txn.AppendToModelSpace(tr, db, pl);
        }

        /// <summary>Plan points, a point within 1 mm of the one before it dropped.</summary>
        private static List<Point3d> Flat(List<Point3d> pts)
        {
            var res = new List<Point3d>();
            foreach (var p in pts ?? new List<Point3d>())
            {
                var q = new Point3d(p.X, p.Y, 0);
                if (res.Count == 0 || res[res.Count - 1].DistanceTo(q) > 1.0) res.Add(q);
            }
            return res;
        }

        /// <summary>CCBEAM: what draw_beam takes — the level, width, depth, then the path points.</summary>
        [CommandMethod("CCBEAM")]
        public static void CcBeam()
        {
            var ed = DocApp.DocumentManager.MdiActiveDocument.Editor;
            if (!GetLevel(ed, out int level)) return;
            if (!StairCommands.GetDouble(ed, "Beam width", 230, out double w)) return;
            if (!StairCommands.GetDouble(ed, "Beam depth", Config.BeamDepth, out double d)) return;
            var pts = GetPoints(ed, "beam path");
            if (pts == null) return;
            if (pts.Count < 2) { ed.WriteMessage("\nA beam needs at least two path points."); return; }
            ed.WriteMessage("\n" + Txn.Run((tr, db) => DrawPath(tr, db, pts, w, d, level, "BEAM", "S-BEAM")));
        }

        /// <summary>CCSLAB: what draw_slab takes — the level, the thickness (the level's by default), then the boundary.</summary>
        [CommandMethod("CCSLAB")]
        public static void CcSlab()
        {
            var ed = DocApp.DocumentManager.MdiActiveDocument.Editor;
            if (!GetLevel(ed, out int level)) return;
            if (!StairCommands.GetDouble(ed, "Slab thickness", SlabDefault(level), out double thk)) return;
            var pts = GetPoints(ed, "slab boundary");
            if (pts == null) return;
            if (pts.Count < 3) { ed.WriteMessage("\nA slab needs at least three boundary points."); return; }
            ed.WriteMessage("\n" + Txn.Run((tr, db) => DrawBoundary(tr, db, pts, thk, level, "SLAB", "S-SLAB")));
        }

        private static bool GetLevel(Editor ed, out int level)
        {
            level = 0;
            var o = new PromptIntegerOptions("\nBuilding level <0>: ") { AllowNone = true, AllowNegative = true, DefaultValue = 0 };
            var r = ed.GetInteger(o);
            if (r.Status == PromptStatus.None) return true;
            if (r.Status != PromptStatus.OK) return false;
            level = r.Value;
            return true;
        }

        /// <summary>Points until Enter; null on Esc.</summary>
        private static List<Point3d> GetPoints(Editor ed, string what)
        {
            var pts = new List<Point3d>();
            while (true)
            {
                var r = ed.GetPoint(new PromptPointOptions($"\nNext point of the {what} (Enter to finish): ") { AllowNone = true });
                if (r.Status == PromptStatus.None) return pts;
                if (r.Status != PromptStatus.OK) return null;
                pts.Add(r.Value);
            }
        }
    }
}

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
    /// Stairs: solved by StairSolver, drawn as a plan block on A-STAIR whose reference carries the
    /// STAIR XData, and stored as a StairRecord. The draw_stair tool, the placement advisor, the
    /// edit and swap menus and CCSTAIR all build through here.
    /// </summary>
    public static class StairCommands
    {
        const string StairLayer = "A-STAIR";
        /// <summary>How far a long side may stand off a wall face and still run along the wall.</summary>
        const double AlongWallGap = 100;
        /// <summary>Slack for a body set flush against a face: touching is not running into it.</summary>
        const double Touch = 1.0;

        private static Autodesk.AutoCAD.ApplicationServices.Document Doc =>
            DocApp.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Builds a stair along the corners as they are given: two corners are the two ends of a
        /// straight flight (a shorter path places only part of the stair), or the entry and the
        /// first flight's direction of a U; three or more are the path with a corner at each turn.
        /// Side 0 keeps the corners on the stair's axis. No site rules: the caller chose the spot.
        /// </summary>
        public static string CreateStair(Transaction tr, Database db, List<Point3d> corners, double height,
            double width, int side, string shape)
            => Make(tr, db, corners, height, width, side, shape, RailMode.Auto, false);

        /// <summary>
        /// The draw_stair tool with corners: two corners are the entry and the first flight's
        /// direction, shaped per <paramref name="shape"/> to the full solved length; side 0 is
        /// AUTO (the body extends away from the nearest wall). The site rules are enforced: what
        /// breaks one is refused with nothing drawn.
        /// </summary>
        public static string Place(Transaction tr, Database db, List<Point3d> corners, double h, double w,
            int side, string shape)
            => Make(tr, db, corners, h, w, side, shape, RailMode.Auto, true);

        /// <summary>
        /// The draw_stair tool without corners: the default U stair at the first spot along an
        /// exterior wall where the site rules hold, its landing in a corner of the wall and its
        /// entry facing back into the building.
        /// </summary>
        public static string PlaceDefault(Transaction tr, Database db, double h, double w)
        {
            var sol = StairSolver.Solve(h, 0, w, "U");
            if (!sol.Ok) return "error: " + sol.Reason;
            var walls = WallBuilder.EnumerateMasters(tr, db);
            var ext = walls.Where(m => string.Equals(m.Role, "EXT-WALLS", StringComparison.OrdinalIgnoreCase)
                                       && m.Centerline.Count >= 2).ToList();
            if (ext.Count == 0)
                return "error: no exterior wall to set the default stair against — draw the exterior walls first, or pass corners";
            var all = ext.SelectMany(m => m.Centerline).ToList();
            var mid = new Point3d(all.Average(p => p.X), all.Average(p => p.Y), 0);
            foreach (var m in ext)
            {
                // A closed wall loop knows its inside from its winding; an open run takes the side
                // towards the middle of all the exterior walls.
                bool closed = WallBuilder.Closed(m.Centerline);
                double area = closed ? SignedArea(m.Centerline) : 0;
                for (int i = 0; i + 1 < m.Centerline.Count; i++)
                {
                    Point3d a = m.Centerline[i], b = m.Centerline[i + 1];
                    double len = a.DistanceTo(b);
                    if (len < 1e-6) continue;
                    Vector3d u = (b - a) / len, left = Left(u);
                    int inside = closed ? (area > 0 ? 1 : -1) : ((mid - a).DotProduct(left) >= 0 ? 1 : -1);
                    // The landing goes into the corner at the segment's start and the flights come
                    // back along the wall, so the entry faces the room rather than the corner.
                    double entryAt = m.Width / 2 + sol.RunLength;
                    if (entryAt + w > len - m.Width / 2) continue;
                    Point3d p0 = a + u * entryAt + left * (inside * m.Width / 2);
                    // Walking -u, the inside lies on the walker's right for inside = +1.
                    int side = -inside;
                    var path = ShapePath(new List<Point3d> { p0, p0 - u }, sol, w, side, true);
                    if (SiteCheck(tr, db, walls, StairPath.Centerline(path, w, side), w) != null) continue;
                    return $"default U stair set against the exterior wall, entry at ({p0.X:0},{p0.Y:0}): "
                           + Build(tr, db, path, sol, sol.TypeKey, side, RailMode.Auto, walls);
                }
            }
            return $"error: no spot along an exterior wall has room for the U stair ({sol.RunLength:0} x {2 * w:0} mm " +
                   $"and a {w:0} mm clear entry) — pass corners";
        }

        /// <summary>
        /// A stair has no catalogue types to swap between (the catalogue holds doors, windows and
        /// components), so swapping one is editing its parameters.
        /// </summary>
        public static void SwapStair(ObjectId id) => EditStair(id);

        /// <summary>The stair editor (height, width, railing, side); rebuilt in place on OK.</summary>
        public static void EditStair(ObjectId id)
        {
            var ed = Doc.Editor;
            StairRecord rec = Txn.Run((tr, db) => Read(tr, db, id));
            if (rec == null) { ed.WriteMessage("\nNot a Drariza stair."); return; }
            double nh, nw;
            int nrail, nside;
            bool ok;
            try
            {
                ok = SwapUi.EditStair(rec.Height, rec.Width, rec.Rail, rec.Side, out nh, out nw, out nrail, out nside);
            }
            catch
            {
                // No dialog (the core console has none): the same values at the command line.
                ok = PromptEdit(ed, rec, out nh, out nw, out nrail, out nside);
            }
            if (!ok) return;
            ed.WriteMessage("\n" + Txn.Run((tr, db) => Rebuild(tr, db, id, rec, nh, nw, (RailMode)nrail, nside)));
        }

        /// <summary>
        /// CCSTAIR: what draw_stair takes, at the command line. The corners are picked with the
        /// stair drawn live behind the cursor; Enter at the first corner places the default stair.
        /// </summary>
        [CommandMethod("CCSTAIR")]
        public static void CcStair()
        {
            var ed = Doc.Editor;
            if (!GetDouble(ed, "Floor-to-floor height", Config.FloorToFloorHeight, out double h)) return;
            if (!GetDouble(ed, "Stair width", 1000, out double w)) return;
            var kw = new PromptKeywordOptions("\nShape");
            kw.Keywords.Add("U"); kw.Keywords.Add("Straight"); kw.Keywords.Default = "U";
            var kr = ed.GetKeywords(kw);
            if (kr.Status != PromptStatus.OK) return;
            string shape = kr.StringResult;
            // Refused before any picking, so nobody picks corners for a stair that cannot be built.
            var sol = StairSolver.Solve(h, 0, w, shape);
            if (!sol.Ok) { ed.WriteMessage("\nRefused: " + sol.Reason + "."); return; }
            ed.WriteMessage($"\n{sol.Risers} risers x {sol.Riser:0.#} mm, {sol.Treads} treads x {sol.Going:0.#} mm going " +
                            $"(2R+T = {2 * sol.Riser + sol.Going:0.#}, pitch {sol.PitchDeg:0.#}°).");

            var po = new PromptPointOptions("\nEntry corner (Enter = the default spot along an exterior wall): ") { AllowNone = true };
            var pr = ed.GetPoint(po);
            if (pr.Status == PromptStatus.None)
            {
                ed.WriteMessage("\n" + Txn.Run((tr, db) => PlaceDefault(tr, db, h, w)));
                return;
            }
            if (pr.Status != PromptStatus.OK) return;

            var corners = new List<Point3d> { pr.Value };
            // Side 0 is AUTO, as in draw_stair; the picture shows the corners on the axis until a
            // side is chosen.
            int side = 0;
            var jig = new StairJig(corners) { Going = sol.Going, Width = w, TotalTreads = sol.Treads, Rail = RailMode.Auto };
            while (true)
            {
                var r = ed.Drag(jig);
                if (r.Status == PromptStatus.OK) { corners.Add(jig.Cursor); continue; }
                if (r.Status == PromptStatus.Keyword && r.StringResult == "Side")
                {
                    side = side == 0 ? 1 : side == 1 ? -1 : 0;
                    jig.Side = side;
                    ed.WriteMessage("\nSide: " + (side == 0 ? "auto" : side.ToString()));
                    continue;
                }
                if (r.Status == PromptStatus.Keyword && r.StringResult == "Rail")
                {
                    jig.Rail = (RailMode)(((int)jig.Rail + 1) % 5);
                    continue;
                }
                if (r.Status == PromptStatus.None) break;
                return;
            }
            if (corners.Count < 2) { ed.WriteMessage("\nA stair needs at least two corners."); return; }
            ed.WriteMessage("\n" + Txn.Run((tr, db) => Make(tr, db, corners, h, w, side, shape, jig.Rail, true)));
        }

        // ---------- the engine ----------

        private static string Make(Transaction tr, Database db, List<Point3d> corners, double height, double width,
            int side, string shape, RailMode rail, bool siteRules)
        {
            var pts = new List<Point3d>();
            // Plan only, and corners within 1 mm of the previous one are the same corner.
            foreach (var p in corners ?? new List<Point3d>())
            {
                var q = new Point3d(p.X, p.Y, 0);
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(q) > 1.0) pts.Add(q);
            }
            if (pts.Count < 2) return "error: need at least two distinct corner points";
            // Two corners are shaped per the shape; a longer path is the stair as drawn, a U when it
            // folds back on itself.
            bool twoPoint = pts.Count == 2;
            var sol = StairSolver.Solve(height, 0, width, twoPoint ? shape : StairPath.IsFolded(pts) ? "U" : "straight");
            if (!sol.Ok) return "error: " + sol.Reason;
            string typeKey = twoPoint ? sol.TypeKey : StairPath.IsFolded(pts) ? "U" : "path";
            var walls = WallBuilder.EnumerateMasters(tr, db);

            int s = Math.Sign(side);
            if (s == 0 && siteRules) s = AwayFromNearestWall(walls, pts[0], pts[1]);
            var sides = new List<int> { s };
            // An automatic U may fold either way: away from the nearest wall first, then the other.
            if (siteRules && side == 0 && twoPoint && sol.TypeKey == "U") sides.Add(-s);
            string why = null;
            foreach (int sd in sides)
            {
                var path = ShapePath(pts, sol, width, sd, siteRules);
                why = StairPath.ValidatePath(path, width);
                if (why == null && siteRules) why = SiteCheck(tr, db, walls, StairPath.Centerline(path, width, sd), width);
                if (why == null) return Build(tr, db, path, sol, typeKey, sd, rail, walls);
            }
            return "error: " + why + " — nothing was drawn";
        }

        /// <summary>
        /// The stair's corner path. A U from two corners: the first flight's axis half a width into
        /// the body, a landing as deep as the stair is wide, and the return flight one width over.
        /// A straight flight from two corners runs the full solved length when the second corner is
        /// only a direction (<paramref name="fullLength"/>); otherwise the corners are kept.
        /// </summary>
        private static List<Point3d> ShapePath(List<Point3d> pts, StairSolution sol, double width, int side, bool fullLength,
            int fold = 0)
        {
            if (pts.Count > 2) return pts;
            Vector3d u = (pts[1] - pts[0]).GetNormal(), left = Left(u);
            if (sol.TypeKey == "U")
            {
                double half = width / 2;
                // The return flight folds to the body's side; on the axis (side 0) to the left.
                if (fold == 0) fold = side == 0 ? 1 : side;
                Point3d c0 = pts[0] + left * (side * half);
                // The lower flight's treads stand a going apart from one going in (StairPath's
                // folded walk anchors them half a width before the turn), so its leg runs on half a
                // width past them to the landing's middle; the return leg is as long.
                double leg = sol.RunLength - half;
                Point3d c1 = c0 + u * leg;
                Point3d c2 = c1 + left * (fold * width);
                return new List<Point3d> { c0, c1, c2, c2 - u * leg };
            }
            return fullLength ? new List<Point3d> { pts[0], pts[0] + u * sol.RunLength } : pts;
        }

        /// <summary>Draws the plan block, inserts it with the STAIR XData and stores the record.</summary>
        private static string Build(Transaction tr, Database db, List<Point3d> path, StairSolution sol, string typeKey,
            int side, RailMode rail, List<WallMaster> walls)
        {
            var rec = StairRecord.From(sol);
            rec.TypeKey = typeKey;
            rec.Side = side;
            rec.Rail = (int)rail;
            rec.Path = new List<Point3d>(path);
            var cl = StairPath.Centerline(path, rec.Width, side);
            rec.Profile = StairPath.Runs(cl, rec.Risers, rec.Going, rec.Width);

            WallXData.EnsureRegApp(tr, db);
            LayerStandards.EnsureLayer(tr, db, StairLayer);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var def = new BlockTableRecord { Name = "MELBELIX_STAIR_" + rec.Id.ToString("N") };
            ObjectId defId = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            int placed = DrawPlan(tr, def, rec, cl, walls);
            // The reference sits at the origin, so the block's coordinates are world coordinates:
            // readers shift the stored path by the block's position and find it where it was built.
            var br = new BlockReference(Point3d.Origin, defId);
            Txn.AppendToModelSpace(tr, db, br);
            // Layer and XData once the reference is in its drawing: a floor file edited as a side
            // database is not the working database a loose entity looks its layer up in.
            br.Layer = StairLayer;
            br.XData = WallXData.StairXData(rec);
            StairStore.Save(tr, db, rec);
            return Report(rec, sol, cl, placed);
        }

        /// <summary>Redraws an edited stair into its own block and record; the id and handle stay.</summary>
        private static string Rebuild(Transaction tr, Database db, ObjectId id, StairRecord old, double h, double w,
            RailMode rail, int side)
        {
            var sol = StairSolver.Solve(h, 0, w, old.TypeKey == "U" ? "U" : "straight");
            if (!sol.Ok) return "error: " + sol.Reason + " — the stair is unchanged";
            var path = old.Path;
            if (old.TypeKey == "U" && path.Count == 4)
            {
                // The U's flights move with the new width and going: rebuilt from the entry edge,
                // the side of the first flight that the stored axis was offset from.
                Vector3d u = (path[1] - path[0]).GetNormal();
                Point3d edge = path[0] - Left(u) * (old.Side * old.Width / 2);
                // It keeps the way it folded, unless its side was flipped.
                int fold = (path[2] - path[1]).DotProduct(Left(u)) >= 0 ? 1 : -1;
                if (side != old.Side) fold = -fold;
                path = ShapePath(new List<Point3d> { edge, edge + u }, sol, w, side, true, fold);
            }
            var walls = WallBuilder.EnumerateMasters(tr, db);
            // The edited stair meets the site rules as a new one does, clear of every stair but itself.
            var why = StairPath.ValidatePath(path, w) ?? SiteCheck(tr, db, walls, StairPath.Centerline(path, w, side), w, old.Id);
            if (why != null) return "error: " + why + " — the stair is unchanged";

            var rec = StairRecord.From(sol);
            rec.Id = old.Id;
            rec.TypeKey = old.TypeKey;
            rec.Side = side;
            rec.Rail = (int)rail;
            rec.Path = new List<Point3d>(path);
            var cl = StairPath.Centerline(path, w, side);
            rec.Profile = StairPath.Runs(cl, rec.Risers, rec.Going, rec.Width);

            var br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
            var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite);
            foreach (ObjectId e in def) tr.GetObject(e, OpenMode.ForWrite).Erase();
            int placed = DrawPlan(tr, def, rec, cl, walls);
            br.XData = WallXData.StairXData(rec);
            StairStore.Save(tr, db, rec);
            return Report(rec, sol, cl, placed).Replace("stair placed", "stair updated");
        }

        /// <summary>The plan lines into the block; returns how many treads fit.</summary>
        private static int DrawPlan(Transaction tr, BlockTableRecord def, StairRecord rec, List<Point3d> cl, List<WallMaster> walls)
        {
            var rail = (RailMode)rec.Rail;
            if (rail == RailMode.Auto)
            {
                // Auto rails the sides that no wall runs along.
                bool l = !AlongAnyWall(walls, cl, rec.Width / 2, 1), r = !AlongAnyWall(walls, cl, rec.Width / 2, -1);
                rail = l && r ? RailMode.Both : l ? RailMode.Left : r ? RailMode.Right : RailMode.None;
            }
            var segs = StairPath.Plan(cl, rec.Going, rec.Width, Math.Max(1, rec.Risers - 1), rail, out int placed);
            foreach (StairSeg s in segs)
            {
                // Layer 0 inside the block, so the lines take the reference's layer.
                var line = new Line(s.A, s.B) { Layer = "0" };
                def.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            return placed;
        }

        private static string Report(StairRecord rec, StairSolution sol, List<Point3d> cl, int placed)
        {
            string profile = string.Join(" -> ", rec.Profile.Select(r =>
                !r.Landing ? $"Flight {r.Risers}r" : r.Steps > 0 ? $"Landing +{r.Steps} steps" : "Landing"));
            string msg = $"stair placed: {rec.TypeKey}, {rec.Risers} risers x {rec.Riser:0.#} mm, {sol.Treads} treads x " +
                         $"{rec.Going:0.#} mm going (2R+T = {2 * rec.Riser + rec.Going:0.#}, pitch {sol.PitchDeg:0.#}°), " +
                         $"width {rec.Width:0}, profile {profile}, entry ({cl[0].X:0},{cl[0].Y:0})";
            // A path shorter than the solved run is drawn as far as it goes, and said so.
            if (placed < sol.Treads)
                msg += $"; only {placed} of {sol.Treads} treads fit along the path — a {rec.TypeKey} flight needs {sol.RunLength:0} mm";
            return msg;
        }

        private static StairRecord Read(Transaction tr, Database db, ObjectId id)
        {
            if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference br)) return null;
            if (!WallXData.TryReadId(br, "STAIR", out Guid sid)) return null;
            var rec = StairStore.Load(tr, db, sid);
            if (rec != null && rec.Path.Count >= 2) return rec;
            return WallXData.TryReadStair(br, out var inline) ? inline : null;
        }

        private static bool PromptEdit(Editor ed, StairRecord rec, out double h, out double w, out int rail, out int side)
        {
            h = rec.Height; w = rec.Width; rail = rec.Rail; side = rec.Side;
            if (!GetDouble(ed, "Floor-to-floor height", rec.Height, out h)) return false;
            if (!GetDouble(ed, "Stair width", rec.Width, out w)) return false;
            var ko = new PromptKeywordOptions("\nRailing");
            foreach (var n in Enum.GetNames(typeof(RailMode))) ko.Keywords.Add(n);
            ko.Keywords.Default = ((RailMode)Math.Max(0, Math.Min(4, rec.Rail))).ToString();
            var kr = ed.GetKeywords(ko);
            if (kr.Status != PromptStatus.OK) return false;
            rail = (int)Enum.Parse(typeof(RailMode), kr.StringResult);
            var fo = new PromptKeywordOptions("\nFlip width side?");
            fo.Keywords.Add("Yes"); fo.Keywords.Add("No"); fo.Keywords.Default = "No";
            var fr = ed.GetKeywords(fo);
            if (fr.Status != PromptStatus.OK) return false;
            if (fr.StringResult == "Yes") side = -side;
            return true;
        }

        internal static bool GetDouble(Editor ed, string what, double def, out double value)
        {
            value = def;
            var o = new PromptDoubleOptions($"\n{what} <{def:0.###}>: ")
            {
                AllowNegative = false, AllowZero = false, AllowNone = true, DefaultValue = def, UseDefaultValue = true
            };
            var r = ed.GetDouble(o);
            if (r.Status == PromptStatus.None) return true;
            if (r.Status != PromptStatus.OK) return false;
            value = r.Value;
            return true;
        }

        // ---------- site rules ----------

        /// <summary>
        /// Why the stair cannot stand there, or null: its body stays inside the room its entry is
        /// in, clear of every wall face and of the stairs already there, the entry has a clear
        /// square in front of it, and one long side runs along a wall.
        /// </summary>
        private static string SiteCheck(Transaction tr, Database db, List<WallMaster> walls, List<Point3d> cl, double width, Guid self = default(Guid))
        {
            double half = width / 2;
            var body = Body(cl, half);
            foreach (var m in walls)
                foreach (var band in Bands(m))
                    foreach (var q in body)
                        if (Overlap(q, band))
                        {
                            var c = Mid(q);
                            return $"the stair body near ({c.X:0},{c.Y:0}) runs into a wall ({m.Role}) — keep it clear of every wall face";
                        }

            // Nor may it stand on a stair already there.
            foreach (var other in StairStore.LoadAll(tr, db).Where(r => r.Path.Count >= 2 && r.Id != self))
            {
                var ob = Body(StairPath.Centerline(other.Path, other.Width, other.Side), other.Width / 2);
                foreach (var q in body)
                    if (ob.Any(o => Overlap(q, o)))
                    {
                        var c = Mid(q);
                        return $"the stair body near ({c.X:0},{c.Y:0}) runs into the stair already there — keep stairs apart";
                    }
            }

            Vector3d d0 = (cl[1] - cl[0]).GetNormal();
            var room = RoomStore.LoadAll(tr, db).FirstOrDefault(r => r.Boundary.Count >= 3 && RoomGeometry.Contains(r.Boundary, Mid(body[0])));
            if (room != null)
                foreach (var q in body)
                    foreach (var p in q)
                    {
                        // A corner pulled a touch towards the middle, so a body flush with the
                        // room's edge is inside.
                        var pin = p + (Mid(q) - p).GetNormal() * Touch;
                        if (!RoomGeometry.Contains(room.Boundary, pin))
                            return $"the stair leaves the room '{RoomName(room)}' at ({p.X:0},{p.Y:0}) — keep its body inside the room";
                    }

            var approach = Quad(cl[0] - d0 * width, cl[0], half);
            if (walls.Any(m => Bands(m).Any(b => Overlap(approach, b))))
                return $"the entry at ({cl[0].X:0},{cl[0].Y:0}) faces a wall — leave a clear {width:0} mm square in front of the first step";
            if (room != null && !RoomGeometry.Contains(room.Boundary, Mid(approach)))
                return $"the entry at ({cl[0].X:0},{cl[0].Y:0}) opens outside the room '{RoomName(room)}' — turn the stair so it is entered from the room";

            if (!AlongAnyWall(walls, cl, half, 1) && !AlongAnyWall(walls, cl, half, -1))
                return "no long side of the stair runs along a wall — set one side against a wall face (an exterior wall preferred)";
            return null;
        }

        /// <summary>+1 to put the body on the left of the corner line, -1 on the right: away from the wall nearest the first corner.</summary>
        private static int AwayFromNearestWall(List<WallMaster> walls, Point3d p0, Point3d p1)
        {
            Vector3d left = Left((p1 - p0).GetNormal());
            double best = double.MaxValue, lateral = 0;
            foreach (var m in walls)
            {
                if (m.Centerline.Count < 2) continue;
                WallBuilder.ClosestAlong(m.Centerline, p0, out double along, out double dist);
                if (dist >= best || !WallBuilder.PointAtDist(m.Centerline, along, out Point3d q, out _)) continue;
                best = dist;
                lateral = (q - p0).DotProduct(left);
            }
            return lateral > 0 ? -1 : 1;
        }

        /// <summary>Whether a wall face runs along the side (+1 left, -1 right) of a leg longer than the stair is wide.</summary>
        private static bool AlongAnyWall(List<WallMaster> walls, List<Point3d> cl, double half, int sideSign)
        {
            var off = WallBuilder.VertexOffsets(cl, sideSign * half);
            for (int i = 0; i + 1 < cl.Count; i++)
            {
                // Only the flights' sides are long sides; a landing's far edge is not.
                if (cl[i].DistanceTo(cl[i + 1]) <= 2 * half + 1e-6) continue;
                Point3d a = off[i], b = off[i + 1];
                Vector3d s = (b - a).GetNormal();
                foreach (var m in walls)
                    for (int k = 0; k + 1 < m.Centerline.Count; k++)
                    {
                        Point3d wa = m.Centerline[k], wb = m.Centerline[k + 1];
                        double wl = wa.DistanceTo(wb);
                        if (wl < 1e-6) continue;
                        Vector3d wd = (wb - wa) / wl;
                        if (Math.Abs(wd.X * s.Y - wd.Y * s.X) > 0.02) continue;          // not parallel
                        Point3d mid = a + (b - a) * 0.5;
                        double gap = Math.Abs((mid - wa).DotProduct(Left(wd))) - m.Width / 2;
                        if (gap < -Touch || gap > AlongWallGap) continue;
                        double ta = (a - wa).DotProduct(wd), tb = (b - wa).DotProduct(wd);
                        double overlap = Math.Min(wl, Math.Max(ta, tb)) - Math.Max(0, Math.Min(ta, tb));
                        // At least half the side against the wall.
                        if (overlap >= 0.5 * a.DistanceTo(b)) return true;
                    }
            }
            return false;
        }

        /// <summary>One rectangle per leg, lengthened half a width past each turn so the landings are covered.</summary>
        private static List<Point3d[]> Body(List<Point3d> cl, double half)
        {
            var quads = new List<Point3d[]>();
            for (int i = 0; i + 1 < cl.Count; i++)
            {
                Vector3d d = cl[i + 1] - cl[i];
                if (d.Length < 1e-6) continue;
                d = d.GetNormal();
                Point3d a = i > 0 ? cl[i] - d * half : cl[i];
                Point3d b = i + 2 < cl.Count ? cl[i + 1] + d * half : cl[i + 1];
                quads.Add(Quad(a, b, half));
            }
            return quads;
        }

        /// <summary>The wall's solid: a rectangle of its width along each axis segment.</summary>
        private static IEnumerable<Point3d[]> Bands(WallMaster m)
        {
            for (int i = 0; i + 1 < m.Centerline.Count; i++)
                if (m.Centerline[i].DistanceTo(m.Centerline[i + 1]) > 1e-6)
                    yield return Quad(m.Centerline[i], m.Centerline[i + 1], m.Width / 2);
        }

        private static Point3d[] Quad(Point3d a, Point3d b, double half)
        {
            Vector3d n = Left((b - a).GetNormal()) * half;
            return new[] { a + n, b + n, b - n, a - n };
        }

        /// <summary>Two convex outlines overlap by more than a touch (separating-axis test).</summary>
        private static bool Overlap(Point3d[] p, Point3d[] q)
        {
            foreach (var poly in new[] { p, q })
                for (int i = 0; i < poly.Length; i++)
                {
                    Vector3d e = poly[(i + 1) % poly.Length] - poly[i];
                    if (e.Length < 1e-9) continue;
                    Vector3d ax = Left(e.GetNormal());
                    double pMin = p.Min(v => v.GetAsVector().DotProduct(ax)), pMax = p.Max(v => v.GetAsVector().DotProduct(ax));
                    double qMin = q.Min(v => v.GetAsVector().DotProduct(ax)), qMax = q.Max(v => v.GetAsVector().DotProduct(ax));
                    if (pMax <= qMin + Touch || qMax <= pMin + Touch) return false;
                }
            return true;
        }

        private static double SignedArea(IList<Point3d> p)
        {
            double a = 0;
            for (int i = 0; i + 1 < p.Count; i++) a += p[i].X * p[i + 1].Y - p[i + 1].X * p[i].Y;
            return a / 2;
        }

        private static Point3d Mid(Point3d[] q) =>
            new Point3d(q.Average(p => p.X), q.Average(p => p.Y), 0);

        private static Vector3d Left(Vector3d d) => new Vector3d(-d.Y, d.X, 0);

        private static string RoomName(RoomRecord r) =>
            !string.IsNullOrWhiteSpace(r.Name) ? r.Name : RoomTypes.Display(r.Type);
    }
}

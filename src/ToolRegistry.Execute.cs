/*
 * Routes tool calls, each given as a name plus a JSON object of arguments, to drawing operations
 * and returns a text result for every call. Execute matches the name case-insensitively and hands
 * the arguments to a helper in this class or to a runner class. The wall and column tools are
 * hosted-aware: ProjectEdit.FloorAtWorld finds the floor xref that holds a world point. If one
 * does, the edit goes into that floor's own drawing through ProjectEdit.EditFloor, with points
 * shifted into file coordinates; otherwise it goes into the host drawing, with WallReactor
 * suspended around the transaction and walls healed afterwards. Failures come back as strings
 * starting with "error:".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    internal static partial class ToolRegistry
    {
        internal static string Execute(string name, JsonObject a)
        {
            // A null name becomes an empty string, so the switch falls through to the default
            // error message instead of throwing.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "read_drawing":
                    return ReadDrawing(a);
                case "resolve_target":
                    return ResolveTarget(a);
                case "analyze_circulation":
                    return CirculationRunner.Run(Str(a, "floor", ""));
                case "check_adjacency":
                    return DesignRunner.RunAdjacency(Str(a, "floor", ""), Str(a, "building", ""));
                case "check_clearances":
                    return DesignRunner.RunClearances(Str(a, "floor", ""));
                case "score_placement":
                {
                    // An empty points list is passed on as null rather than as an empty list, so
                    // the runner gets either real candidate points or none at all.
                    var pts0 = Pts(a, "points");
                    // StairFootprint works out the footprint from the element kind and the
                    // requested width and depth (1000 and 2000 when not given). Its Note is put in
                    // front of the runner's report, so any adjustment it made is shown first.
                    var fp = Advisor.StairFootprint(Str(a, "element", "stair"), Num(a, "width", 1000), Num(a, "depth", 2000));
                    return fp.Note + DesignRunner.RunPlacement(Str(a, "floor", ""), Str(a, "element", "stair"),
                        fp.Width, fp.Depth, pts0.Count > 0 ? pts0 : null);
                }
                case "propose_placements":
                {
                    var pts = Pts(a, "points");
                    // Builds the footprint the same way as score_placement. The options that
                    // Propose returns are later placed by index through place_proposal.
                    var fp = Advisor.StairFootprint(Str(a, "element", "stair"), Num(a, "width", 1000), Num(a, "depth", 2000));
                    return fp.Note + Advisor.Propose(Str(a, "floor", ""), Str(a, "element", "stair"),
                        fp.Width, fp.Depth, pts.Count > 0 ? pts : null);
                }
                case "place_proposal":
                    return Advisor.Place(Int(a, "option", 0), Bool(a, "confirm", false));
                case "draw_wall":
                    return DrawWall(a);
                case "edit_wall":
                    return EditWall(a);
                case "create_column_layout":
                    return CreateColumnLayout(a);
                case "delete_columns":
                    return DeleteColumns(a);
                case "delete_objects":
                    return DeleteObjects(a);
                case "delete_grid":
                    return DeleteGrid(a);
                case "draw_grid":
                    return DrawGrid(a);
                case "draw_section":
                    return DrawSection(a);
                case "draw_elevation":
                    return DrawElevation(a);
                case "add_door":
                    return PlaceOpening("door", a);
                case "add_window":
                    return PlaceOpening("window", a);
                case "swap_opening":
                    return EditOpening(a, false);
                case "delete_opening":
                    return EditOpening(a, true);
                case "setup_project":
                    // Project and names are passed as null when their keys are missing, so the
                    // scaffold can tell a missing key from an empty string. Spacing falls back to
                    // 40000.
                    return ProjectScaffold.Run(a.ContainsKey("project") ? Str(a, "project", "") : null,
                        Int(a, "floors", 1), a.ContainsKey("names") ? Str(a, "names", "") : null, Num(a, "height", 0),
                        Num(a, "base_x", 0), Num(a, "base_y", 0), Num(a, "spacing", 40000));
                case "detect_rooms":
                    return DetectRooms(a);
                case "create_room":
                    return CreateRoom(a);
                case "tag_room_areas":
                    return TagRoomAreas(a);
                case "furnish_room":
                    return FurnishRoom(a);
                case "draw_stair":
                    return DrawStair(a);
                case "draw_beam":
                    return DrawStruct(a, true);
                case "draw_slab":
                    return DrawStruct(a, false);
                case "hatch_area":
                    return HatchArea(a);
                case "place_component":
                    return PlaceComponent(a);
                case "add_dimension":
                    return AddDimension(a);
                case "add_tag":
                    return AddTag(a);
                case "update_views":
                    return UpdateViews();
                case "read_lsp_script":
                    return ReadLspScript(a);
                case "read_lsp_region":
                    return ReadLspRegion(a);
                case "apply_lsp_edit":
                    return ApplyLspEdit(a);
                case "ingest_image_plan":
                {
                    // With no path key, the pipeline uses the image last attached in the chat.
                    // mm_per_px is null when missing, and a value is passed only when the key
                    // exists.
                    var path = a.ContainsKey("path") ? Str(a, "path", "") : AgentPalette.LastChatImagePath;
                    var origin = new Point3d(Num(a, "base_x", 0), Num(a, "base_y", 0), 0);
                    return ImageCommands.RunPipeline(path, origin, a.ContainsKey("mm_per_px") ? (double?)Num(a, "mm_per_px", 0) : null);
                }
                case "ask_user":
                    return AskUser(a);
                case "create_drawing":
                    return CreateDrawing(a);
                case "switch_drawing":
                    return SwitchDrawing(a);
                case "export_sheets":
                    return ExportSheets(a);
                case "ingest_review":
                    return IngestReview(a);
                case "ingest_stage":
                    return IngestStage(a);
                case "ingest_build":
                    return IngestBuild(a);
                case "generate_layout":
                    return GenerateLayout(a);
                case "copy_objects":
                    return CopyObjects(a);
                case "critique_plan":
                    return CritiqueRunner.Run(Str(a, "floor", ""));
                default:
                    return $"error: '{name}' is not a registered Drariza tool — only the deterministic CC command tools may be called (no free drawing, no raw entities).";
            }
        }
        private static string ReadDrawing(JsonObject a)
        {
            // The drawing summary is always returned. When a floor is named, the floor's summary,
            // or the reason it could not be resolved, is added inside the transaction because
            // FloorReader needs tr and db.
            string s = DrawingSummary.Build();
            string floor = Str(a, "floor", "");
            if (floor.Length > 0)
            {
                Txn.Run((tr, db) =>
                {
                    var tgt = FloorReader.Resolve(tr, db, floor, out string err);
                    s += tgt == null ? "\n" + err : "\n" + FloorReader.Read(tr, db, tgt).Summary(60);
                });
            }
            return s;
        }

        private static string ResolveTarget(JsonObject a)
        {
            // An empty request is refused before any transaction is opened.
            string req = Str(a, "request", "");
            if (req.Length == 0) return "error: request text required";
            ResolvedIntent intent = Txn.Run<ResolvedIntent>((tr, db) => TargetFinder.Resolve(tr, db, req));
            // Target points are highlighted only when the resolver found some. The report is
            // trimmed and followed by the intent as JSON, so the caller gets both readable and
            // structured output.
            if (intent.TargetPoints.Count > 0) DryRunHighlight.Show(intent.TargetPoints, 5000);
            return intent.Report.TrimEnd() + "\nResolvedIntent: " + intent.ToJson();
        }
        // --- hosted-aware drawing tools ---
        // These create in the host DWG or (hosted) into the floor's own drawing, then reload the xref.
        private static string DrawWall(JsonObject a)
        {
            var pts = Pts(a, "points");
            if (pts.Count < 2) return "error: need at least two [x,y] points";
            // Any role that starts with "int", in any case, counts as interior. For example,
            // "Interior" gives INT-WALLS with a default width of 150, while "exterior" or a
            // missing role gives EXT-WALLS with 200.
            bool interior = Str(a, "role", "").StartsWith("int", StringComparison.OrdinalIgnoreCase);
            string role = interior ? "INT-WALLS" : "EXT-WALLS";
            double width = Num(a, "width", interior ? 150 : 200);
            bool hatch = Bool(a, "hatch", false);
            // resolve the spot to a floor (None = host drawing) — same resolution as `place`
            ProjectEdit.FloorHit hit = null;
            // Only the midpoint of the first and last points is used to pick the floor. For points
            // (0,0), (4000,0), (4000,3000) the probe is (2000,1500), so a polyline that leaves
            // that floor is still written wholly into it.
            Txn.Run((tr, db) => hit = ProjectEdit.FloorAtWorld(tr, db, new Point3d((pts[0].X + pts[pts.Count - 1].X) / 2, (pts[0].Y + pts[pts.Count - 1].Y) / 2, 0)));
            if (hit != null)
            {
                // Floor drawings store geometry relative to their insertion, so subtracting the
                // floor offset turns world points into that file's coordinates.
                var filePts = pts.Select(p => p - hit.Offset).ToList();
                // Creation and healing share the floor edit, so the floor file is saved with walls
                // that are already joined.
                if (!ProjectEdit.EditFloor(hit.AbsPath, (t, fdb) => { WallBuilder.CreateAxis(t, fdb, filePts, width, role, fill: hatch); WallHealer.HealAll(t, fdb); }))
                    return "error: wall creation in " + hit.File + " failed";
                return $"wall drawn into {hit.File} ({role}, w {width:0.#}, {pts.Count} points); the xref reloads automatically";
            }
            // host drawing: create + heal, with the wall reactor PAUSED so the reflow doeesn't
            // re-enter mid-edit (its pass participates in our transaction and would otherwise
            // silently drop the wall from the drawing — the original "line appears, tool says
            // done, but nothing's there" failure). We then heal from a separate transaction.
            Guid id = Guid.Empty;
            WallReactor.Suspend();
            try { Txn.Run((tr, db) => id = WallBuilder.CreateAxis(tr, db, pts, width, role, fill: hatch)); }
            finally { WallReactor.Resume(); }
            // Healing runs only after the creating transaction has committed and the reactor has
            // resumed, which keeps the new wall in the database while joins are rebuilt.
            WallHealer.Heal(null);
            WallReactor.Start();
            return $"wall drawn: {pts.Count} points, width {width:0.#}, {role}";
        }

        // Redraw (modify) an existing wall's centerline: args `at:[[x,y]]` — one point on/near the wall's
        // current centerline (from resolve_target / read_drawing), `points:[[x,y],…]` — its new centerline,
        // optional `width` to change its thickness. Hosted-aware like draw_wall (edit the floor's own drawing
        // for a floor xref's wall). Preserves the wall's id + role groups; reflows the wall's host cavity and joins.
        private static string EditWall(JsonObject a)
        {
            var at = Pts(a, "at");
            if (at.Count == 0) return "error: pass at:[[x,y]] — one point on/near the wall's CURRENT centerline (from resolve_target or read_drawing)";
            var newPts = Pts(a, "points");
            if (newPts.Count < 2) return "error: need at least two [x,y] points for the wall's NEW centerline";
            // Setting a width of 0 or 1 keeps the current width too, since SetWallCenterline only
            // applies a value above 1.
            double newWidth = Num(a, "width", 0);                 // 0 = keep the wall's current width
            Point3d pick = at[0];
            // hosted-aware: does the pick land inside a floor?
            ProjectEdit.FloorHit hit = null;
            Txn.Run((tr, db) => hit = ProjectEdit.FloorAtWorld(tr, db, pick));
            if (hit != null)
            {
                var filePick = pick - hit.Offset;
                var filePts = newPts.Select(p => p - hit.Offset).ToList();
                string error = null;
                var reflow = new List<string>();
                // A true result from EditFloor only means the edit ran. A "no wall found" message
                // set inside the callback is still returned through error.
                if (!ProjectEdit.EditFloor(hit.AbsPath, (t, fdb) => { var e = SetWallCenterline(t, fdb, filePick, filePts, newWidth); if (e != null) error = e; }))
                    return "error: wall edit in " + hit.File + " failed";
                return error ?? $"wall centerline updated in {hit.File} ({newPts.Count} points); " + "the xref reloads automatically"
                    + (reflow.Count > 0 ? "\n" + string.Join("\n", reflow) : "");
            }
            // host drawing: edit the axis, then reflow the wall's cavity + join, with the wall
            // reactor paused (mirrors draw_wall's DrawWall path).
            string hostError = null;
            WallReactor.Suspend();
            // The pick and the new points are used in world coordinates here, with no offset,
            // because the wall lives in the host drawing.
            // The rooms to reflow are those along the wall's old and new centerlines.
            var dirty = new List<Point3d>();
            // The wall's old centerline is read before it is overwritten, so the reflow also
            // covers rooms the wall has left. FindWallAxisId runs again inside SetWallCenterline
            // with the same pick in the same unchanged transaction, so both calls find the same
            // wall. If no wall is found, dirty stays empty and hostError holds the message.
            try { Txn.Run((tr, db) => { var id = FindWallAxisId(tr, db, pick); if (id != null) dirty.AddRange(WallXData.ReadCenterline((Entity)tr.GetObject(id.Value, OpenMode.ForRead))); hostError = SetWallCenterline(tr, db, pick, newPts, newWidth); }); }
            finally { WallReactor.Resume(); }
            // When no wall matched, the method returns before any healing or reflow runs.
            if (hostError != null) return hostError;
            var notes = new List<string>();
            WallReactor.Suspend();
            try
            {
                Txn.Run((tr, db) => WallHealer.HealAll(tr, db, null));
                // Healing commits in its own transaction first, so the reflow sees the joined
                // geometry. For example, an old 2-point centerline plus a new 3-point one gives 5
                // reflow points.
                Txn.Run((tr, db) => notes = WallStructures.ReflowAll(tr, db, dirty.Concat(newPts).ToList()));    // re-add stud cavities / door frames around the edited wall
            }
            finally { WallReactor.Resume(); }
            WallReactor.Start();
            // The width is shown only when it was actually changed, using the same above-1
            // threshold.
            return $"wall centerline updated: {newPts.Count} points" + (newWidth > 1 ? $", width {newWidth:0.#}" : "")
                + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "");
        }

        // Find the wall-axis polyline whose centerline passes nearest `pick` (within half its width + slack,
        // capped at 600mm) and replace its vertex chain with `newPts`, preserving its XData identity + role
        // groups (and width unless overridden). Returns an error message on failure, null on success.
        private static string SetWallCenterline(Transaction tr, Database db, Point3d pick, List<Point3d> newPts, double newWidth)
        {
            // Vertices are rewritten in place rather than by building a new entity, so the
            // ObjectId and XData owner stay the same.
            ObjectId? bestId = FindWallAxisId(tr, db, pick);
            if (bestId == null) return "error: no wall found near that point — pass at:[[x,y]] closer to the wall's centerline (use resolve_target or read_drawing to get its exact coordinates)";
            var pl = (Polyline)tr.GetObject(bestId.Value, OpenMode.ForWrite);
            // If the axis XData cannot be read, the method returns before any vertex is touched.
            if (!WallXData.ReadAxis(pl, out var wid, out var group, out var width, out bool hatch)) return "error: the found entity isn't a valid wall axis";
            while (pl.NumberOfVertices > newPts.Count) pl.RemoveVertexAt(pl.NumberOfVertices - 1);
            for (int k = 0; k < newPts.Count; k++)
            {
                var q = new Point2d(newPts[k].X, newPts[k].Y);
                if (k < pl.NumberOfVertices) pl.SetPointAt(k, q); else pl.AddVertexAt(k, q, 0, 0, 0);
            }
            if (newWidth > 1) width = newWidth;
            // The XData is rebuilt from the values read above, so the id, group and hatch flag
            // carry over and only the width may change.
            pl.XData = WallXData.AxisXData(wid, group, width, hatch);
            return null;
        }

        // The axis polyline whose centerline passes nearest `pick` (within half its width + slack, capped at
        // 600mm) — the wall being edited. Shared by SetWallCenterline.
        private static ObjectId? FindWallAxisId(Transaction tr, Database db, Point3d pick)
        {
            // Only model space is scanned. Entities without the AXIS marker, with unreadable axis
            // data, or with fewer than two centerline points are skipped.
            ObjectId? best = null;
            double bestDist = double.MaxValue;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e) || WallXData.Marker(e) != "AXIS") continue;
                if (!WallXData.ReadAxis(e, out _, out _, out double w, out _)) continue;
                var cl = WallXData.ReadCenterline(e); if (cl.Count < 2) continue;
                WallBuilder.ClosestAlong(cl, pick, out _, out double d);
                // 600 is a floor, not a cap. A wall 200 wide gives max(250, 600) = 600, and a wall
                // 1500 wide gives max(900, 600) = 900.
                double limit = Math.Max(w * 0.5 + 150, 600);                      // within the wall's thickness + slack
                // The strict less-than means that when two walls are equally close, the first one
                // found in model space wins. Null is returned when nothing is within its limit.
                if (d <= limit && d < bestDist) { bestDist = d; best = id; }
            }
            return best;
        }
        // --- COLUMNS as a command: column locations, passed as points, become column blocks —
        //     replacing existing columns at those points, placing the columns, and healing the walls
        //     around them.
        private static string CreateColumnLayout(JsonObject a)
        {
            var pts = Pts(a, "points"); if (pts.Count == 0) return "error: no [x,y] points given";
            // Depth defaults to the width, so passing only width gives a square column, or a round
            // one of that diameter.
            double w = Num(a, "width", Config.ColumnSize);            // mm across X, or the diameter when round
            double d = Num(a, "depth", w);                             // mm across Y (square: = width)
            bool round = Bool(a, "round", false);
            bool poche = Bool(a, "poche", true);
            bool replace = Bool(a, "replace", true);
            // The match radius for existing columns is the larger of the two sizes, with a minimum
            // of 300. For example, 400x600 gives 600 and 250x250 gives 300.
            double tol = Math.Max(Math.Max(w, d), 300);                                // a column is ≤ max(w,d)

            // group the points by the floor that hosts them (None = the host drawing itself)
            var hostPts = new List<Point3d>();
            // Keys are absolute floor paths compared without regard to case, so points on the same
            // floor file are collected into a single edit.
            var floors = new Dictionary<string, (string file, Vector3d off, List<Point3d> pts)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in pts)
            {
                ProjectEdit.FloorHit hit = null;
                // Each point gets its own short read transaction to find the floor that contains
                // it.
                Txn.Run((tr, db) => hit = ProjectEdit.FloorAtWorld(tr, db, p));
                if (hit == null) { hostPts.Add(p); continue; }
                // The tuple is a value copy, but its list is a shared reference, so adding to
                // g.pts fills the list stored in the dictionary.
                if (!floors.TryGetValue(hit.AbsPath, out var g)) { g = (hit.File, hit.Offset, new List<Point3d>()); floors[hit.AbsPath] = g; }
                g.pts.Add(p - hit.Offset);
            }

            int placed = 0, replaced = 0;
            var where = new List<string>();
            if (replace)
            {
                WallReactor.Suspend();
                // The host erase uses every world point, including those later sent to floors, so
                // columns in the host drawing at those spots are cleared too.
                try { Txn.Run((tr, db) => replaced += EraseColumnsNear(tr, db, pts, tol)); } finally { WallReactor.Resume(); }
            }
            foreach (var kv in floors)
            {
                int rep = 0; var filePts = kv.Value.pts;
                // Each floor is erased, filled and healed in one edit. If a floor fails, the
                // method returns at once; floors already edited keep their columns, and the
                // message gives how many were placed.
                if (!ProjectEdit.EditFloor(kv.Key, (t, fdb) =>
                {
                    if (replace) rep = EraseColumnsNear(t, fdb, filePts, tol);
                    foreach (var q in filePts) ColumnCommands.PlaceColumn(t, fdb, q, w, d, round, poche);
                    WallHealer.HealAll(t, fdb, null);
                }))
                    return "error: column placement in " + kv.Value.file + " failed" + (placed > 0 ? $" ({placed} already placed elsewhere)" : "");
                replaced += rep; placed += filePts.Count; where.Add($"{filePts.Count} into {kv.Value.file}");
            }
            if (hostPts.Count > 0)
            {
                WallReactor.Suspend();
                // All host columns go in one transaction with the reactor suspended. Replacement
                // in the host drawing was already done above, so it is not repeated here.
                try { Txn.Run((tr, db) => { foreach (var p in hostPts) ColumnCommands.PlaceColumn(tr, db, p, w, d, round, poche); }); }
                finally { WallReactor.Resume(); }
                placed += hostPts.Count; where.Add($"{hostPts.Count} in the host drawing");
            }
            // The final heal and reactor restart run even when every point landed in a floor.
            WallHealer.Heal(null);
            WallReactor.Start();
            return $"{placed} column(s) placed ({(round ? $"round Ø{w:0.#}" : $"{w:0.#}x{d:0.#}")}{(poche ? ", solid poché" : "")}) — "
                 + string.Join(", ", where) + (replaced > 0 ? $"; {replaced} existing column(s) at those points replaced" : "") + "; walls healed around them";
        }
        private static string DeleteColumns(JsonObject a)
        {
            var pts = Pts(a, "points"); if (pts.Count == 0) return "error: no [x,y] points given";
            // The default search radius of 600 applies to host columns and floor columns alike.
            double tol = Num(a, "tolerance", 600);
            int erased = 0;
            WallReactor.Suspend();
            // Host columns are erased first, using world coordinates, before the floor files are
            // searched.
            try { Txn.Run((tr, db) => erased += EraseColumnsNear(tr, db, pts, tol)); } finally { WallReactor.Resume(); }
            // columns may also live inside a floor xref
            var floors = new Dictionary<string, (string file, List<Point3d> pts)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in pts)
            {
                ProjectEdit.FloorHit hit = null; Txn.Run((tr, db) => hit = ProjectEdit.FloorAtWorld(tr, db, p));
                if (hit == null) continue;
                if (!floors.TryGetValue(hit.AbsPath, out var g)) { g = (hit.File, new List<Point3d>()); floors[hit.AbsPath] = g; }
                g.pts.Add(p - hit.Offset);
            }
            foreach (var kv in floors)
            {
                int n = 0;
                // EditFloor's return value is not checked, so a floor whose edit did not run adds
                // nothing to erased. Walls in a floor are healed only when something there was
                // erased.
                ProjectEdit.EditFloor(kv.Key, (t, fdb) => { n = EraseColumnsNear(t, fdb, kv.Value.pts, tol); if (n > 0) WallHealer.HealAll(t, fdb, null); });
                erased += n;
            }
            WallHealer.Heal(null);
            WallReactor.Start();
            // The error message is returned only when no column was erased anywhere, host or
            // floors.
            return erased > 0 ? $"{erased} column(s) deleted; walls healed back" : $"error: no columns found within {tol:0}mm of the given point(s)";
        }
    }
}

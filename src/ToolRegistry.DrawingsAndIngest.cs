using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using PropertySpec = System.ValueTuple<string, string, string>;

namespace FentaLix
{
    internal static partial class ToolRegistry
    {
        /// <summary>Schema properties plus one array-of-[x,y] property.</summary>
        private static JsonObject PropsWithPoints(string pointsName, string pointsDesc, params (string, string, string)[] rest)
            => AddPointsProp(Props(rest), pointsName, pointsDesc);

        /// <summary>Adds the array-of-[x,y] schema property.</summary>
        private static JsonObject AddPointsProp(JsonObject o, string pointsName, string pointsDesc)
        {
            o[pointsName] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "number" },
                    ["minItems"] = 2,
                },
                ["description"] = pointsDesc,
            };
            return o;
        }

        /// <summary>
        /// Decision point: poses the user a multiple-choice question in the palette. The
        /// user's click on a button arrives as the next message.
        /// </summary>
        private static string AskUser(JsonObject a)
        {
            string question = Str(a, "question", "").Trim();
            // Blanks and duplicates are dropped before the limit is applied, so "A|A|B" gives two
            // options and a fifth distinct option is silently ignored.
            List<string> options = Str(a, "options", "").Split('|')
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().Take(4).ToList();
            // A question needs at least two distinct, non-empty options. The buttons are never
            // shown with just one.
            if (question.Length == 0 || options.Count < 2)
                return "error: pass question plus 2-4 options separated by '|' (e.g. options:\"Yes|No\")";
            AgentPalette.ShowAskOptions(question, options);
            return "the question is on screen with its option buttons — END your turn now with one short sentence " +
                   "pointing at it; the user's choice arrives as the next message. Do not list the options again in prose.";
        }

        // ---- multi-drawing control ---------------------------------------------

        /// <summary>
        /// Creates a new .dwg (in a folder of the model's choosing) and switches to its tab.
        /// Never overwrites an existing file.
        /// </summary>
        private static string CreateDrawing(JsonObject a)
        {
            if (MelbelixApp.Headless) return "error: create_drawing needs interactive AutoCAD (it opens a new drawing tab)";
            return CreateDrawingUi(a);
        }

        /// <summary>
        /// NoInlining keeps the AutoCAD document-manager references inside this method, so the
        /// Headless check in the caller runs before those types are touched.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string CreateDrawingUi(JsonObject a)
        {
            string folder = Str(a, "folder", "").Trim(), name = Str(a, "name", "").Trim();
            if (folder.Length == 0 || name.Length == 0)
                return "error: pass folder (absolute path — created if missing) and name (the new .dwg file name)";
            if (!name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) name += ".dwg";
            string path;
            try { System.IO.Directory.CreateDirectory(folder); path = System.IO.Path.Combine(folder, name); }
            catch (Exception ex) { return "error: could not create the folder: " + ex.Message; }
            if (System.IO.File.Exists(path))
                return "error: " + path + " already exists and is never overwritten — use switch_drawing name:\"" + name + "\" to open and work in it";
            try
            {
                // A blank database is saved first so that Open has a real file to load. The
                // File.Exists check above guarantees this never writes over an existing drawing.
                using (var db = new Database(true, true)) db.SaveAs(path, ADB.DwgVersion.AC1032);
                var doc = Core.Application.DocumentManager.Open(path, false);
                Core.Application.DocumentManager.MdiActiveDocument = doc;
            }
            catch (Exception ex) { return "error: the drawing could not be created/opened: " + ex.Message; }
            return $"created {path} and switched to it — this tab is now the ACTIVE drawing; all further work lands here";
        }

        /// <summary>
        /// Makes one of the open .dwg tabs the active drawing (name fragment), or opens a .dwg
        /// by path.
        /// </summary>
        private static string SwitchDrawing(JsonObject a)
        {
            if (MelbelixApp.Headless) return "error: switch_drawing needs interactive AutoCAD (it changes the active tab)";
            return SwitchDrawingUi(a);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SwitchDrawingUi(JsonObject a)
        {
            string name = Str(a, "name", "").Trim();
            var dm = Core.Application.DocumentManager;
            var open = new List<Document>();
            foreach (Document d in dm) open.Add(d);
            string list = string.Join(", ", open.Select(d => System.IO.Path.GetFileName(d.Name)));
            if (name.Length == 0) return "error: pass name — a fragment of an open tab's file name, or a full .dwg path to open. Open tabs: " + list;
            // Matching is a case-insensitive substring test on the file name, or an exact match on
            // the full path. A fragment that matches one tab switches to it even if it also looks like a path.
            var hits = open.Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) || System.IO.Path.GetFileName(d.Name).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (hits.Count == 1) { dm.MdiActiveDocument = hits[0]; return "switched to " + System.IO.Path.GetFileName(hits[0].Name) + " — it is now the ACTIVE drawing; all further work lands here"; }
            if (hits.Count > 1) return "error: several open tabs match '" + name + "': " + string.Join(", ", hits.Select(d => System.IO.Path.GetFileName(d.Name))) + " — pass a longer fragment";
            // A path is opened only after no tab matched, so a full path of an already-open
            // drawing switches to its tab instead of opening it twice.
            if (System.IO.File.Exists(name) && name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                try { var doc = Core.Application.DocumentManager.Open(name, false); dm.MdiActiveDocument = doc; return "opened " + System.IO.Path.GetFileName(name) + " in a new tab — it is now the ACTIVE drawing"; }
                catch (Exception ex) { return "error: could not open " + name + ": " + ex.Message; }
            }
            return "error: no open tab matches '" + name + "' and it is not an existing .dwg path. Open tabs: " + list;
        }

        // ---- documentation: sheet set (paper space) ----------------------------

        /// <summary>
        /// Generates the sheet set for the current model; in interactive AutoCAD the sheet
        /// file is also opened in a background tab.
        /// </summary>
        private static string ExportSheets(JsonObject a)
        {
            var o = new SheetOptions
            {
                FileName = Str(a, "file", ""), Paper = Str(a, "paper", "A1"),
                Scale = Num(a, "scale", 0),
                Project = Str(a, "project", ""), Client = Str(a, "client", ""), DrawnBy = Str(a, "drawn_by", ""),
            };
            // A scale of 0 means auto-fit. Fractions such as 0.01 are refused because the scale is
            // read as the N in 1:N, not as a ratio.
            if (o.Scale < 0 || (o.Scale > 0 && o.Scale < 1))
                return "error: scale is the 1:N denominator — pass e.g. scale:100 for 1:100, or omit it to auto-fit";
            string report;
            try { report = SheetSet.Generate(o); }
            catch (InvalidOperationException ex) { return ex.Message; }
            // Opening a tab is skipped in headless mode, so the report then carries only the
            // generator's text.
            if (!MelbelixApp.Headless) report += OpenSheetTab(report);
            return report;
        }

        /// <summary>Opens the generated sheet .dwg as a BACKGROUND tab — the model tab stays
        /// active; the user switches to the sheets when they want to review and plot.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string OpenSheetTab(string report)
        {
            // The sheet path is taken from the report text: after the first ": " and before the
            // first " — ", with any trailing " (…)" note removed. If the report wording changes,
            // this returns "" and no tab is opened, but the export itself still succeeds.
            int l = report.IndexOf(": ", StringComparison.Ordinal), r = report.IndexOf(" — ", StringComparison.Ordinal);
            if (l < 0 || r <= l) return "";
            string file = report.Substring(l + 2, r - l - 2).Trim();
            int cut = file.IndexOf(" (", StringComparison.Ordinal);
            if (cut > 0) file = file.Substring(0, cut);
            if (!System.IO.File.Exists(file)) return "";
            try
            {
                // Names are compared case-insensitively, so a file already open in a tab is not
                // opened a second time.
                foreach (object o in Core.Application.DocumentManager)
                    if (string.Equals(((Document)o).Name, file, StringComparison.OrdinalIgnoreCase))
                        return ". The sheet file is already open in a tab — switch to it to review";
                Core.Application.DocumentManager.Open(file, false);
                return ". Opened in a background tab — switch to it to review and plot (the ACTIVE drawing is unchanged)";
            }
            catch { return ""; }
        }


        // ---- sketch-to-CAD (image plan ingest) ------------------------------

        /// <summary>Accepts / rejects / fixes staged candidates by label, or accepts all.</summary>
        private static string IngestReview(JsonObject a)
        {
            var model = IngestSession.Current;
            if (model == null) return "error: no ingest session — stage one first (ingest_image_plan, or the user runs CCINGEST/CCTRACE/CCADOPT)";
            string action = Str(a, "action", "list").ToLowerInvariant();
            if (action == "list") return model.Listing();
            if (action == "accept_all")
            {
                int n = 0;
                // Only pending candidates change. Rejected ones stay rejected, so accept_all never
                // revives a rejection.
                foreach (var c in model.Items) if (c.Status == CandidateStatus.Pending) { c.Status = CandidateStatus.Accepted; n++; }
                IngestOverlay.Show(model, -1);
                return $"{n} pending candidate(s) accepted — " + IngestTail(model);
            }
            string label = Str(a, "label", "");
            Candidate cand = model.Find(label);
            if (cand == null) return "error: no staged candidate '" + label + "' — use the labels from ingest_review action=list (W=wall, O=opening, R=room, C=column, F=furniture + number)";
            switch (action)
            {
                case "accept": cand.Status = CandidateStatus.Accepted; break;
                case "reject": cand.Status = CandidateStatus.Rejected; break;
                case "fix":
                    var changes = new List<string>();
                    double mm = Num(a, "width_mm", 0);
                    if (mm > 0)
                    {
                        // The width is given in mm and converted to session units with the
                        // calibration. For a column, the single value sets both SizeA and SizeB,
                        // giving a square section.
                        double v = model.Cal.FromMm(mm);
                        if (cand.Kind == CandidateKind.Column) cand.SizeA = cand.SizeB = v; else cand.Width = v;
                        changes.Add($"width {mm:0} mm");
                    }
                    string nm = Str(a, "name", "");
                    // A name or room_type on a non-room candidate is ignored and not recorded. If
                    // nothing applied, the error below fires.
                    if (nm.Length > 0 && cand.Kind == CandidateKind.Room) { cand.Name = nm; changes.Add($"name '{nm}'"); }
                    string rt = Str(a, "room_type", "");
                    if (rt.Length > 0 && cand.Kind == CandidateKind.Room) { cand.RoomType = rt; changes.Add("type " + rt); }
                    // A wrongly-typed opening flips between door and window without re-staging.
                    string fam = Str(a, "family", "").ToLowerInvariant();
                    if (fam.Length > 0 && cand.Kind == CandidateKind.Opening)
                    {
                        if (fam != "door" && fam != "window") return "error: family must be door or window";
                        cand.Family = fam; changes.Add(fam);
                    }
                    if (changes.Count == 0) return "error: fix needs width_mm, name, room_type or family — pass what to change";
                    // The TrimStart removes the separator left when the note was empty, so a first
                    // fix reads without a leading " · ".
                    cand.Note = (cand.Note + " · fixed by the assistant: " + string.Join(", ", changes)).TrimStart(' ', '·');
                    break;
                default: return "error: action must be list, accept, reject, accept_all or fix";
            }
            IngestOverlay.Show(model, -1);
            return $"{cand.Label} [{cand.Status}] {cand.Describe(model.Cal.Factor)}\n" + IngestTail(model);
        }

        /// <summary>Adds an authored candidate (a wall centerline / room polygon / opening)
        /// straight to the session, marked accepted. Pass points:[[x,y],…] in HOST MM for
        /// walls and rooms, or x/y (+ family door|window, optional width_mm, type_key) for
        /// an opening.</summary>
        private static string IngestStage(JsonObject a)
        {
            var m = IngestSession.Current;
            if (m == null) return "error: no ingest session to stage into — run ingest_image_plan (or the user runs CCINGEST/CCTRACE/CCADOPT) first";
            string kind = Str(a, "kind", "").ToLowerInvariant();
            var pts = Pts(a, "points");

            Candidate c;
            switch (kind)
            {
                case "wall":
                    if (pts.Count < 2) return "error: a wall needs points:[[x,y],[x,y],…] — its centerline in host mm";
                    c = m.Add(CandidateKind.Wall);
                    c.Path = pts;
                    // Any role other than EXT-WALLS becomes INT-WALLS. The default width follows
                    // the role: 230 mm for exterior walls and 115 mm for interior ones.
                    c.Role = Str(a, "role", "INT-WALLS").ToUpperInvariant() == "EXT-WALLS" ? "EXT-WALLS" : "INT-WALLS";
                    c.Width = m.Cal.FromMm(Num(a, "width_mm", c.Role == "EXT-WALLS" ? 230 : 115));
                    break;
                case "room":
                    if (pts.Count < 3) return "error: a room needs points:[[x,y],…] — its boundary polygon (≥3 corners, host mm)";
                    c = m.Add(CandidateKind.Room);
                    c.Path = pts;
                    c.Center = RoomGeometry.Centroid(pts);
                    c.Name = Str(a, "name", "");
                    c.RoomType = Str(a, "room_type", "");
                    break;
                case "opening":
                    // The x/y keys must both be present, though a present null value still reads
                    // as 0.
                    if (!a.ContainsKey("x") || !a.ContainsKey("y"))
                        return "error: an opening needs x/y — its centre on the host wall (host mm)";
                    c = m.Add(CandidateKind.Opening);
                    c.Center = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0);
                    c.Family = Str(a, "family", "door").ToLowerInvariant() == "window" ? "window" : "door";
                    c.Width = m.Cal.FromMm(Num(a, "width_mm", 900));
                    string tk = Str(a, "type_key", "").Trim().ToLowerInvariant();
                    if (tk.Length > 0)
                    {
                        // type_key is checked against the family chosen just above, so a window
                        // key given with family door is refused.
                        if (!TypeCatalog.ForFamily(c.Family).Any(t => t.Key == tk))
                            return $"error: unknown {c.Family} type '{tk}' — known: " + string.Join(", ", TypeCatalog.ForFamily(c.Family).Select(t => t.Key));
                        c.TypeKey = tk;
                    }
                    break;
                default:
                    return "error: kind must be wall, room or opening";
            }
            // Authored candidates skip review: they get full confidence and are accepted straight
            // away, ready for ingest_build.
            c.Confidence = 1;
            c.Status = CandidateStatus.Accepted;
            c.Note = "staged by the assistant from the chat";
            IngestOverlay.Show(m, -1);
            return $"staged {c.Label} [{c.Status}] {c.Describe(m.Cal.Factor)}\n" + IngestTail(m);
        }

        /// <summary>Solves a labeled room program into a candidate plan and stages it as an
        /// ingest session — the ghosts appear in the drawing for the user to review — and
        /// NOTHING is built until ingest_build runs with confirm. Generator errors are
        /// returned as the result.</summary>
        private static string GenerateLayout(JsonObject a)
        {
            // Never clobber a staging session that still holds unbuilt, non-rejected
            // candidates — a second generate_layout call would wipe a half-reviewed
            // candidate set. Pass replace=true to force the overwrite.
            CandidateModel existing = IngestSession.Current;
            // A session counts as unfinished while any candidate is neither rejected nor built
            // (BuiltId still empty). A session whose items are all rejected or all built can be
            // replaced without replace=true.
            if (existing != null && existing.Items.Any(c => c.Status != CandidateStatus.Rejected && c.BuiltId == Guid.Empty)
                && !Bool(a, "replace", false))
                return "error: a staging session with UNBUILT candidates is already open (" + existing.SourceDesc +
                       ") — finish it (ingest_review / ingest_build) or pass replace=true to discard it and stage the new layout instead";

            var brief = new ResidentialBrief
            {
                Bhk = (int)Num(a, "bhk", 0),
                WidthMm = Num(a, "width_mm", 0),
                DepthMm = Num(a, "depth_mm", 0),
                Toilets = (int)Num(a, "toilets", 0),
                // "norther"/"NORTH" → N: only the first letter steers which wall the door is on.
                Entrance = (Str(a, "entrance", "S").Trim().ToUpperInvariant() + "S")[0],
            };
            foreach (string part in Str(a, "extras", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                brief.Extras.Add(part.Trim());
            if (brief.Bhk < 1)
                return "error: pass bhk 1..4 — the bedroom count including the master ('2BHK' = bhk:2); add width_mm/depth_mm when the user gave a footprint, omit both to derive one";
            // Exactly one of width and depth being positive is refused. Both zero means derive a
            // footprint, and both positive means use the envelope as given.
            if ((brief.WidthMm > 0) != (brief.DepthMm > 0))
                return "error: pass width_mm AND depth_mm together (the overall envelope), or omit both to derive a footprint from the program";
            try
            {
                // Apply the shipped preset library and reload the drawing's preset registry,
                // so generation doesn't depend on which presets happened to be loaded.
                MelbelixTypes.RegisterAll();
                string imported = "";
                try { imported = PresetLibrary.AutoImport(Core.Application.DocumentManager.MdiActiveDocument); }
                catch { /* presets are optional; the built-in defaults still solve */ }
                try { Txn.Run((tr, db) => PresetStore.ReloadInto(tr, db)); }
                catch { /* no doc registry yet — keep the in-memory one */ }
                var program = ResidentialProgram.Synthesize(brief);
                double w = brief.WidthMm, d = brief.DepthMm;
                if (w <= 0 || d <= 0)
                {
                    // No footprint given -> derive it from the program (230mm exterior wall)
                    // so the layout generates instead of refusing to run.
                    var (dw, dd) = ResidentialProgram.DeriveFootprint(program, 230);
                    w = dw; d = dd;
                }
                // Learned sizing and adjacency rules steer placement; a missing or corrupt
                // knowledge base falls back to empty lists and never blocks generation.
                List<KbRule> sizing;
                try { sizing = RulesKb.LoadFrom(RulesKb.KbPath(), out _); } catch { sizing = new List<KbRule>(); }
                List<KbAdjacency> netAdj;
                try { netAdj = RulesKb.LoadAdjacencyFrom(RulesKb.KbPath(), out _); } catch { netAdj = new List<KbAdjacency>(); }
                var model = LayoutSolver.ToCandidates(
                    LayoutSolver.Solve(program, w, d, brief.Entrance, Num(a, "base_x", 0), Num(a, "base_y", 0), sizing, netAdj),
                    $"generated layout — {brief.Bhk}BHK, {w:0}x{d:0} mm envelope, entrance {brief.Entrance}");
                // The new model replaces the session only after the solver succeeds. An
                // InvalidOperationException from Synthesize or Solve leaves the previous session
                // intact.
                IngestSession.Current = model;
                IngestOverlay.Show(model, -1);
                string report = (imported.Length > 0 ? imported + "\n" : "") + model.Listing() +
                    "\nNOTHING is built yet — the ghosts show the solved layout (rooms are staged too, detect_rooms is NOT needed). " +
                    "Walk the user through the rooms and sizes above, adjust with ingest_review/ingest_stage if asked, and ONLY after their explicit go-ahead call ingest_build confirm=true. " +
                    "After building, run critique_plan and fix any FAIL findings before presenting.";
                return report;
            }
            catch (InvalidOperationException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Copies the objects inside a rectangular window into this drawing or another floor,
        /// preserving positions unless dest_x/dest_y (where the window's min corner should
        /// land) is given. The source stays untouched.
        /// </summary>
        private static string CopyObjects(JsonObject a)
        {
            // Two opposite corners in HOST coords (same convention as ingest_stage): the
            // window to copy.
            var pts = Pts(a, "corners");
            if (pts.Count < 2)
                return "error: pass corners:[[x0,y0],[x1,y1]] — two opposite corners (host coords) of the window around the part to copy";
            var min = new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), 0);
            var max = new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), 0);
            // Anything narrower than 100 units on either axis is refused, which also catches two
            // identical or collinear corners.
            if (max.X - min.X < 100 || max.Y - min.Y < 100)
                return "error: the corners window is degenerate — give the two OPPOSITE corners of the area to copy";

            string to = Str(a, "to", "").Trim();
            bool sameFloor = to.Length == 0 || to.Equals("host", StringComparison.OrdinalIgnoreCase);
            // NaN marks an absent dest, so dest is applied only when both dest_x and dest_y are
            // given.
            double destX = Num(a, "dest_x", double.NaN), destY = Num(a, "dest_y", double.NaN);
            bool hasDest = !double.IsNaN(destX) && !double.IsNaN(destY);

            // Source offset (floor-local = drawing coords - offset) and target floor.
            ProjectEdit.FloorHit srcHit = null;
            Txn.Run((tr, db) => srcHit = ProjectEdit.FindFloor(tr, QuickFloor()));
            // Without a registered source floor, the offset is zero and drawing coords are used
            // unchanged.
            Vector3d sOff = srcHit?.Offset ?? new Vector3d();
            string targetAbs = null, targetLabel = "this drawing";
            Vector3d tOff = new Vector3d();
            if (!sameFloor)
            {
                string err = null;
                Txn.Run((tr, db) =>
                {
                    var hit = ProjectEdit.FindFloor(tr, to);
                    if (hit == null) { err = "error: floor '" + to + "' is not in this registry — list_floors shows the known keys"; return; }
                    targetAbs = hit.AbsPath; targetLabel = hit.FloorKey; tOff = hit.Offset;
                });
                if (err != null) return err;
            }
            // Pure move/copy in the target's OWN coordinates: source-local → target drawing
            // → target-floor-local, with the explicit destination applied last.
            Point3d dest = hasDest ? new Point3d(destX, destY, 0) : min;
            // The offset is computed in three steps: shift the window's min corner from
            // source-drawing coords to source-floor-local, then to the destination in the target
            // drawing, then subtract the target's own offset. Example: with min (1000,2000),
            // source offset (500,0), target offset (0,300) and no dest, delta is (1000-0-500,
            // 2000-300-2000) = (500,-300).
            Vector3d delta = new Vector3d(dest.X - tOff.X - (min.X - sOff.X), dest.Y - tOff.Y - (min.Y - sOff.Y), 0);
            // This only refuses when source and target resolve to the same file, or both are null
            // (this drawing), and the shift is under one unit. A copy within the same floor with a
            // real dest is allowed.
            if (string.Equals(srcHit?.AbsPath ?? "", targetAbs ?? "", StringComparison.OrdinalIgnoreCase) && delta.Length < 1)
                return "error: that would copy the part onto itself — pass dest_x/dest_y (where the copied window's min corner should land) or a different 'to' floor";

            PlanCopy.Snippet snip = null;
            // Capture reads the source floor file in floor-local coordinates, so the window is
            // shifted by the source offset. Without a source floor, the window stays in drawing
            // coords.
            Point3d smin = min - sOff, smax = max - sOff;
            if (srcHit != null) ProjectEdit.ReadFloor(srcHit.AbsPath, (tr, db) => snip = PlanCopy.Capture(tr, db, smin, smax));
            else Txn.Run((tr, db) => snip = PlanCopy.Capture(tr, db, min, max));
            if (snip == null || snip.IsEmpty)
                return "error: nothing to copy in that window — it holds no CC walls/rooms/furniture (raw non-Drariza entities are not copied; adopt them first, or rebuild with the drawing tools)";

            var snippet = snip;
            string built = "";
            // Wall reactions are paused while pasted walls are written, and the finally block
            // resumes them even when the paste throws or the edit returns false. Start then runs
            // only after a successful paste, because an early return inside the try skips it.
            WallReactor.Suspend();
            try
            {
                if (targetAbs != null)
                {
                    if (!ProjectEdit.EditFloor(targetAbs, (tr, db) => built = PlanCopy.Paste(tr, db, snippet, delta)))
                        return "error: writing into " + targetLabel + " failed (file locked by an in-place edit?) — try again";
                }
                else
                {
                    Txn.Run((tr, db) => built = PlanCopy.Paste(tr, db, snippet, delta));
                }
            }
            finally { WallReactor.Resume(); }
            WallReactor.Start();
            return $"copied into {targetLabel}: {built}\nsource untouched — if the user wants it MOVED, get their explicit go-ahead and then remove the originals with delete_objects";
        }

        private static string IngestBuild(JsonObject a)
        {
            var model = IngestSession.Current;
            if (model == null) return "error: no ingest session — nothing to build";
            if (!Bool(a, "confirm", false))
                return "error: confirmation required — show the user the staged set (ingest_review action=list), get their explicit go-ahead, then call again with confirm=true";
            // Plan is checked before preset import, so nothing is imported when there is nothing
            // accepted to build.
            if (IngestBuilder.Plan(model).Count == 0)
                return "error: no ACCEPTED candidates to build — accept them first (ingest_review action=accept / accept_all)";
            try { PresetLibrary.AutoImport(Core.Application.DocumentManager.MdiActiveDocument); } catch { /* never blocks a build */ }
            string report = IngestBuilder.Build(model, false);
            // A generated layout gets a nudge to run the critique gate before presenting it.
            if (model.SourceDesc.StartsWith("generated layout", StringComparison.OrdinalIgnoreCase))
                report += "\nQUALITY GATE: run critique_plan now and fix any FAIL findings before presenting the design to the user.";
            return report;
        }

        private static string IngestTail(CandidateModel m) =>
            $"{m.CountOf(CandidateStatus.Accepted)} accepted · {m.CountOf(CandidateStatus.Pending)} " +
            $"pending · {m.CountOf(CandidateStatus.Rejected)} rejected; ingest_build (confirm=true, " +
            "after the user's explicit go-ahead) materializes the accepted set";

        /// <summary>Schema properties plus two number-array settings.</summary>
        private static JsonObject PropsWith2Arrays((string, string) arr1, (string, string) arr2, params PropertySpec[] rest)
        {
            var o = Props(rest);
            foreach (var (key, desc) in new[] { arr1, arr2 })
                o[key] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "number" },
                    ["description"] = desc,
                };
            return o;
        }

        private static List<double> NumList(JsonObject o, string key)
        {
            var l = new List<double>();
            if (o[key] is JsonArray arr)
                foreach (var n in arr)
                    if (n != null) l.Add(Val(n));
            return l;
        }

        private static List<Point3d> Pts(JsonObject o, string key)
        {
            var l = new List<Point3d>();
            if (o[key] is JsonArray arr)
                foreach (var n in arr)
                    if (n is JsonArray p && p.Count >= 2) l.Add(new Point3d(Val(p[0]), Val(p[1]), 0));
            return l;
        }

        // GetValue<double> can throw (e.g. for a string value); fall back to parsing the
        // node's text invariantly. A null or unparsable value yields 0.
        private static double Val(JsonNode n)
        {
            if (n is null) return 0;
            try { return n.GetValue<double>(); }
            catch { return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0; }
        }
        private static double Num(JsonObject o, string key, double def) => o.TryGetPropertyValue(key, out var v) && v is not null ? Val(v) : def;
        /// <summary>
        /// Rounding happens before the cast, so 2.6 becomes 3 rather than being truncated to 2.
        /// </summary>
        private static int Int(JsonObject o, string key, int def) => o.TryGetPropertyValue(key, out var v) && v is not null ? (int)Math.Round(Val(v)) : def;
    }
}

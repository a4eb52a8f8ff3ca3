/*
 * Runs a fixed set of self-checks and collects every outcome in one Result. Run calls the groups
 * that need no drawing first. It then calls ModelCases, whose boolean return decides whether the
 * build groups run at all. Each check is a named lambda passed to Case: it returns null to pass or
 * a message to fail, and an expected refusal counts as a pass only when it throws
 * InvalidOperationException. Fixtures are shared within a group: uPath serves three stair cases,
 * and TraceRect and Trace together build a single-line rectangle and classify it under one
 * SingleLineNetworkRule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The offline `--eval` runner. It drives the provider-free pipeline
    /// (request splitting, the LSP editor's diff contract, the tool registry,
    /// the clarify gate, stair paths, ingest classification) and, when a
    /// synthetic blank drawing can be made headless, the build paths. Every
    /// case prints PASS/FAIL; a case that cannot run reports SKIP, never FAIL.
    /// </summary>
    internal static partial class EvalHarness
    {
        /// <summary>
        /// Groups run in a fixed order into the same Result, so output lines appear in call order,
        /// with the drawing-free groups always first.
        /// </summary>
        internal static Result Run()
        {
            // One accumulator is passed to every group, so counts and lines from all groups end up
            // in this single returned object.
            var r = new Result();
            PureCases(r);
            IngestPureCases(r);
            TracePureCases(r);
            ImagePureCases(r);
            AdoptPureCases(r);
            BrainPureCases(r);
            CirculationPureCases(r);
            PlacementPureCases(r);
            LayoutPureCases(r);
            AdvisorPureCases(r);
            FieldFixPureCases(r);
            SheetCases(r);
            SchedCases(r);

            // ModelCases both runs its own cases and reports whether a blank drawing was
            // available; every group inside the if depends on that drawing.
            bool headless = ModelCases(r);
            if (headless)
            {
                IngestBuildCases(r);
                TraceBuildCase(r);
                AdoptBuildCase(r);
                IngestToolCases(r);
                CirculationBuildCase(r);
                AdvisorBuildCase(r);
                LayoutBuildCase(r);
                FurnitureFollowCase(r);
                DuplicateFurnitureCase(r);
                CopyObjectsCase(r);
                FieldFixCases(r);
            }
            else
            {
                // When no drawing is available, the whole build set is counted as a single Skip
                // with one line, not one skip per case, so Skip undercounts the cases that did not
                // run.
                r.Skip++; r.Lines.Add("SKIP  ingest/trace/adopt build cases — need the synthetic (blank-drawing) model");
            }
            return r;
        }

        // ===================================================================
        // No-AutoCAD cases: the request splitter, the diff contract, the
        // region dialect, the tool registry and stair paths.
        // ===================================================================

        private static void PureCases(Result r)
        {
            // The request has two "then" joins, so a split on them must give exactly three ordered
            // parts.
            Case(r, "split: compound 'then' request -> 3 ordered steps", () =>
            {
                var parts = TargetFinder.SplitSteps(
                    "lay out columns on floor 3, then section through the core, then label it");
                // Joining the parts with " | " in the message shows where the split boundaries
                // fell when the count is wrong.
                return Expect(parts.Count == 3,
                    $"expected 3 steps, got {parts.Count}: [{string.Join(" | ", parts)}]");
            });
            Case(r, "split: simple request stays one step", () =>
            {
                // With no connector in the text, the request must come back as a single step.
                var parts = TargetFinder.SplitSteps("add a door to the kitchen wall");
                return Expect(parts.Count == 1, $"expected 1 step, got {parts.Count}");
            });

            // Twelve items joined by " then " would give twelve steps if uncapped; only the upper
            // bound of 6 is checked, not an exact count.
            Case(r, "split: runaway lists are capped (bounded plan)", () =>
            {
                // A compound request must never fan into an unbounded queue
                // of steps.
                string longList = string.Join(" then ", Enumerable.Range(1, 12).Select(i => $"do thing number {i}"));
                var parts = TargetFinder.SplitSteps(longList);
                return Expect(parts.Count <= 6,
                    $"expected <= 6 steps, got {parts.Count}");
            });

            // ApplyDiff / ParseDiff unit coverage.
            Case(r, "diff: two SEARCH/REPLACE blocks parse", () =>
            {
                // The second block has no trailing newline, so the parse must accept end of string
                // as the close of a block to return two edits.
                const string d =
                    "<<<<<<< SEARCH\nold A\n=======\nnew A\n>>>>>>> REPLACE\n" +
                    "<<<<<<< SEARCH\nold B\n=======\nnew B\n>>>>>>> REPLACE";
                var edits = LspEditor.ParseDiff(d);
                return Expect(edits.Count == 2, $"expected 2 edits, got {edits.Count}");
            });
            // Only InvalidOperationException is treated as the expected refusal; a parse that
            // returns normally falls through to the failure message.
            Case(r, "diff: malformed diff fails closed", () =>
            {
                // A malformed diff is an error, never a silent edit.
                try { LspEditor.ParseDiff("<<<<<<< SEARCH\norphan text, no divider"); }
                catch (InvalidOperationException) { return null; }
                return "a malformed diff parsed instead of throwing";
            });
            Case(r, "diff: apply once, second apply refused (idempotent)", () =>
            {
                // The edit replaces "line b" with "line B2". After one apply, the lowercase search
                // text no longer occurs, so a second apply with the same edits must throw.
                const string diff = "<<<<<<< SEARCH\nline b\n=======\nline B2\n>>>>>>> REPLACE";
                var edits = LspEditor.ParseDiff(diff);
                string once = LspEditor.ApplyEdits("line a\nline b\nline c", edits);
                // The first apply is checked on its own, so a run where nothing applied is not
                // mistaken for a correct refusal.
                if (!once.Contains("line B2"))
                    return "the edit did not apply";
                // Applying the SAME edit on the already-edited result must
                // refuse (the SEARCH text is gone) — not apply twice.
                try { LspEditor.ApplyEdits(once, edits); }
                catch (InvalidOperationException) { return null; }
                return "the same edit applied twice (idempotence broken)";
            });

            // The region dialect is entmake-only.
            Case(r, "dialect: entmake LINE parses to one prototype", () =>
            {
                // The body is a single entmake of a DXF group list (0 type, 8 layer, 10/11
                // endpoints), which must yield exactly one prototype of kind LINE.
                var protos = LspEditor.ParseBody(
                    "(entmake '((0 . \"LINE\") (8 . \"0\") (10 0 0 0) (11 100 0 0)))");
                return Expect(protos.Count == 1 && protos[0].Kind == "LINE",
                    $"expected 1 LINE prototype, got {protos.Count}");
            });
            Case(r, "dialect: non-entmake code is refused (region-scoped edits only)", () =>
            {
                // The body holds only vl-load-com and a command call, with no entmake form, so the
                // whole body must be refused.
                try { LspEditor.ParseBody("(vl-load-com) (command \"_LINE\" \"0,0\" \"100,0\" \"\")"); }
                catch (InvalidOperationException) { return null; }
                return "arbitrary lisp was accepted into an editable region";
            });
            Case(r, "dialect: a region cannot be emptied", () =>
            {
                // The body is only a comment line with no forms, so parsing must throw rather than
                // return an empty prototype list.
                try { LspEditor.ParseBody(";; nothing left\n"); }
                catch (InvalidOperationException) { return null; }
                return "an empty region body was accepted";
            });

            // Tool registry contract.
            Case(r, "registry: no free-draw tools exist", () =>
            {
                // The registry is checked on four points at once: no name from the forbidden list,
                // no name containing "free", at least 25 tools, and no duplicate names.
                var names = ToolNames();
                var forbidden = new[] { "draw_line", "draw_polyline", "draw_circle",
                    "draw_arc", "draw_text", "insert_block", "free_draw", "raw_entity" };
                string bad = names.FirstOrDefault(n => forbidden.Contains(n) || n.Contains("free"));
                // The failure message names the offending tool when one was found; otherwise it
                // reports the tool count.
                return Expect(bad == null && names.Count >= 25 && names.Distinct().Count() == names.Count,
                    bad != null ? $"free-draw tool '{bad}' is registered" : $"registry looks wrong ({names.Count} tools)");
            });
            Case(r, "registry: unknown tool fails closed", () =>
            {
                // Execute reports refusal as a returned string, not an exception, so the check
                // reads its prefix "error" (any case) and requires the word "registered".
                var res = ToolRegistry.Execute("free_draw", new System.Text.Json.Nodes.JsonObject());
                return Expect(res.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                    && res.Contains("registered"),
                    $"unknown tool did not refuse: {Trunc(res)}");
            });
            Case(r, "registry: ask_user needs options; file/tab tools are headless-gated", () =>
            {
                // ask_user is sent a question but no options and must error mentioning "options".
                // create_drawing and a switch to a tab name that does not exist must also error in
                // this run.
                var ask = ToolRegistry.Execute("ask_user",
                    new System.Text.Json.Nodes.JsonObject { ["question"] = "Which room?" });
                var create = ToolRegistry.Execute("create_drawing", new System.Text.Json.Nodes.JsonObject());
                var sw = ToolRegistry.Execute("switch_drawing",
                    new System.Text.Json.Nodes.JsonObject { ["name"] = "zzz-not-a-tab" });
                return Expect(ask.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                    && ask.Contains("options")
                    && create.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                    && sw.StartsWith("error", StringComparison.OrdinalIgnoreCase),
                    $"ask='{Trunc(ask)}' create='{Trunc(create)}' switch='{Trunc(sw)}'");
            });
            Case(r, "registry: apply_lsp_edit is confirm-gated", () =>
            {
                // The call carries block_id and diff but no confirm flag, so it must error and
                // name "confirm=true".
                var res = ToolRegistry.Execute("apply_lsp_edit",
                    new System.Text.Json.Nodes.JsonObject { ["block_id"] = "x", ["diff"] = "y" });
                return Expect(res.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                    && res.Contains("confirm=true"),
                    $"unconfirmed lsp edit was not refused: {Trunc(res)}");
            });
            Case(r, "registry: mutating classification is correct", () =>
            {
                // IsMutating and StagesOnly are separate flags: ingest_image_plan and
                // export_sheets are both mutating and stages-only, draw_wall is mutating but not
                // stages-only, and ingest_review, ingest_stage, ask_user, generate_layout and
                // critique_plan must be non-mutating.
                return Expect(!ToolRegistry.IsMutating("read_drawing")
                    && !ToolRegistry.IsMutating("resolve_target")
                    && !ToolRegistry.IsMutating("read_lsp_region")
                    && ToolRegistry.IsMutating("draw_wall")
                    && ToolRegistry.IsMutating("delete_objects")
                    && ToolRegistry.IsMutating("apply_lsp_edit")
                    && ToolRegistry.IsMutating("ingest_image_plan")
                    && !ToolRegistry.IsMutating("ingest_review")
                    && !ToolRegistry.IsMutating("ingest_stage")
                    && ToolRegistry.IsMutating("ingest_build")
                    && ToolRegistry.StagesOnly("ingest_image_plan")
                    && !ToolRegistry.StagesOnly("draw_wall")
                    && ToolRegistry.IsMutating("export_sheets")
                    && ToolRegistry.StagesOnly("export_sheets")
                    && !ToolRegistry.IsMutating("ask_user")
                    && !ToolRegistry.IsMutating("generate_layout")
                    && !ToolRegistry.IsMutating("critique_plan"),
                    "a tool is classified on the wrong side of the mutation gate");
            });
            Case(r, "registry: the image tool runs OFF the main thread (vision must not freeze AutoCAD)", () =>
            {
                // Structural, not behavioural: pin the dispatch classification.
                return Expect(ToolRegistry.OffMainThread("ingest_image_plan")
                    && !ToolRegistry.OffMainThread("draw_wall")
                    && !ToolRegistry.OffMainThread("read_drawing")
                    && ToolRegistry.IsMutating("ingest_image_plan"),
                    $"ingest_image_plan={ToolRegistry.OffMainThread("ingest_image_plan")} "
                    + $"draw_wall={ToolRegistry.OffMainThread("draw_wall")}");
            });

            Case(r, "executor gate: a query's 'not found' answer never blocks mutating tools", () =>
            {
                // Both intents carry a clarifying question. Only the delete must gate, because a
                // query's question is an answer; a null intent must not gate either.
                var query = new ResolvedIntent { Action = "query", ClarifyingQuestion = "No door found in the searched floor(s)." };
                var delete = new ResolvedIntent { Action = "delete", ClarifyingQuestion = "Which stair? [1] …; [2] …" };
                return Expect(!Executor.ClarifyGates(query) && Executor.ClarifyGates(delete) && !Executor.ClarifyGates(null),
                    $"query gates={Executor.ClarifyGates(query)} delete gates={Executor.ClarifyGates(delete)}");
            });

            // Stair paths: a U-shaped (folded) walk line, 800 mm wide.
            var uPath = new List<Point3d>
            {
                new(0, 0, 0), new(0, 3000, 0), new(800, 3000, 0), new(800, 0, 0),
            };
            // uPath runs up 3000, across 800, then back down, so its return leg lies exactly one
            // stair width (800) from the first leg.
            Case(r, "stair: folded path detected; corners become the walk centerline", () =>
            {
                // The Z path turns twice but continues in the same direction, so it is not folded
                // and its centerline is expected to be offset from the drawn line.
                var zPath = new List<Point3d>
                {
                    new(0, 0, 0), new(0, 2000, 0), new(800, 2000, 0), new(800, 4000, 0),
                };
                var uLine = StairPath.Centerline(uPath, 800, -1);
                var zLine = StairPath.Centerline(zPath, 800, -1);
                // Only the endpoints are compared: within 0.5 mm means the folded path's corners
                // were kept verbatim as the walk line.
                bool uVerbatim = uLine.Count == 4 && uLine[0].DistanceTo(uPath[0]) < 0.5
                    && uLine[3].DistanceTo(uPath[3]) < 0.5;
                // For the Z path, the first centerline point must move more than 100 mm from the
                // input, which shows an offset was applied.
                bool zOffset = zLine.Count == 4 && zLine[0].DistanceTo(zPath[0]) > 100;
                return Expect(StairPath.IsFolded(uPath) && !StairPath.IsFolded(zPath) && uVerbatim && zOffset,
                    $"folded(U)={StairPath.IsFolded(uPath)} folded(Z)={StairPath.IsFolded(zPath)} "
                    + $"uVerbatim={uVerbatim} zOffset={zOffset}");
            });
            Case(r, "stair: folded plan = 2 side-by-side flights, all treads placed, none crossing", () =>
            {
                var line = StairPath.Centerline(uPath, 800, -1);
                // The plan uses 16 treads of 267 mm on an 800 mm width with no rails; the out
                // parameter reports how many treads were actually placed.
                var segs = StairPath.Plan(line, 267, 800, 16, RailMode.None, out int placed);
                var flights = StairPath.FlightTreadCounts(line, 267, 800, 16);
                // Every segment must be longer than 0.4 mm, which rules out zero-length segments
                // at the fold.
                bool finite = segs.All(s => s.A.DistanceTo(s.B) > 0.4);
                return Expect(placed == 16 && flights.Count == 2 && flights.Sum() == 16 && finite,
                    $"placed={placed} flights=[{string.Join(",", flights)}] finite={finite}");
            });
            Case(r, "stair: a LONG stairwell still splits the folded treads EVENLY (8/8 first try)", () =>
            {
                // Each leg is 5000 mm long and the legs are 1500 apart. Sixteen treads of 267.1 mm
                // total 4273.6 mm, which would fit on one leg, so an uneven fill is possible and
                // the check demands an exact 8 and 8.
                var line = StairPath.Centerline(new List<Point3d>
                {
                    new(5000, 0, 0), new(0, 0, 0), new(0, 1500, 0), new(5000, 1500, 0),
                }, 1000, -1);
                var treads = StairPath.TreadPositions(line, 267.1, 1000, 16);
                var flights = StairPath.FlightTreadCounts(line, 267.1, 1000, 16);
                return Expect(treads.Count == 16 && flights.Count == 2 && flights[0] == 8 && flights[1] == 8,
                    $"treads={treads.Count} flights=[{string.Join(",", flights)}]");
            });
            Case(r, "stair: overlapping return flight is refused with the fix", () =>
            {
                // The return leg is 400 mm from the first leg, less than the 800 mm width, so the
                // two flights would overlap; the message must say "at least".
                var tightPath = new List<Point3d>
                {
                    new(0, 0, 0), new(0, 3000, 0), new(400, 3000, 0), new(400, 0, 0),
                };
                // This path walks straight back along its own line, so the flights have zero
                // separation and must be refused.
                var collapsedPath = new List<Point3d>
                {
                    new(0, 0, 0), new(0, 3000, 0), new(0, 0, 0),
                };
                string tight = StairPath.ValidatePath(tightPath, 800);
                string collapsed = StairPath.ValidatePath(collapsedPath, 800);
                // uPath's spacing equals the 800 mm width exactly, which must validate with a null
                // result.
                string ok = StairPath.ValidatePath(uPath, 800);
                // The ?? "" guards keep Trunc from receiving null when a validation passed.
                return Expect(tight != null && tight.Contains("at least") && collapsed != null && ok == null,
                    $"tight='{Trunc(tight ?? "")}' collapsed='{Trunc(collapsed ?? "")}' ok='{ok}'");
            });
        }

        // ===================================================================
        // The reconstruction engine's pure pieces: calibration, shape
        // classification, and the review/select/build pipeline state.
        // ===================================================================

        private static void IngestPureCases(Result r)
        {
            Case(r, "calibrate: two points + real distance -> factor", () =>
            {
                // Five drawing units measured as 5000 mm give a factor of 5000 / 5 = 1000 mm per
                // unit.
                var c = Calibration.FromDistance(5, 5000, "points");
                if (Math.Abs(c.Factor - 1000) > 1e-9)
                    return $"expected factor 1000, got {c.Factor}";
                // "3.5m" must give 3500 mm, and "12ft" must give 12 × 304.8 = 3657.6 mm, within
                // 0.01.
                if (!Calibration.TryParseDistance("3.5m", out double mm) || Math.Abs(mm - 3500) > 1e-9)
                    return $"'3.5m' did not parse to 3500 mm";
                if (!Calibration.TryParseDistance("12ft", out double ft) || Math.Abs(ft - 3657.6) > 0.01)
                    return "'12ft' did not parse to 3657.6 mm";
                return null;
            });

            Case(r, "calibrate: feet-and-inches parse deterministically (not via the LLM)", () =>
            {
                // Feet and inches are converted at 304.8 and 25.4 mm. For example, 5'-4" is 64 in
                // × 25.4 = 1625.6, a bare 6" is 152.4, and 10'0" with no dash must still give
                // 3048.
                var cases = new[]
                {
                    ("27'-0\"",   8229.6),
                    ("5'-4\"",    1625.6),
                    ("12'-6\"",   3810.0),
                    ("8'",        2438.4),
                    ("15'-9\"",   4800.6),
                    ("6\"",        152.4),
                    ("10'0\"",    3048.0),
                };
                foreach (var (text, expectMm) in cases)
                {
                    // A 0.1 mm tolerance absorbs floating-point error in the inch conversion.
                    if (!Calibration.TryParseDistance(text, out double got)
                        || Math.Abs(got - expectMm) > 0.1)
                        return $"'{text}' parsed to {got:0.##} mm, expected {expectMm}";
                }
                // Plain number stays mm.
                if (!Calibration.TryParseDistance("3000", out double plain) || Math.Abs(plain - 3000) > 1e-9)
                    return "'3000' should be 3000 mm";
                // Inches must be < 12.
                if (Calibration.TryParseFeetInches("5'14\"", out _))
                    return "'5'14\"' (inches >= 12) should be rejected";
                // Null here means every table entry, the plain number and the rejected input all
                // behaved as expected.
                return null;
            });

            Case(r, "classify: parallel face pair -> one wall with the measured width", () =>
            {
                // Two long parallel lines 230 mm apart = a 230 mm wall.
                var shapes = new List<SourceShape>
                {
                    IngLine("a", 0, 0, 5000, 0, "P-WALL"),
                    IngLine("b", 0, 230, 5000, 230, "P-WALL"),
                };
                // A default Calibration and null rule and context arguments exercise the built-in
                // heuristics alone.
                var model = IngestClassifier.Classify(shapes, new Calibration(), null, null);
                var w = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Wall);
                // Exactly one candidate must come from both lines: a wall within 5 mm of 230, with
                // confidence of at least 0.7 and both source ids recorded.
                return Expect(model.Items.Count == 1 && w != null && Math.Abs(w.Width - 230) < 5
                        && w.Confidence >= 0.7 && w.SourceIds.Count == 2,
                    $"got {model.Items.Count} candidate(s), width {(w == null ? 0 : w.Width):0}");
            });

            Case(r, "classify: small square -> column, not a tiny wall", () =>
            {
                // A closed 300 × 300 polyline must become a single Column with SizeA between 290
                // and 310, not a short wall.
                var sq = new SourceShape
                {
                    Id = "sq", Kind = "polyline", Layer = "P-COL", Closed = true,
                    Pts = { new(0, 0, 0), new(300, 0, 0), new(300, 300, 0), new(0, 300, 0) },
                };
                var model = IngestClassifier.Classify(new List<SourceShape> { sq }, new Calibration(), null, null);
                return Expect(model.Items.Count == 1 && model.Items[0].Kind == CandidateKind.Column
                        && model.Items[0].SizeA > 290 && model.Items[0].SizeA < 310,
                    $"got {model.Items.Count} candidate(s): " +
                        string.Join(",", model.Items.Select(c => c.Kind.ToString())));
            });

            Case(r, "classify: door swing arc + room label + sofa block", () =>
            {
                // Each shape must give exactly one candidate: the 900-radius, 90° arc becomes a
                // door with width 900, the text KITCHEN becomes room type "kitchen", and block
                // CC_SRC_SOFA becomes role "sofa".
                var shapes = new List<SourceShape>
                {
                    new SourceShape { Id = "arc", Kind = "arc", Layer = "P-DOOR",
                        Center = new(0, 0, 0), Radius = 900, SweepDeg = 90, Pts = { new(900, 0, 0), new(0, 900, 0) } },
                    new SourceShape { Id = "txt", Kind = "text", Layer = "P-TXT", Text = "KITCHEN",
                        Pts = { new(2000, 2000, 0) }, Anchor = new(2000, 2000, 0) },
                    new SourceShape { Id = "blk", Kind = "block", Layer = "P-FURN", Text = "CC_SRC_SOFA",
                        Pts = { new(4000, 2000, 0) }, Anchor = new(4000, 2000, 0) },
                };
                var model = IngestClassifier.Classify(shapes, new Calibration(), null, null);
                var d = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Opening);
                var rm = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Room);
                var f = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Furniture);
                return Expect(model.Items.Count == 3 && d != null && d.Family == "door"
                        && Math.Abs(d.Width - 900) < 1 && rm != null && rm.RoomType == "kitchen"
                        && f != null && f.Role == "sofa",
                    $"door={d != null} room={rm?.RoomType} furn={f?.Role}");
            });

            Case(r, "classify: unknown squiggle is kept (unclassified, never dropped)", () =>
            {
                // The open zigzag fits no heuristic, so it must produce no candidate but still sit
                // in Unclassified and show in Listing as "unclassified — review".
                var zig = new SourceShape
                {
                    Id = "zig", Kind = "polyline", Layer = "P-MISC",
                    Pts = { new(0, 0, 0), new(200, 200, 0), new(400, 0, 0), new(600, 300, 0) },
                };
                var model = IngestClassifier.Classify(new List<SourceShape> { zig }, new Calibration(), null, null);
                return Expect(model.Items.Count == 0 && model.Unclassified.Count == 1
                        && model.Listing().Contains("unclassified — review"),
                    $"candidates={model.Items.Count} unclassified={model.Unclassified.Count}");
            });

            Case(r, "classify: calibration scales the heuristics (metres source)", () =>
            {
                // A 230 mm wall drawn when 1 DWG unit = 1 METRE: the two faces
                // are 0.23 units apart, i.e. 230 mm in calibrated space.
                var shapes = new List<SourceShape>
                {
                    IngLine("a", 0, 0, 5, 0, "P-WALL"),
                    IngLine("b", 0, 0.23, 5, 0.23, "P-WALL"),
                };
                // Factor 1000 makes one unit equal a metre. The 0.23-unit gap is judged as 230 mm,
                // but the expected Width of 0.23 shows that width stays in source units.
                var cal = Calibration.FromDistance(1, 1000, "points");   // unit == metre
                var model = IngestClassifier.Classify(shapes, cal, null, null);
                var w = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Wall);
                return Expect(w != null && Math.Abs(w.Width - 0.23) < 0.005,
                    $"got {model.Items.Count} candidate(s) at factor 1000");
            });

            Case(r, "pipeline: rejected/pending candidates never reach the build plan", () =>
            {
                // Add returns the new candidate, so its status can be set directly; a candidate
                // that is never set stays Pending.
                var m = new CandidateModel();
                var c1 = m.Add(CandidateKind.Wall);
                c1.Status = CandidateStatus.Accepted;
                m.Add(CandidateKind.Column).Status = CandidateStatus.Rejected;
                m.Add(CandidateKind.Furniture);          // stays Pending
                // Plan must keep only Accepted candidates; the single result is matched to the
                // wall by Seq, not by position.
                var plan = IngestBuilder.Plan(m);
                if (plan.Count != 1 || plan[0].Seq != c1.Seq)
                    return $"plan has {plan.Count} item(s), expected only the accepted wall";
                return null;
            });
        }

        /// <summary>
        /// The anchor is the segment midpoint, and every point lies at z = 0.
        /// </summary>
        private static SourceShape IngLine(string id, double x1, double y1, double x2, double y2, string layer)
            => new SourceShape
            {
                Id = id, Kind = "line", Layer = layer,
                Pts = { new(x1, y1, 0), new(x2, y2, 0) }, Anchor = new((x1 + x2) / 2, (y1 + y2) / 2, 0),
            };

        /// <summary>A 8000 x 6000 single-line rectangle split by a divider at
        /// x=4000; <paramref name="gap"/> leaves an opening in that divider
        /// between y 2550 and y 3450.</summary>
        private static List<SourceShape> TraceRect(bool gap)
        {
            // The four outer edges are drawn end to end, so each edge's end is the next edge's
            // start and the loop is closed.
            var shapes = new List<SourceShape>
            {
                IngLine("t1", 0, 0, 8000, 0, "P-SL"),
                IngLine("t2", 8000, 0, 8000, 6000, "P-SL"),
                IngLine("t3", 8000, 6000, 0, 6000, "P-SL"),
                IngLine("t4", 0, 6000, 0, 0, "P-SL"),
            };
            if (gap)
            {
                // The divider in two pieces with a 900 mm gap between them.
                shapes.Add(IngLine("t5", 4000, 0, 4000, 2550, "P-SL"));
                shapes.Add(IngLine("t6", 4000, 3450, 4000, 6000, "P-SL"));
            }
            else
                shapes.Add(IngLine("t5", 4000, 0, 4000, 6000, "P-SL"));
            return shapes;
        }

        /// <summary>
        /// Trace classifies with a default Calibration and exactly one rule, SingleLineNetworkRule,
        /// built from the two thicknesses extMm and intMm (200 and 150 by default).
        /// </summary>
        private static CandidateModel Trace(List<SourceShape> shapes, double extMm = 200, double intMm = 150)
            => IngestClassifier.Classify(shapes, new Calibration(),
                new IIngestRule[] { new SingleLineNetworkRule(extMm, intMm) }, null);
    }
}

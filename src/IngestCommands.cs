/*
 * Registers AutoCAD commands that drive one ingest workflow over a shared session model held in
 * IngestSession.Current. The calibration commands turn a picked span or a dimension into a
 * source-unit-to-millimetre calibration, save it in the drawing and push it into any live session.
 * CCINGESTTEST draws a sample plan, reads the new entities back as SourceShape values and
 * classifies them into a fresh session. CCINGEST and CCINGESTREVIEW show that session on the
 * overlay and step through its candidates, changing only their in-memory status and fields.
 * CCINGESTBUILD needs at least one accepted candidate, and CCINGESTCANCEL drops the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// The Ingest wizard surface: calibration (CCCALIBRATE), the drawing reader + overlay
    /// (CCINGEST, CCINGESTTEST), the per-candidate review loop (CCINGESTREVIEW), the
    /// checkpointed CC build (CCINGESTBUILD) and cancel (CCINGESTCANCEL).
    /// </summary>
    public class IngestCommands
    {
        /// <summary>
        /// Resolved on every access, so each command acts on whichever drawing is active when it
        /// runs.
        /// </summary>
        private static Document Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        // ---------- CCCALIBRATE ----------
        [CommandMethod("CCCALIBRATE")]
        public void CcCalibrate()
        {
            var ed = Doc.Editor;
            var opts = new PromptKeywordOptions("\nCalibrate scale [Points/Dimension/Show/Clear] <Points>: ");
            opts.Keywords.Add("Points"); opts.Keywords.Add("Dimension"); opts.Keywords.Add("Show"); opts.Keywords.Add("Clear");
            opts.Keywords.Default = "Points"; opts.AllowNone = true;
            var kw = ed.GetKeywords(opts);
            // Enter returns None and falls through to the Points default; Esc or any other status
            // ends the command with nothing changed.
            if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.None) return;
            string mode = kw.Status == PromptStatus.OK ? kw.StringResult : "Points";

            switch (mode)
            {
                case "Show":
                {
                    // Load yields null when the drawing holds no calibration, so a default
                    // Calibration is described instead.
                    var c = Txn.Run((tr, db) => CalibrationStore.Load(tr, db)) ?? new Calibration();
                    ed.WriteMessage("\n" + c.Describe());
                    break;
                }
                case "Clear":
                    Txn.Run((tr, db) => CalibrationStore.Clear(tr, db));
                    ed.WriteMessage("\nCalibration cleared — 1 source unit = 1 mm (default).");
                    break;
                case "Dimension":
                    CalibrateFromDimension(ed);
                    break;
                default:
                    CalibrateFromPoints(ed);
                    break;
            }
        }

        private static void CalibrateFromPoints(Editor ed)
        {
            var p1 = ed.GetPoint("\nFirst point of a span you know the real length of: ");
            if (p1.Status != PromptStatus.OK) return;
            // The base point makes the cursor rubber-band from the first pick while the second is
            // chosen.
            var p2o = new PromptPointOptions("\nSecond point: ") { UseBasePoint = true, BasePoint = p1.Value };
            var p2 = ed.GetPoint(p2o);
            if (p2.Status != PromptStatus.OK) return;
            double d = p1.Value.DistanceTo(p2.Value);
            // A zero-length span has no ratio to derive a scale from, so near-coincident picks are
            // refused.
            if (d < 1e-9) { ed.WriteMessage("\nThe points coincide — nothing to calibrate from."); return; }

            var real = ed.GetString(new PromptStringOptions(
                $"\nThat span measures {d:0.###} source units. Real distance " +
                "(e.g. 3000, 3.5m, 350cm, 12ft): ") { AllowSpaces = false });
            // A cancelled prompt and unparseable text both end here, and nothing is saved.
            if (real.Status != PromptStatus.OK || !Calibration.TryParseDistance(real.StringResult, out double mm))
            { ed.WriteMessage("\nCould not read a distance — accepted forms: 3000, 3000mm, 3.5m, 12ft, 10in."); return; }

            // The picked span in source units is paired with the typed length in mm. For example,
            // 300 units against 3000 mm.
            Apply(ed, Calibration.FromDistance(d, mm, "points"));
        }

        private static void CalibrateFromDimension(Editor ed)
        {
            var peo = new PromptEntityOptions("\nSelect a dimension entity: ");
            peo.SetRejectMessage("\nThat is not a dimension.");
            peo.AddAllowedClass(typeof(Dimension), false);
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            // These defaults survive a failed read: if Measurement throws, measured stays 0 and
            // the check below rejects the dimension.
            double measured = 0; string overrideText = "";
            Txn.Run((tr, db) =>
            {
                var dim = (Dimension)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                try { measured = dim.Measurement; } catch { }
                overrideText = dim.DimensionText ?? "";
            });
            if (measured < 1e-9) { ed.WriteMessage("\nThat dimension has no measurable span."); return; }

            // Default reads the dimension's own override text when it is a plain number.
            string def = Calibration.TryParseDistance(overrideText.Replace("<>", "").Trim(), out double om)
                ? $"{om:0.###}" : $"{measured:0.###}";
            // Stripping "<>" means an override of just "<>" parses as empty and falls back to the
            // measured value. An override such as "4500" is offered as 4500 instead.
            var real = ed.GetString(new PromptStringOptions(
                $"\nDimension measures {measured:0.###} source units. Real distance <{def} mm>: ")
                { AllowSpaces = false });
            // None means Enter, which accepts the offered default; Esc or other statuses abort.
            if (real.Status != PromptStatus.OK && real.Status != PromptStatus.None) return;
            // A blank or whitespace-only reply is treated the same as Enter and uses the default.
            string txt = real.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(real.StringResult)
                ? real.StringResult : def;
            if (!Calibration.TryParseDistance(txt, out double mm))
            { ed.WriteMessage("\nCould not read a distance."); return; }
            Apply(ed, Calibration.FromDistance(measured, mm, "dimension"));
        }

        private static void Apply(Editor ed, Calibration cal)
        {
            // The saved copy serves later loads. The live session's Cal is also replaced, so Fix
            // conversions and descriptions use the new factor from now on.
            Txn.Run((tr, db) => CalibrationStore.Save(tr, db, cal));
            if (IngestSession.Current != null) IngestSession.Current.Cal = cal;
            ed.WriteMessage("\nCALIBRATED: " + cal.Describe()
                + " — persisted for this drawing's ingest "
                + $"session. A 1000-unit source line now reads as {cal.ToMm(1000):0.#} mm.");
        }

        // ---------- CCINGEST ----------
        [CommandMethod("CCINGEST")]
        public void CcIngest()
        {
            var ed = Doc.Editor;
            var model = IngestSession.Current;
            // Without a session, the command only reports the stored calibration.
            if (model == null)
            {
                var c = Txn.Run((tr, db) => CalibrationStore.Load(tr, db)) ?? new Calibration();
                ed.WriteMessage("\nNo ingest session. " + c.Describe()
                    + "\nCCINGESTTEST classifies a built-in sample; the plan readers " +
                    "(single-line / image / DWG) arrive in Stages 22-24.");
                return;
            }
            // Shown without a highlighted candidate, so the whole model is drawn evenly.
            IngestOverlay.Show(model);
            ed.WriteMessage("\n" + model.Listing());
        }

        // ---------- CCINGESTREVIEW ----------
        [CommandMethod("CCINGESTREVIEW")]
        public void CcIngestReview()
        {
            var ed = Doc.Editor;
            var model = IngestSession.Current;
            if (model == null) { ed.WriteMessage("\nNo ingest session to review — CCINGESTTEST builds a sample one."); return; }

            bool quit = false;
            // ToList snapshots the pending candidates in Seq order, so status changes made during
            // the loop (for example by All) do not disturb enumeration. Skipped candidates remain
            // Pending for a later run.
            foreach (var c in model.Items.Where(i => i.Status == CandidateStatus.Pending).OrderBy(i => i.Seq).ToList())
            {
                bool done = false;
                // Fix does not set done, so after a correction the same candidate is shown and
                // prompted again.
                while (!done && !quit)
                {
                    // Passing c.Seq highlights the candidate under review.
                    IngestOverlay.Show(model, c.Seq);
                    ed.WriteMessage("\n— " + c.Describe(model.Cal.Factor));
                    var kwo = new PromptKeywordOptions($"\n{c.Label} [Accept/Reject/Fix/All/Skip/Quit] <Accept>: ");
                    foreach (var k in new[] { "Accept", "Reject", "Fix", "All", "Skip", "Quit" }) kwo.Keywords.Add(k);
                    kwo.Keywords.Default = "Accept"; kwo.AllowNone = true;
                    var kw = ed.GetKeywords(kwo);
                    // Esc stops the whole review, but decisions already made are kept.
                    if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.None) { quit = true; break; }
                    var action = kw.Status == PromptStatus.OK ? kw.StringResult : "Accept";
                    switch (action)
                    {
                        case "Accept": c.Status = CandidateStatus.Accepted; done = true; break;
                        case "Reject": c.Status = CandidateStatus.Rejected; done = true; break;
                        case "Skip": done = true; break;
                        // This accepts every Pending item in the model, including the current one
                        // and any skipped earlier in this run.
                        case "All":
                            foreach (var p in model.Items.Where(x => x.Status == CandidateStatus.Pending))
                                p.Status = CandidateStatus.Accepted;
                            quit = true;
                            break;
                        case "Quit": quit = true; break;
                        // Only Fix reaches the default case, since the keyword list restricts the
                        // input.
                        default: Fix(ed, model, c); break; // Fix loops back to the prompt
                    }
                }
                // Leaves the outer loop after All, Quit or Esc.
                if (quit) break;
            }
            IngestOverlay.Show(model);
            ed.WriteMessage($"\nReview state: {model.CountOf(CandidateStatus.Accepted)} accepted · "
                + $"{model.CountOf(CandidateStatus.Pending)} pending · {model.CountOf(CandidateStatus.Rejected)} rejected. CCINGESTBUILD when ready.");
        }

        /// <summary>Correct a guessed width/type in place — model only, the drawing is not touched.</summary>
        private static void Fix(Editor ed, CandidateModel m, Candidate c)
        {
            var kwo = new PromptKeywordOptions("\nFix what [Width/Type/Back] <Back>: ");
            kwo.Keywords.Add("Width"); kwo.Keywords.Add("Type"); kwo.Keywords.Add("Back");
            kwo.Keywords.Default = "Back"; kwo.AllowNone = true;
            var kw = ed.GetKeywords(kwo);
            // Any non-OK result, Esc included, is treated as Back and changes nothing.
            var what = kw.Status == PromptStatus.OK ? kw.StringResult : "Back";
            if (what == "Width")
            {
                // Rooms and furniture carry no Width or SizeA/SizeB to edit.
                if (c.Kind == CandidateKind.Room || c.Kind == CandidateKind.Furniture)
                { ed.WriteMessage("\nThis candidate has no width to edit."); return; }
                var dopt = new PromptDoubleOptions("\nNew width/thickness (real mm): ") { AllowNegative = false, AllowZero = false };
                var d = ed.GetDouble(dopt);
                if (d.Status != PromptStatus.OK) return;
                // The candidate keeps sizes in source units, so the typed real mm is converted
                // back through the current calibration.
                double src = m.Cal.FromMm(d.Value);
                // A column gets the same value on both sides, which makes it square.
                if (c.Kind == CandidateKind.Column) c.SizeA = c.SizeB = src; else c.Width = src;
                // TrimStart drops the leading separator when Note was empty: "" becomes "width
                // fixed by user".
                c.Note = (c.Note + " · width fixed by user").TrimStart(' ', '·');
            }
            else if (what == "Type")
            {
                switch (c.Kind)
                {
                    // Toggles between the two roles; any role other than EXT-WALLS becomes
                    // EXT-WALLS.
                    case CandidateKind.Wall: c.Role = c.Role == "EXT-WALLS" ? "INT-WALLS" : "EXT-WALLS";
                        ed.WriteMessage("\n" + c.Label + " retyped to " + c.Role + "."); break;
                    // Any family other than "door" becomes "door".
                    case CandidateKind.Opening: c.Family = c.Family == "door" ? "window" : "door";
                        ed.WriteMessage("\n" + c.Label + " retyped to " + c.Family + "."); break;
                    case CandidateKind.Column: c.Round = !c.Round;
                        ed.WriteMessage("\n" + c.Label + " retyped to " + (c.Round ? "round" : "rectangular") + "."); break;
                    case CandidateKind.Room:
                        // The prompt shows "other" when RoomType is empty, but Enter leaves
                        // RoomType unchanged rather than storing "other".
                        var rt = ed.GetString(new PromptStringOptions("\nRoom type key <" + (c.RoomType.Length > 0 ? c.RoomType : "other") + ">: "));
                        if (rt.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(rt.StringResult))
                            c.RoomType = rt.StringResult.Trim().ToLowerInvariant();
                        break;
                    default:
                        // Other kinds, such as furniture, pick a catalog role by name; only the
                        // first 12 known roles are listed as hints.
                        var rs = ed.GetString(new PromptStringOptions("\nCatalog role <" + c.Role + "> (known: "
                            + string.Join(", ", PresetRouting.AllRoles().Take(12)) + "…): "));
                        if (rs.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(rs.StringResult))
                            c.Role = rs.StringResult.Trim().ToLowerInvariant();
                        break;
                }
                // The note is appended for every Type choice, including when the room or role
                // prompt was left unanswered.
                c.Note = (c.Note + " · retyped by user").TrimStart(' ', '·');
            }
        }

        // ---------- CCINGESTBUILD ----------
        [CommandMethod("CCINGESTBUILD")]
        public void CcIngestBuild()
        {
            var ed = Doc.Editor;
            var model = IngestSession.Current;
            if (model == null) { ed.WriteMessage("\nNo ingest session — nothing to build."); return; }
            // The plan is used here only for its count, so the confirmation can state how many
            // candidates will be built.
            int n = IngestBuilder.Plan(model).Count;
            if (n == 0) { ed.WriteMessage("\nNo ACCEPTED candidates — CCINGESTREVIEW first (option All bulk-accepts)."); return; }

            var kwo = new PromptKeywordOptions($"\nBuild {n} accepted candidate(s) as CC objects? A checkpoint is taken first [Yes/No] <Yes>: ");
            kwo.Keywords.Add("Yes"); kwo.Keywords.Add("No"); kwo.Keywords.Default = "Yes"; kwo.AllowNone = true;
            var kw = ed.GetKeywords(kwo);
            // No or Esc cancels; Enter (or Yes) goes on to build.
            if (kw.Status == PromptStatus.Cancel || (kw.Status == PromptStatus.OK && kw.StringResult == "No"))
            { ed.WriteMessage("\nBuild cancelled — the session is untouched."); return; }

            // The confirmed build runs here, and the report string it returns is echoed to the
            // command line.
            ed.WriteMessage("\n" + IngestBuilder.Build(model, true));
        }

        // ---------- CCINGESTCANCEL ----------
        [CommandMethod("CCINGESTCANCEL")]
        public void CcIngestCancel()
        {
            // Only the session is dropped; any calibration saved in the drawing stays in place.
            IngestSession.Clear();
            Doc.Editor.WriteMessage("\nIngest session discarded — nothing was built; the source geometry is untouched.");
        }

        // ---------- CCINGESTTEST ----------
        [CommandMethod("CCINGESTTEST")]
        public void CcIngestTest()
        {
            var ed = Doc.Editor;
            // This base point is used when running headless, or when the user presses Enter at the
            // prompt.
            Point3d basePt = new Point3d(30000, 0, 0);
            if (!MelbelixApp.Headless)
            {
                var ppo = new PromptPointOptions("\nSample base point <30000,0>: ") { AllowNone = true };
                var pr = ed.GetPoint(ppo);
                if (pr.Status == PromptStatus.OK) basePt = pr.Value;
                else if (pr.Status != PromptStatus.None) return;
            }
            // The sample is drawn in one Txn.Run. The returned ids are then reopened in a second
            // one to build shapes from the stored entities.
            var made = Txn.Run((tr, db) => DrawSample(tr, db, basePt));
            var shapes = new List<SourceShape>();
            Txn.Run((tr, db) =>
            {
                foreach (var id in made)
                {
                    // Non-entities give null through "as", and shapes that From declines are
                    // skipped.
                    var s = SourceShape.From(tr, tr.GetObject(id, OpenMode.ForRead) as Entity);
                    if (s != null) shapes.Add(s);
                }
            });
            // Classified with a default Calibration, because the sample is drawn in millimetres.
            var model = IngestClassifier.Classify(shapes, new Calibration());
            model.SourceDesc = $"CCINGESTTEST sample ({shapes.Count} plain source shapes @ "
                + $"{basePt.X:0},{basePt.Y:0}, drawn in mm)";
            // Replaces any existing session without asking.
            IngestSession.Current = model;
            IngestOverlay.Show(model);
            ed.WriteMessage("\n" + model.Listing());
        }

        private static List<ObjectId> DrawSample(Transaction tr, Database db, Point3d b)
        {
            var made = new List<ObjectId>();
            // SetDatabaseDefaults runs before the layer is assigned, so the default layer does not
            // overwrite the chosen one.
            void Add(Entity e, string layer)
            {
                e.SetDatabaseDefaults(); e.Layer = layer;
                made.Add(Txn.AppendToModelSpace(tr, db, e));
            }
            // All sample coordinates are offsets from the base point b.
            Point3d Pt(double x, double y) => new Point3d(b.X + x, b.Y + y, 0);

            // The layers must exist before entities are placed on them.
            foreach (var l in new[] { "P-WALL", "P-COL", "P-DOOR",
                                      "P-TXT", "P-FURN", "P-MISC" })
                LayerStandards.EnsureLayer(tr, db, l);

            void L(string layer, double[][] xy)
            { foreach (var p in xy) Add(new Line(Pt(p[0], p[1]), Pt(p[2], p[3])), layer); }
            // Paired faces give wall thicknesses. The outer shell faces are 230 apart (0/230,
            // 2970/3200, 3970/4200). The spine faces are 115 apart, 2042.5 to 2157.5, centred on x
            // = 2100.
            L("P-WALL", new[] {
                // ext shell (230) + interior spine (115) at x≈2042.5..2157.5
                new []{0.0,0,4200,0}, new []{0.0,230,4200,230}, new []{0.0,2970,4200,2970}, new []{0.0,3200,4200,3200},
                new []{0.0,0,0,3200}, new []{230.0,0,230,3200}, new []{4200.0,0,4200,3200}, new []{3970.0,0,3970,3200},
                new []{2042.5,230,2042.5,2970}, new []{2157.5,230,2157.5,2970},
            });
            var col = new Polyline();
            // A 300 × 300 square spanning x 1950–2250 and y 2650–2950, centred on the spine line x
            // = 2100. Vertices add b directly because Point2d bypasses Pt.
            double[][] cv = { new[]{1950.0,2650},new[]{2250.0,2650},new[]{2250.0,2950},new[]{1950.0,2950} };
            for (int i = 0; i < cv.Length; i++) col.AddVertexAt(i, new Point2d(b.X + cv[i][0], b.Y + cv[i][1]), 0, 0, 0);
            col.Closed = true; Add(col, "P-COL");
            // The arc is centred on the spine's right face at y 1000 with radius 900, sweeping 0
            // to π/2 radians. It runs from (3057.5, 1000) to (2157.5, 1900).
            Add(new Arc(Pt(2157.5, 1000), 900, 0, Math.PI / 2), "P-DOOR");   // quarter swing, 900 leaf

            // The label sits inside the left room, which lies between x 230 and 2042.5.
            Add(new DBText { TextString = "KITCHEN", Height = 200, Position = Pt(1000, 1600) }, "P-TXT");

            // A source block (CC_SRC_SOFA) placed as furniture.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId src;
            // Reusing an existing definition avoids adding a second record with the same name on
            // repeated runs.
            if (bt.Has("CC_SRC_SOFA")) src = bt["CC_SRC_SOFA"];
            else
            {
                // The table was opened for read, so it must be upgraded before a record can be
                // added.
                bt.UpgradeOpen();
                var sb = new BlockTableRecord { Name = "CC_SRC_SOFA" };
                src = bt.Add(sb); tr.AddNewlyCreatedDBObject(sb, true);
                var box = new Polyline();                 // 1800 x 750 source drawing units
                box.AddVertexAt(0, new Point2d(-900, -375), 0, 0, 0);
                box.AddVertexAt(1, new Point2d(900, -375), 0, 0, 0);
                box.AddVertexAt(2, new Point2d(900, 375), 0, 0, 0);
                box.AddVertexAt(3, new Point2d(-900, 375), 0, 0, 0);
                // The box is centred on the block origin, so the insertion point marks the sofa's
                // centre.
                box.Closed = true; sb.AppendEntity(box); tr.AddNewlyCreatedDBObject(box, true);
            }
            // The sofa is inserted in the right room, between x 2157.5 and 3970. Only this
            // reference goes into the returned ids, not the definition's box.
            Add(new BlockReference(Pt(3050, 1600), src), "P-FURN");

            // A stray open polyline on a miscellaneous layer.
            var misc = new Polyline();
            // All vertices lie at y 3500–3800, above the shell's outer face at y 3200, so this
            // shape falls outside the plan.
            double[][] mv = { new[]{500.0,3500},new[]{700.0,3700},new[]{900.0,3500},new[]{1100.0,3800} };
            for (int i = 0; i < mv.Length; i++) misc.AddVertexAt(i, new Point2d(b.X + mv[i][0], b.Y + mv[i][1]), 0, 0, 0);
            Add(misc, "P-MISC");

            // The ids are returned in the order they were drawn, which is the order the shapes are
            // read back.
            return made;
        }
    }
}

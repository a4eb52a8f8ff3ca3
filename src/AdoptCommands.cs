using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// THE ADOPT PATH: adopt an existing plan as a first-class model. Every classifier decision
    /// downstream reads the same candidate shape regardless of its source. Three routes (one classifier):
    ///   • All: the ACTIVE drawing — its plain (non-Drariza) geometry becomes the plan, in place.
    ///   • File: a FOREIGN drawing read as-is, NO relocation (candidates build into THIS drawing at the
    ///     FILE's coordinates); units from the stored Calibration, else assumed millimetres.
    ///   • Selection: only the picked geometry.
    ///
    /// <c>Adopt()</c> delegates to the unified <see cref="IngestClassifier"/> with the
    /// <see cref="AdoptPlanRule"/>.
    /// </summary>
    public class AdoptCommands
    {
        static Document Doc => Application.DocumentManager.MdiActiveDocument;

        // ===================================================================================== //
        //  CCADOPT — adopt an existing plan (the active drawing, a picked DWG, or a selection).
        // ===================================================================================== //

        [CommandMethod("CCADOPT")]
        public void CcAdopt()
        {
            Editor ed = Doc.Editor;

            string scope = "All";
            if (!MelbelixApp.Headless)
            {
                var pko = new PromptKeywordOptions("\nAdopt what [All/Selection/File] <All>: ");
                pko.Keywords.Add("All");
                pko.Keywords.Add("Selection");
                pko.Keywords.Add("File");
                pko.Keywords.Default = "All";
                pko.AllowNone = true;
                var pkr = ed.GetKeywords(pko);
                if (pkr.Status != PromptStatus.OK && pkr.Status != PromptStatus.None) return;
                // Pressing Enter with no keyword returns None rather than OK, and that counts as
                // the default "All"; any other status (Esc, cancel) ends the command without
                // adopting.
                scope = pkr.Status == PromptStatus.OK ? pkr.StringResult : "All";
            }

            var shapes = new List<SourceShape>();
            string desc;

            if (scope == "File")
            {
                // ---- file: read the DWG as-is, no relocation ----
                var ofo = new PromptOpenFileOptions("Select the DWG to adopt")
                { Filter = "Drawings (*.dwg)|*.dwg" };
                PromptFileNameResult pfr = ed.GetFileNameForOpen(ofo);
                if (pfr.Status != PromptStatus.OK) return;
                if (!File.Exists(pfr.StringResult)) return;
                try
                {
                    // The side database is never opened in the editor and no file is kept: it is
                    // read, collected from and disposed here, so candidates refer only to
                    // coordinates copied into SourceShape values.
                    using (var fdb = new Database(false, true))
                    {
                        // FileShare.Read lets a drawing already open elsewhere still be read; the
                        // empty password means a password-protected file fails and lands in the
                        // catch below.
                        fdb.ReadDwgFile(pfr.StringResult, FileShare.Read, true, "");
                        using (var ftr = fdb.TransactionManager.StartTransaction())
                        {
                            // A null id list means the whole model space of the foreign file;
                            // paper space and block definitions are not walked.
                            Collect(ftr, fdb, null, shapes);
                            ftr.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nCould not read " + Path.GetFileName(pfr.StringResult) +
                        ": " + ex.Message);
                    return;
                }
                desc = "adopted from " + Path.GetFileName(pfr.StringResult) +
                       " (candidates build into THIS drawing at the file's coordinates)";
            }
            else if (scope == "Selection")
            {
                var pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect the geometry to adopt: "
                };
                PromptSelectionResult psr = ed.GetSelection(pso);
                if (psr.Status != PromptStatus.OK) return;
                ObjectId[] picked = psr.Value.GetObjectIds();
                Txn.Run((tr, db) => Collect(tr, db, picked, shapes));
                // The count is taken after collection, so it reflects only picked entities that
                // SourceShape.From accepted, not the raw pick count.
                desc = "adopted from a selection (" + shapes.Count + " plain source shapes)";
            }
            else
            {
                // ---- the active drawing — its plain geometry becomes the plan, in place ----
                Txn.Run((tr, db) => Collect(tr, db, null, shapes));
                desc = "adopted from the active drawing (" + shapes.Count + " plain source shapes)";
            }

            // All three routes meet here, so an empty drawing, an all-rejected selection or a file
            // with no usable shapes stop at the same message.
            if (shapes.Count == 0)
            {
                ed.WriteMessage("\nNothing to adopt — no plain (non-Drariza) geometry found.");
                return;
            }

            // Calibration is always read from the active drawing, even for the File route, so a
            // foreign file's units come from this drawing's stored factor or fall back to the 1:1
            // default.
            Calibration cal = Txn.Run((tr, db) => CalibrationStore.Load(tr, db)) ?? new Calibration();
            CandidateModel m = Adopt(shapes, cal);
            m.SourceDesc = desc;
            // Method stays "default" only when nothing was stored or the stored record failed to
            // load, which is exactly when the millimetre assumption needs flagging.
            if (cal.Method == "default")
                m.Notes.Add("units assumed to be millimetres — CCCALIBRATE first if the source uses " +
                            "other units (metres, feet, …)");
            // Dedupe runs before the session and overlay take the model, so candidates matching
            // what is already drawn are never shown as new.
            Txn.Run((tr, db) => AdoptDedupe.Run(tr, db, m));   // no redraw of the same truth
            IngestSession.Current = m;
            IngestOverlay.Show(m);
            ed.WriteMessage("\n" + m.Listing());
        }

        /// <summary>
        /// The ADOPT classifier: plain source primitives → a candidate <see cref="CandidateModel"/>,
        /// read via <see cref="SourceShape"/>; callable headless with hand-built shapes. The logic lives
        /// in <see cref="AdoptPlanRule"/>, dispatched by the unified <see cref="IngestClassifier"/>.
        /// </summary>
        internal static CandidateModel Adopt(List<SourceShape> shapes, Calibration cal)
            => IngestClassifier.Classify(shapes, cal, null, new IIngestRule[] { new AdoptPlanRule() });

        static void Collect(Transaction tr, Database db, ObjectId[] onlyIds, List<SourceShape> shapes)
        {
            IEnumerable<ObjectId> ids;
            // A caller-supplied id list is used as given, with no check that the ids lie in model
            // space.
            if (onlyIds != null) ids = onlyIds;
            else
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ids = ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        .Cast<ObjectId>();
            }
            foreach (ObjectId id in ids)
            {
                // The "as Entity" cast yields null for non-entity ids, and SourceShape.From is
                // expected to return null for anything it will not read; both are dropped.
                SourceShape s = SourceShape.From(tr, tr.GetObject(id, OpenMode.ForRead) as Entity);
                if (s != null) shapes.Add(s);
            }
        }

        // ===================================================================================== //
        //  CCADOPTTEST — the headless exerciser: draw a KNOWN vanilla sample, then run the real
        //  adopt over it.
        // ===================================================================================== //

        [CommandMethod("CCADOPTTEST")]
        public void CcAdoptTest()
        {
            Editor ed = Doc.Editor;

            var basePt = new Point3d(30000, -15000, 0);
            if (!MelbelixApp.Headless)
            {
                var ppo = new PromptPointOptions("\nSample base point <30000,-15000>: ") { AllowNone = true };
                PromptPointResult ppr = ed.GetPoint(ppo);
                if (ppr.Status == PromptStatus.OK) basePt = ppr.Value;
                else if (ppr.Status != PromptStatus.None) return;
            }

            // The sample is drawn and committed in its own transaction before it is read back, so
            // the second transaction sees the new entities as ordinary database objects.
            List<ObjectId> made = Txn.Run((tr, db) => DrawSample(tr, db, basePt));

            var shapes = new List<SourceShape>();
            Txn.Run((tr, db) =>
            {
                foreach (ObjectId id in made)
                {
                    SourceShape s = SourceShape.From(tr, tr.GetObject(id, OpenMode.ForRead) as Entity);
                    if (s != null) shapes.Add(s);
                }
            });

            // A fresh Calibration is used instead of the stored one because the sample coordinates
            // are millimetres by construction, whatever this drawing has been calibrated to.
            CandidateModel m = Adopt(shapes, new Calibration());   // a sample drawn in mm; default 1:1
            m.SourceDesc = "CCADOPTTEST vanilla 2BHK (" + shapes.Count + " plain source shapes @ " +
                           basePt.X.ToString("0") + "," + basePt.Y.ToString("0") + ")";
            Txn.Run((tr, db) => AdoptDedupe.Run(tr, db, m));
            IngestSession.Current = m;
            IngestOverlay.Show(m);
            ed.WriteMessage("\n" + m.Listing());
        }

        /// <summary>
        /// Draw the known vanilla sample in model space at base → the new entity ids.
        /// Plain shapes only — into generic layers (A-WALL / DOOR / TEXT / DIM / S-COL / MISC).
        /// </summary>
        static List<ObjectId> DrawSample(Transaction tr, Database db, Point3d b)
        {
            var made = new List<ObjectId>();
            ObjectId Add(Entity e, string layer)
            {
                e.SetDatabaseDefaults();
                e.Layer = layer;
                ObjectId id = Txn.AppendToModelSpace(tr, db, e);
                made.Add(id);
                return id;
            }
            Point3d At(double x, double y) { return new Point3d(b.X + x, b.Y + y, 0); }

            // Generic layers — names from our own conventions.
            foreach (string ln in new[] { "A-WALL", "DOOR", "TEXT", "DIM", "S-COL", "MISC" })
                LayerStandards.EnsureLayer(tr, db, ln);

            // Walls — each run's centerline drawn as two parallel faces: the first four runs are
            // 230 thick, the rest 115.
            for (int k = 0; k < SingleLineSample.Lines.Length; k++)
            {
                double[] l = SingleLineSample.Lines[k];
                // The offset is half the thickness on each side; a 230 run gives faces 115 either
                // side of the centerline, a 115 run gives 57.5.
                double off = (k < SingleLineSample.OuterLineCount ? 230.0 : 115.0) / 2;
                Point3d lp = At(l[0], l[1]), lq = At(l[2], l[3]);
                // Rotating the unit direction by 90° gives the face normal; a zero-length run
                // would have no defined normal, so the sample lines must have distinct endpoints.
                Vector3d u = (lq - lp).GetNormal(), nrm = new Vector3d(-u.Y, u.X, 0);
                Add(new Line(lp + nrm * off, lq + nrm * off), "A-WALL");
                Add(new Line(lp - nrm * off, lq - nrm * off), "A-WALL");
            }

            // Door leaves — quarter arcs (plain ARC shapes on the DOOR layer)
            foreach (var a in SingleLineSample.Arcs)
                Add(new Arc(At(a[0], a[1]), a[2],
                    a[3] * Math.PI / 180.0, a[4] * Math.PI / 180.0), "DOOR");

            // Wall-tag TEXT — the tag syntax
            foreach (var lb in SingleLineSample.Labels)
                Add(new DBText { TextString = lb.Item3, Height = 250,
                    Position = At(lb.Item1, lb.Item2) }, "TEXT");

            // Measuring dimensions — native aligned dimensions on the DIM layer.
            foreach (var dm in SingleLineSample.Dims)
                Add(new AlignedDimension(At(dm[0], dm[1]), At(dm[2], dm[3]),
                    At(dm[4], dm[5]), "", db.Dimstyle), "DIM");

            // An isolated square run → column
            var sq = new Polyline();
            // A 300 by 300 closed square centred at (4000, 4000) from the base point.
            double[][] quad = { new[] { 3850.0, 3850 }, new[] { 4150.0, 3850 },
                                new[] { 4150.0, 4150 }, new[] { 3850.0, 4150 } };
            for (int i = 0; i < quad.Length; i++)
                sq.AddVertexAt(i, new Point2d(b.X + quad[i][0], b.Y + quad[i][1]), 0, 0, 0);
            sq.Closed = true;
            Add(sq, "S-COL");

            // A NEVER-SEEN block → the geometry IS the question (geometry survives; name is NEW)
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId mid;
            // The block definition is reused if it already exists, so running the test twice in
            // one drawing adds a second reference but not a second definition.
            if (bt.Has("MYSTERY-01")) mid = bt["MYSTERY-01"];
            else
            {
                bt.UpgradeOpen();
                var mb = new BlockTableRecord { Name = "MYSTERY-01" };
                mid = bt.Add(mb);
                tr.AddNewlyCreatedDBObject(mb, true);
                var tri = new Polyline();
                tri.AddVertexAt(0, new Point2d(-200, -200), 0, 0, 0);
                tri.AddVertexAt(1, new Point2d(0, 200), 0, 0, 0);
                tri.AddVertexAt(2, new Point2d(200, -200), 0, 0, 0);
                mb.AppendEntity(tri);
                tr.AddNewlyCreatedDBObject(tri, true);
            }
            // Only the reference is recorded in made; the definition and its triangle are not
            // adopted as source shapes.
            Add(new BlockReference(At(8000, 6500), mid), "MISC");

            return made;
        }
    }
}

/*
 * Runs the adjacency, clearance and placement checks against floors read from the open drawing and
 * returns plain-text reports, highlighting any flagged points afterwards. RunAdjacency and
 * RunClearances both go through ForFloors, which loads the rules KB, picks the floors from the
 * spec, reads each into a FloorModel and calls a per-floor delegate. RunPlacement repeats the same
 * floor selection for a single floor and scores footprint positions. Fail points collected inside
 * the transaction are shifted by each floor's offset and shown only after Txn.Run returns.
 * PlacementCommands exposes two CAD commands: one runs both checks on every floor, the other runs
 * the engines on synthetic sample models without reading the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Arx = Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    // Shared run logic for the design checks — used by both the
    // WebView commands and the dev command set
    // (PlacementCommands) so the bridge and CAD paths cannot diverge.
    internal static class DesignRunner
    {
        /// <summary>
        /// A blank or whitespace building type falls back to "residential". The adjacency matrix is
        /// loaded once and captured by the delegate, which ignores the KB that ForFloors passes it,
        /// and null fail points mean nothing is highlighted.
        /// </summary>
        internal static string RunAdjacency(string floorSpec, string building)
        {
            List<KbAdjacency> matrix;
            if (string.IsNullOrWhiteSpace(building)) building = "residential";
            try
            {
                string _;
                matrix = RulesKb.LoadAdjacencyFrom(RulesKb.KbPath(), out _);
            }
            catch { matrix = new List<KbAdjacency>(); }
            return ForFloors(floorSpec, (m, kb) =>
                AdjacencyCheck.Run(m, building, matrix).Summary(), null);
        }

        internal static string RunClearances(string floorSpec)
        {
            // Every FAIL carries its probe point — highlighted after the run.
            var fails = new List<Point3d>();
            // The same fails list goes to ForFloors as failPoints, so ForFloors can see what this
            // delegate appends for each floor.
            return ForFloors(floorSpec, (m, kb) =>
            {
                var r = ClearanceCheck.Run(m, kb);
                fails.AddRange(r.FailPoints);
                return r.Summary();
            }, fails);
        }

        // Score placement candidates for one element (highlight the winner set).
        // candidates = explicit candidate center points (each scored); when null,
        // candidates are generated.
        internal static string RunPlacement(string floorSpec, string element, double w, double d,
            List<Point3d> candidates)
        {
            List<KbRule> kb;
            try
            {
                string _;
                // The load message is discarded, and a failed load falls back to an empty rule
                // list below.
                kb = RulesKb.LoadFrom(RulesKb.KbPath(), out _);
            }
            catch { kb = new List<KbRule>(); }
            var sb = new StringBuilder();
            var highlight = new List<Point3d>();
            Txn.Run((tr, db) =>
            {
                // Floor choice: a spec with no floors in the drawing uses a default FloorTarget, a
                // spec that resolves uses that floor, an unresolvable spec writes "error: " and
                // leaves the callback with nothing highlighted, and no spec uses the first floor
                // or a default target.
                FloorTarget target;
                var all = FloorReader.All(tr, db);
                if (!string.IsNullOrWhiteSpace(floorSpec) && all.Count == 0)
                    target = new FloorTarget();
                else if (!string.IsNullOrWhiteSpace(floorSpec))
                {
                    target = FloorReader.Resolve(tr, db, floorSpec, out var err);
                    if (target == null) { sb.Append("error: ").Append(err); return; }
                }
                else
                    target = all.Count > 0 ? all[0] : new FloorTarget();
                var floor = FloorReader.Read(tr, db, target);
                // Stair centroids of the other floors feed into the scoring.
                var cores = new List<Point3d>();
                // Every floor whose Level differs from the target contributes its stair centroids;
                // a floor that fails to read is skipped so one bad floor does not stop the
                // scoring.
                foreach (var f in all.Where(t => t.Level != target.Level))
                {
                    try { cores.AddRange(FloorReader.Read(tr, db, f).Stairs.Select(x => x.Centroid)); }
                    catch { }
                }
                // Explicit candidates are only scored; otherwise positions are generated. An empty
                // cores list is passed as null in both branches.
                var scored = candidates != null && candidates.Count > 0
                    ? PlacementEngine.Score(floor, kb, element, w, d, candidates,
                        cores.Count > 0 ? cores : null)
                    : PlacementEngine.Candidates(floor, kb, element, w, d,
                        cores.Count > 0 ? cores : null, 5);
                sb.AppendLine($"PLACEMENT SCORING — {element} {w:0}x{d:0} mm on floor " +
                              $"{floor.FileName} " +
                              $"(deterministic; per-aspect breakdown, higher = better; ANALYSIS ONLY — nothing placed):");
                // The empty-result message differs by mode: explicit points that all failed versus
                // generated positions that found no fit.
                if (scored.Count == 0)
                    sb.AppendLine(candidates != null && candidates.Count > 0
                        ? "  no candidate could be scored"
                        : "  no feasible candidate found — no public room fits the footprint; pass explicit points to score a specific spot");
                foreach (var s in scored)
                {
                    // Floor-local points are shifted by the floor offset for the highlight.
                    sb.Append("  ").Append(s.Summary());
                    highlight.Add(s.At + target.Shift);
                }
            });
            // Highlighting happens outside the transaction, and any exception from it is ignored
            // so the report text is still returned.
            if (highlight.Count > 0)
                try { DryRunHighlight.Show(highlight, 5000); } catch { }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shared driver for per-floor checks: run receives each floor's model and the loaded KB
        /// and returns that floor's report text. failPoints may be null; when given, the delegate
        /// is expected to append to it and the points it adds per floor are highlighted.
        /// </summary>
        private static string ForFloors(string floorSpec,
            Func<FloorModel, List<KbRule>, string> run, List<Point3d> failPoints)
        {
            List<KbRule> kb;
            try
            {
                string _;
                kb = RulesKb.LoadFrom(RulesKb.KbPath(), out _);
            }
            catch { kb = new List<KbRule>(); }
            var sb = new StringBuilder();
            var highlight = new List<Point3d>();
            Txn.Run((tr, db) =>
            {
                var floors = new List<FloorTarget>();
                // A spec given with no floors in the drawing still yields one pass over a default
                // FloorTarget, so the check reports on the default model instead of failing to
                // resolve.
                if (!string.IsNullOrWhiteSpace(floorSpec) && FloorReader.All(tr, db).Count == 0)
                    floors.Add(new FloorTarget());    // no floors in the drawing
                else if (!string.IsNullOrWhiteSpace(floorSpec))
                {
                    var f = FloorReader.Resolve(tr, db, floorSpec, out var err);
                    // Returning here leaves the builder holding only the error, and no floor is
                    // checked.
                    if (f == null) { sb.Append("error: ").Append(err); return; }
                    floors.Add(f);
                }
                else
                {
                    // No spec means every floor, each gets its own header and report block, and an
                    // empty drawing again falls back to one default target.
                    floors = FloorReader.All(tr, db);
                    if (floors.Count == 0) floors.Add(new FloorTarget());
                }
                foreach (var f in floors)
                {
                    // Snapshot BEFORE the run so only the points this floor
                    // adds get highlighted.
                    int pointsBefore = failPoints?.Count ?? 0;
                    var model = FloorReader.Read(tr, db, f);
                    sb.AppendLine($"— floor {model.FileName} —");
                    sb.AppendLine(run(model, kb));
                    // Floor-local fail points are shifted by the floor offset so
                    // the post-command highlight lands on the floor drawn.
                    if (failPoints != null)
                        for (int i = pointsBefore; i < failPoints.Count; i++)
                            highlight.Add(failPoints[i] + f.Shift);
                }
            });
            if (highlight.Count > 0)
                try { DryRunHighlight.Show(highlight, 5000); } catch { }
            return sb.ToString().TrimEnd();
        }
    }

    // Human CAD-direct surface for scoring/harnesses: CCPLACETEST runs every
    // scoring case, CCDESIGNCHECK runs adjacency and clearances across all floors.
    public class PlacementCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("CCDESIGNCHECK")]
        public void CcDesignCheck()
        {
            // An empty floor spec makes both checks run on every floor of the active drawing.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n" + DesignRunner.RunAdjacency("", "residential"));
            ed.WriteMessage("\n" + DesignRunner.RunClearances("") + "\n");
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("CCPLACETEST")]
        public void CcPlaceTest()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Rules and adjacency come from the built-in default JSON rather than the KB file, so
            // the results depend only on the sample models and the default rules.
            var kb = RulesKb.Parse(RulesKb.DefaultJson());
            var adj = RulesKb.ParseAdjacency(RulesKb.DefaultJson());
            ed.WriteMessage("\n==== placement scoring: stair 1000x2000, central hall vs bedroom window ====\n");
            var w = PlacementSample.WithWindows();
            foreach (var s in PlacementEngine.Score(w, kb, "stair", 1000, 2000,
                         new List<Point3d>
                         {
                             new Point3d(2000, 3000, 0),      // central living volume
                             new Point3d(7700, 5300, 0),      // just inside the north window
                         }, null))
                ed.WriteMessage(s.Summary());
            ed.WriteMessage("\n==== stair candidates (auto-generated, ranked) ====\n");
            // The null cores argument and the 5 match the generated-candidate call in
            // RunPlacement.
            foreach (var s in PlacementEngine.Candidates(w, kb, "stair", 1000, 2000, null, 5))
                ed.WriteMessage(s.Summary());

            ed.WriteMessage("\n==== adjacency: toilet into kitchen / kitchen far from dining ====\n");
            ed.WriteMessage(AdjacencyCheck.Run(PlacementSample.BadKitchen(), "residential", adj).Summary());

            ed.WriteMessage("\n==== clearances ====\n");
            ed.WriteMessage("- blocked swing:\n" + ClearanceCheck.Run(PlacementSample.SwingBlocked(), kb).Summary());
            ed.WriteMessage("- sliver walls:\n" + ClearanceCheck.Run(PlacementSample.SliverWalls(), kb).Summary());
            ed.WriteMessage("- furniture clash:\n" + ClearanceCheck.Run(PlacementSample.FurnitureClash(), kb).Summary());
            ed.WriteMessage("- tight site:\n" + ClearanceCheck.Run(PlacementSample.WithSite(), kb).Summary());
        }
    }
}

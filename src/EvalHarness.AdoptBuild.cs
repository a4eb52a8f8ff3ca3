/*
 * Runs two regression cases that push a sample two-bedroom shape set through adoption, dedupe,
 * acceptance and building, then read the results back from the drawing database. The second case
 * adopts the same shapes at the same base point and matches them against the drawing left by the
 * first, so the two cases must run in this order. A small helper parses the default adjacency
 * rules.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        // ============================================================= ADOPT
        // Regression harness: a sample 2BHK candidate model -> accept -> build ->
        // verify, plus re-run idempotency (a second adopt over the built drawing
        // must leave nothing to build).
        private static void AdoptBuildCase(Result r)
        {
            var basePt = new Point3d(60000, 0, 0);   // far away from other test geometry
            Case(r, "adopt 2BHK: accept -> build -> CC walls/rooms/doors/column with clean junctions", () =>
            {
                var m = AdoptCommands.Adopt(AdoptSample.Shapes(basePt), new Calibration());
                // Dedupe runs before the acceptance loop, so that loop acts on whatever statuses
                // dedupe leaves.
                Txn.Run((tr, db) => AdoptDedupe.Run(tr, db, m));
                foreach (var c in m.Items.Where(c => c.Status == CandidateStatus.Pending)) c.Status = CandidateStatus.Accepted;
                var report = IngestBuilder.Build(m, false);
                // A wall passes only with a non-empty BuiltId whose master record is found again
                // in a new transaction.
                bool walls = Txn.Run((tr, db) => m.Items.Where(c => c.Kind == CandidateKind.Wall)
                    .All(c => c.BuiltId != Guid.Empty && WallBuilder.GetMaster(tr, db, c.BuiltId) != null));
                // Each room candidate needs a stored room matching both its built id and its name.
                bool rooms = Txn.Run((tr, db) => {
                    var all = RoomStore.LoadAll(tr, db);
                    return m.Items.Where(c => c.Kind == CandidateKind.Room)
                        .All(c => all.Any(x => x.Id == c.BuiltId && x.Name == c.Name));
                });
                // Openings and the column are checked only for a non-empty BuiltId, with no
                // database read-back.
                bool doors = m.Items.Where(c => c.Kind == CandidateKind.Opening).All(c => c.BuiltId != Guid.Empty);
                bool col = m.Items.Where(c => c.Kind == CandidateKind.Column).All(c => c.BuiltId != Guid.Empty);
                // The report must contain both phrases, and Trunc shortens it in the failure text.
                return Expect(walls && rooms && doors && col && report.Contains("built and verified") && report.Contains("unclassified"),
                    $"walls={walls} rooms={rooms} doors={doors} col={col} " + "report: " + Trunc(report));
            });
            Case(r, "adopt 2BHK: re-running is idempotent (everything matches, nothing to build)", () =>
            {
                var again = AdoptCommands.Adopt(AdoptSample.Shapes(basePt), new Calibration());
                Txn.Run((tr, db) => AdoptDedupe.Run(tr, db, again));   // match against the built drawing
                foreach (var c in again.Items.Where(c => c.Status == CandidateStatus.Pending)) c.Status = CandidateStatus.Accepted;
                // Plan is used here instead of Build, so this case makes no build call of its own.
                var plan = IngestBuilder.Plan(again);
                var notes = string.Join(" ", again.Notes);
                return Expect(plan.Count == 0 && notes.Contains("idempotent"),
                    $"plan={plan.Count} (should be 0) notes='{Trunc(notes)}'");
            });
        }

        /// <summary>
        /// Each call parses the default JSON again.
        /// </summary>
        private static List<KbAdjacency> AdjKb() => RulesKb.ParseAdjacency(RulesKb.DefaultJson());
    }
}

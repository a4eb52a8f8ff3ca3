/*
 * Ranks candidate spots for an element footprint on a floor, keeps the ranked options in one
 * static session, and builds a chosen option only after explicit confirmation. Propose loads the
 * rules, reads the target floor and the stair centroids of other floors, scores either given
 * points or generated candidates, stores the options in ProposalSession.Current, formats them with
 * Brief and draws temporary ghosts. Place reads that session, checks the option number and the
 * confirm flag, and builds a column or stair through InFloor. It closes the session only on
 * success. The CCPROPOSE commands drive the same path interactively, and StairFootprint separately
 * lengthens stair footprints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using R = Autodesk.AutoCAD.Runtime;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix {
    /// <summary>
    /// The stateful proposal session behind propose_placements / place_proposal.
    /// </summary>
    internal sealed class ProposalSession {
        /// <summary>
        /// Element, W and D echo the Propose arguments; Place switches on Element
        /// case-insensitively and reuses Target for the floor it edits.
        /// </summary>
        public string Element = "";
        public double W, D;
        public FloorTarget Target = new FloorTarget();
        public List<ScoredPlacement> Options = new List<ScoredPlacement>();
        /// <summary>
        /// One process-wide slot: each Propose replaces it, or sets it null when nothing is
        /// feasible, and a successful Place and CCPROPOSECLEAR null it, so a new proposal discards
        /// the previous options.
        /// </summary>
        public static ProposalSession Current;
    }

    internal static class Advisor {
        /// <summary>
        /// Caps the explicit-point list directly and is handed to Candidates as the wanted count.
        /// </summary>
        const int MaxOptions = 3;
        const int GhostLifeMs = 120000;   // ghosts persist 2 min for the modal

        /// <summary>Deterministic human-readable proposal digest the AI presents verbatim-ish.</summary>
        internal static string Brief(string element, double w, double d,
                                     List<ScoredPlacement> options) {
            // With no options only this one-line refusal is returned, the footprint printed
            // without decimals, e.g. 1000x2000.
            if (options.Count == 0)
                return "no feasible placement found for the " + element + " — no public room fits the " +
                       string.Format("{0:0}x{1:0}", w, d) + " footprint; pass explicit points to score a specific spot, or " +
                       "reconsider the footprint";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"PLACEMENT PROPOSAL — {element} {w:0}x{d:0}" +
                          $" mm, {options.Count} ranked option(s), " +
                          "ghost-highlighted in the drawing. ANALYSIS ONLY — NOTHING IS BUILT until the user picks an " +
                          "option and approves; then place_proposal option=N confirm=true places it deterministically " +
                          "(checkpointed).");
            // Brief does not sort; option 1 is whatever the caller put first, and all numbering
            // shown to the user is list position + 1.
            var best = options[0];
            sb.AppendLine($"RECOMMENDATION — option 1 @({best.At.X:0},{best.At.Y:0}) in '{best.Room}" +
                          $"': score {best.Percent:0}/100");
            foreach (var b in best.Breakdown)
                sb.AppendLine($"  {b.Aspect} {b.Pts:0}/{b.Max:0} — {b.Note}");
            // Aspects scoring at least 70% of their maximum count as pros and those under 40% as
            // cons; with Max 10, Pts 7 is a pro, 3.9 a con, and 5 neither. Aspects with Max 0 are
            // skipped.
            var pros = best.Breakdown.Where(x => x.Max > 0 && x.Pts >= 0.7 * x.Max)
                                     .Select(x => x.Note).ToList();
            var cons = best.Breakdown.Where(x => x.Max > 0 && x.Pts < 0.4 * x.Max)
                                     .Select(x => x.Note).ToList();
            if (pros.Count > 0) sb.AppendLine("  pros: " + string.Join("; ", pros));
            if (cons.Count > 0) sb.AppendLine("  cons: " + string.Join("; ", cons));
            if (options.Count > 1) {
                sb.AppendLine("ALTERNATIVES:");
                for (int k = 1; k < options.Count; k++) {
                    var o = options[k];
                    // The weakest aspect is the lowest Pts/Max ratio; filtering Max > 0 avoids
                    // dividing by zero, and if no aspect has a maximum, weak is null and the
                    // suffix is omitted.
                    var weak = o.Breakdown.Where(x => x.Max > 0).OrderBy(x => x.Pts / x.Max).FirstOrDefault();
                    sb.AppendLine($"  option {k + 1} @({o.At.X:0},{o.At.Y:0}) in '{o.Room}" +
                                  $"': score {o.Percent:0}/100" + (weak != null ? " — weakest: " + weak.Note : ""));
                }
            }
            // Drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Rank placements and open a session + ghosts.
        /// </summary>
        internal static string Propose(string floorSpec, string element, double w, double d,
                                       List<Point3d> explicitPts) {
            List<KbRule> kb;
            // A rules file that fails to load yields an empty rule list, so proposing still runs;
            // the load warning is discarded.
            try { string _warn; kb = RulesKb.LoadFrom(RulesKb.KbPath(), out _warn); }
            catch { kb = new List<KbRule>(); }
            string result = "";
            // Everything runs inside one Txn.Run callback; the outcome is passed out through
            // result.
            Txn.Run((tr, db) => {
                var floors = FloorReader.All(tr, db);
                FloorTarget target;
                // A blank floorSpec falls back to the first floor, or a default FloorTarget if
                // none exist; a failed resolve returns the error and leaves any existing session
                // untouched.
                if (!string.IsNullOrWhiteSpace(floorSpec)) {
                    target = FloorReader.Resolve(tr, db, floorSpec, out string err);
                    if (target == null) { result = "error: " + err; return; }
                } else target = floors.Count > 0 ? floors[0] : new FloorTarget();
                var model = FloorReader.Read(tr, db, target);
                var otherStairs = new List<Point3d>();
                // Stair centroids of every other level are gathered for scoring; a floor that
                // fails to read is skipped, and an empty collection is passed as null rather than
                // an empty list.
                foreach (var f in floors.Where(t => t.Level != target.Level))
                    try {
                        otherStairs.AddRange(FloorReader.Read(tr, db, f).Stairs.Select(x => x.Centroid));
                    } catch { }
                var stairRefs = otherStairs.Count > 0 ? otherStairs : null;
                int dropped = 0;
                List<ScoredPlacement> opts;
                // Explicit points are all scored, and only the first three feasible ones are kept
                // in Score's order; dropped counts everything else, so 5 points with 4 feasible
                // give 3 options and dropped 2.
                if (explicitPts != null && explicitPts.Count > 0) {
                    var all = PlacementEngine.Score(model, kb, element, w, d, explicitPts, stairRefs);
                    opts = all.Where(s => s.Feasible).Take(MaxOptions).ToList();
                    dropped = all.Count - opts.Count;
                } else {
                    opts = PlacementEngine.Candidates(model, kb, element, w, d, stairRefs, MaxOptions);
                }
                // No options means no session, so a later Place reports that nothing was proposed.
                ProposalSession.Current = opts.Count == 0 ? null : new ProposalSession {
                    Element = element, W = w, D = d, Target = target, Options = opts
                };
                result = Brief(element, w, d, opts) +
                         (dropped > 0 ? "\n(" + dropped + " candidate point(s) dropped — footprint does not " +
                                        "fit there; see score_placement for the full breakdown)" : "");
                try {
                    // The stars first: Show clears whatever is live, so the outlines go on after it.
                    DryRunHighlight.Show(opts.Select(o => o.At + target.Shift).ToList(), GhostLifeMs);
                    foreach (var o in opts) {
                        var rect = PlacementGeometry.RectCorners(o.At + target.Shift, o.W, o.D, 0);
                        // Appending the first corner closes the outline into a loop.
                        DryRunHighlight.ShowPath(rect.Concat(new[] { rect[0] }).ToList(), GhostLifeMs);
                    }
                } catch { /* ghosts are best-effort */ }
            });
            return result;
        }

        /// <summary>
        /// A straight flight needs a depth of (treads+1) x going; a shallower stair
        /// footprint is raised to fit and the adjusted footprint is reported back.
        /// </summary>
        internal static (double Width, double Depth, string Note) StairFootprint(string element, double w, double d) {
            // Non-stair elements pass through unchanged with an empty note; a non-positive width
            // defaults to 1000 before solving.
            if (!string.Equals(element, "stair", StringComparison.OrdinalIgnoreCase)) return (w, d, "");
            if (w <= 0) w = 1000;
            var sol = StairSolver.Solve(Config.FloorToFloorHeight, 0, w, "straight");
            if (!sol.Ok) return (w, d, "");
            // Required depth is one going more than the treads: a solution of 16 treads at 250 mm
            // needs 17 x 250 = 4250, so a 2000 deep footprint is raised to 4250. A failed solve
            // returns the inputs unchanged.
            double needed = (sol.Treads + 1) * sol.Going;
            if (d >= needed) return (w, d, "");
            return (w, needed, $"NOTE: stair depth raised {d:0} -> {needed:0} mm — a straight flight " +
                               $"for H {Config.FloorToFloorHeight:0} needs {sol.Treads} treads of " +
                               $"{sol.Going:0} mm; a shorter footprint places only part of the stair.\n");
        }

        /// <summary>
        /// Checks run in order (session, 1-based option range, confirm), and each refusal returns
        /// before anything is built, leaving the session as it was.
        /// </summary>
        internal static string Place(int option, bool confirm) {
            var sess = ProposalSession.Current;
            if (sess == null)
                return "error: no placement proposal session — call propose_placements first, show the user the ranked " +
                       "options, and let THEM pick one. Nothing was built.";
            if (option < 1 || option > sess.Options.Count)
                return "error: option " + option + " does not exist — this proposal has option(s) 1.." + sess.Options.Count +
                       ". Nothing was built.";
            if (!confirm)
                return "error: refused — place_proposal is confirm-gated: only after the user explicitly " +
                       "picked option " + option + " and approved building it, call again with confirm=true. " +
                       "Nothing was built.";
            var pick = sess.Options[option - 1];

            string r;
            switch (sess.Element.ToLowerInvariant()) {
                case "column":
                    r = InFloor(sess.Target, (tr, db) => {
                        ColumnCommands.PlaceColumn(tr, db, pick.At, pick.W, pick.D, false,
                                                   insertBeam: true);
                        return $"column {pick.W:0}x{pick.D:0} placed at ({pick.At.X:0},{pick.At.Y:0})";
                    });
                    break;
                case "stair": {
                    // The stair's long axis is the footprint's long axis, centred on the chosen
                    // point; the walking direction is the one whose flight middle lies nearer to it.
                    var wide = pick.W >= pick.D;
                    double lenG = wide ? pick.W : pick.D, widG = wide ? pick.D : pick.W;
                    var u = wide ? Vector3d.XAxis : Vector3d.YAxis;
                    var un = new Vector3d(-u.Y, u.X, 0);
                    var pathIn = new List<Point3d> {
                        pick.At - u * (lenG / 2) - un * (widG / 2),
                        pick.At + u * (lenG / 2) - un * (widG / 2) };
                    var mid1 = StairPath.Centerline(pathIn, widG, 1);
                    // Midpoint between the first and last centreline points; a distance tie picks
                    // side 1.
                    var c1 = mid1[0] + (mid1[mid1.Count - 1] - mid1[0]) * 0.5;
                    var mid2 = StairPath.Centerline(pathIn, widG, -1);
                    var c2 = mid2[0] + (mid2[mid2.Count - 1] - mid2[0]) * 0.5;
                    int side = c1.DistanceTo(pick.At) <= c2.DistanceTo(pick.At) ? 1 : -1;
                    string RunStair(Transaction t, Database d) => StairCommands.CreateStair(
                        t, d, pathIn, Config.FloorToFloorHeight, widG, side, "");
                    r = InFloor(sess.Target, RunStair);
                    break;
                }
                // Returns before the session is cleared, so the user can still use the coordinates
                // elsewhere.
                default:
                    return "error: place_proposal can place a stair or a column — for a '" + sess.Element +
                           "' use its dedicated tool with the proposal's coordinates (e.g. create_room with " +
                           "corners, furnish_room, place_component). The session is kept.";
            }
            // Failure is detected only by the result text starting with "error" (case-insensitive,
            // leading spaces ignored); anything else closes the session and clears the ghosts.
            if (r.TrimStart().StartsWith("error", StringComparison.OrdinalIgnoreCase))
                return r + " — the proposal session is kept; try another option or adjust the footprint.";
            ProposalSession.Current = null;
            try { DryRunHighlight.Clear(); } catch { }
            return $"placed option {option} ({sess.Element} @({pick.At.X:0},{pick.At.Y:0}" +
                   $") in '{pick.Room}'): " + r +
                   " — proposal session closed; the change is checkpointed (RESTORE undoes it).";
        }

        /// <summary>
        /// A target with a non-empty File is edited through ProjectEdit.EditFloor on its AbsPath,
        /// and the file name is appended to the message; otherwise the action runs in the current
        /// drawing. File must not be null here.
        /// </summary>
        static string InFloor(FloorTarget target, Func<Transaction, Database, string> act) {
            if (target.File.Length > 0) {
                string msg = "";
                if (!ProjectEdit.EditFloor(target.AbsPath, (tr, d) => { msg = act(tr, d); }))
                    return "error: edit of " + target.File + " failed";
                return msg + " — in " + target.File;
            }
            // Txn.Run's string result is returned as the outcome in the current drawing.
            return Txn.Run(act);
        }
    }

    /// <summary>
    /// CCPROPOSE: analysis-only placement suggestions.
    /// Same engine as the AI path; nothing is ever added without approval.
    /// </summary>
    public class AdvisorCommands {
        [R.CommandMethod("CCPROPOSE")]
        public void CcPropose() {
            var s = AcCore.DocumentManager.MdiActiveDocument.Editor;
            // Fixed 1000x2000 stair on the default floor with generated candidates; the footprint
            // does not go through StairFootprint.
            s.WriteMessage("\n" + Advisor.Propose("", "stair", 1000, 2000, null) + "\n");
        }

        [R.CommandMethod("CCPROPOSEPICK")]
        public void CcProposePick() {
            var ed = AcCore.DocumentManager.MdiActiveDocument.Editor;
            if (MelbelixApp.Headless) { ed.WriteMessage("\nCCPROPOSEPICK is interactive — headless flows use the place_proposal tool."); return; }
            var sess = ProposalSession.Current;
            if (sess == null) { ed.WriteMessage("\nNo proposal session — run CCPROPOSE first."); return; }
            // The limits keep the entered number inside the session's option range, so Place's
            // range check cannot fail from this path.
            var pio = new PromptIntegerOptions($"\nPlace which option (1..{sess.Options.Count})?") {
                LowerLimit = 1, UpperLimit = sess.Options.Count
            };
            var pir = ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK) return;
            var kw = new PromptKeywordOptions($"\nBuild option {pir.Value} now?");
            kw.Keywords.Add("Yes"); kw.Keywords.Add("No"); kw.Keywords.Default = "No";
            var pr = ed.GetKeywords(kw);
            // Anything but an explicit Yes, including a cancelled prompt, builds nothing.
            if (pr.Status != PromptStatus.OK || pr.StringResult != "Yes") {
                ed.WriteMessage("\nNothing built."); return;
            }
            // A checkpoint is taken before building; if it throws, placement still proceeds.
            // confirm is passed as true because the Yes prompt is the approval.
            try { ed.WriteMessage("\n" + Checkpoints.Take("place_proposal")); } catch { }
            ed.WriteMessage("\n" + Advisor.Place(pir.Value, true) + "\n");
        }

        [R.CommandMethod("CCPROPOSECLEAR")]
        public void CcProposeClear() {
            // Discards the options and ghosts without touching the drawing.
            ProposalSession.Current = null;
            try { DryRunHighlight.Clear(); } catch { }
            AcCore.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProposal discarded — nothing was built.");
        }
    }
}

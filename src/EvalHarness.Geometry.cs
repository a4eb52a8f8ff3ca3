/*
 * Runs self-checks for the floor-plan tooling and records each outcome on the shared Result.
 * Circulation, placement, adjacency, clearance and advisor cases run the engines on prepared
 * sample plans and compare the reports with known answers. The build case writes walls, a door and
 * a room into the drawing database, then drives the propose_placements and place_proposal tools to
 * the end. Each case lambda returns a message on the first failed check and null, or the result of
 * Expect, at the end. ProposalSession.Current is static state shared by the advisor cases, so one
 * case saves and restores it and the build case relies on it being cleared after a placement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using System.Text.Json.Nodes;
using ACadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FentaLix
{
    // Circulation, placement, adjacency and clearance cases, plus the advisor's
    // propose -> confirm -> build loop.
    internal static partial class EvalHarness
    {
        // --- circulation analysis: the engine the every-change loop trusts ---

        private static void CirculationPureCases(Result r)
        {
            // The checks run in order and the first failure returns its own message, so a broken
            // plan reports one fault per run. The sample is expected to hold exactly five rooms.
            Case(r, "circ: healthy 2BHK — every room + the stair reachable, zero violations", () =>
            {
                var rpt = Circulation.Analyze(CirculationSample.TwoBhk(), CircKb());
                if (rpt.Rooms.Count != 5)
                {
                    return $"expected 5 rooms in the report, got {rpt.Rooms.Count}";
                }
                // FirstOrDefault stops at the first unreachable room, so only that room is named
                // even when several fail.
                var unreachable = rpt.Rooms.FirstOrDefault(f => !f.Reachable);
                if (unreachable != null)
                {
                    return $"'{unreachable.Room}' reported unreachable in the healthy plan";
                }
                // Both flags must hold: a plan with no stair fails here just as a plan with an
                // unreachable stair does.
                if (!(rpt.StairPresent && rpt.StairReachable))
                {
                    return $"stair present={rpt.StairPresent} reachable={rpt.StairReachable} — expected both";
                }
                return Expect(rpt.Violations.Count == 0,
                    "unexpected violations: " + string.Join(" | ", rpt.Violations));
            });

            // The narrowest width is the tightest opening or passage on a room's route. The
            // per-room figures must match the door widths named in the case title.
            Case(r, "circ: narrowest path width measured per room (bedroom 900, en-suite toilet 750)", () =>
            {
                var rpt = Circulation.Analyze(CirculationSample.TwoBhk(), CircKb());
                var bed = rpt.Rooms.FirstOrDefault(f => f.Room == "Bedroom 2");
                var loo = rpt.Rooms.FirstOrDefault(f => f.Room == "Toilet");
                if (bed == null || loo == null)
                {
                    return "Bedroom 2 / Toilet missing from the report";
                }
                // The 0.5 mm tolerance absorbs floating-point drift in the measurement: 899.7
                // passes, while 899.4 or 901 fails.
                if (Math.Abs(bed.NarrowestMm - 900) > 0.5)
                {
                    return $"Bedroom 2 narrowest {bed.NarrowestMm:0}, expected 900 (its door)";
                }
                if (Math.Abs(loo.NarrowestMm - 750) > 0.5)
                {
                    return $"Toilet narrowest {loo.NarrowestMm:0}, expected 750";
                }
                // The toilet must be flagged as reached through a private room and also as
                // en-suite. That pairing is what exempts it, whereas Bedroom 1 in the through-room
                // case must carry the first flag without the second.
                return Expect(loo.EnSuite && loo.ThroughPrivate,
                    "the toilet off bedroom 1 must read as en-suite (through-private but allowed); "
                    + $"got enSuite={loo.EnSuite} throughPrivate={loo.ThroughPrivate}");
            });

            // In the Blocked sample, Bedroom 2 has lost its door, so no route leads into it.
            Case(r, "circ: deliberately blocked room flagged unreachable [CIRC-01]", () =>
            {
                var rpt = Circulation.Analyze(CirculationSample.Blocked(), CircKb());
                var bed = rpt.Rooms.FirstOrDefault(f => f.Room == "Bedroom 2");
                if (bed == null || bed.Reachable)
                {
                    return "Bedroom 2 (door removed) still reads reachable";
                }
                // Exactly four reachable rooms means the missing door did not also cut off a
                // neighbour.
                if (rpt.Rooms.Count(f => f.Reachable) != 4)
                {
                    return "blocking one room broke the others' reachability";
                }
                // Violations are plain strings, so the check matches both the rule code and the
                // room name as substrings.
                return Expect(rpt.Violations.Any(v => v.Contains("CIRC-01") && v.Contains("Bedroom 2")),
                    "no [CIRC-01] violation names Bedroom 2: " + string.Join(" | ", rpt.Violations));
            });

            // Bedroom 1 is reachable only by passing through Bedroom 2 and the toilet. That must
            // count as a violation, not as en-suite access.
            Case(r, "circ: room-through-room routing detected (bedroom only via another bedroom)", () =>
            {
                var rpt = Circulation.Analyze(CirculationSample.ThroughRoom(), CircKb());
                var bed = rpt.Rooms.FirstOrDefault(f => f.Room == "Bedroom 1");
                if (bed == null || !bed.Reachable)
                {
                    return "Bedroom 1 should still be reachable (through bedroom 2 + toilet)";
                }
                if (!bed.ThroughPrivate || bed.EnSuite)
                {
                    return "expected through-private (and NOT en-suite) for Bedroom 1; got "
                        + $"throughPrivate={bed.ThroughPrivate} enSuite={bed.EnSuite}";
                }
                // Through-room routing is reported under the same CIRC-01 code as a room that
                // cannot be reached at all.
                return Expect(rpt.Violations.Any(v => v.Contains("CIRC-01") && v.Contains("Bedroom 1")),
                    "no [CIRC-01] through-room violation names Bedroom 1: " + string.Join(" | ", rpt.Violations));
            });

            Case(r, "circ: the entrance survives a stale/untraced room (field: flapping 'entrance: NONE')", () =>
            {
                // Removing a room from the floor model must not lose the exterior
                // door: the entrance comes from the wall data, not the room list.
                var model = CirculationSample.TwoBhk();
                // Only the room list loses an entry; the walls and the exterior door stay in the
                // model.
                model.Rooms.RemoveAll(x => x.Name == "Living");
                var rpt = Circulation.Analyze(model, CircKb());
                // The entrance is reported as text, and the check looks for the door's 1000 width
                // in it to confirm that this door was chosen.
                if (rpt.Entrance.Length == 0 || !rpt.Entrance.Contains("1000"))
                {
                    return $"the 1000mm exterior door must still read as the entrance: '{rpt.Entrance}'";
                }
                // And with zero traced rooms the entrance must STILL be found.
                var bare = CirculationSample.TwoBhk();
                // Clearing every room is the extreme case: the entrance must still come from the
                // walls alone.
                bare.Rooms.Clear();
                return Expect(Circulation.Analyze(bare, CircKb()).Entrance.Length > 0,
                    "with zero traced rooms the exterior door vanished from the graph again");
            });

            // This case checks two separate samples, a narrow corridor and a dead end, and each
            // must raise its own rule.
            Case(r, "circ: 800mm corridor under the KB minimum [CIRC-02]; dead-end corridor [CIRC-03]", () =>
            {
                var narrow = Circulation.Analyze(CirculationSample.NarrowCorridor(), CircKb());
                var roomB = narrow.Rooms.FirstOrDefault(f => f.Room == "Room B");
                // The ?. operators let the message print blanks when Room B is missing entirely. A
                // narrowest value of 800 shows that the corridor, not Room B's door, sets its
                // limit.
                if (roomB == null || !roomB.Reachable || Math.Abs(roomB.NarrowestMm - 800) > 0.5)
                {
                    return $"Room B behind the 800 corridor: reachable={roomB?.Reachable} " +
                           $"narrowest={roomB?.NarrowestMm:0} (expected reachable, 800 — the corridor binds)";
                }
                // The violation must carry the measured 800, not just the rule code.
                if (!narrow.Violations.Any(v => v.Contains("CIRC-02") && v.Contains("800")))
                {
                    return "no [CIRC-02] corridor-width violation: " + string.Join(" | ", narrow.Violations);
                }
                var dead = Circulation.Analyze(CirculationSample.DeadEnd(), CircKb());
                if (!dead.Violations.Any(v => v.Contains("CIRC-03")))
                {
                    return "no [CIRC-03] dead-end violation: " + string.Join(" | ", dead.Violations);
                }
                // The room beyond the dead end is expected to be unreachable too, so one layout
                // raises both CIRC-03 and CIRC-01.
                return Expect(dead.Violations.Any(v => v.Contains("CIRC-01") && v.Contains("Room B")),
                    "the room behind the dead end must also read unreachable [CIRC-01]");
            });
        }

        // --- placement engine + adjacency + clearance: the ranked proposals ---

        private static void PlacementPureCases(Result r)
        {
            // Two fixed points are scored for a 1000 x 2000 stair: one in the hall and one beside
            // a bedroom window.
            Case(r, "place: central hall spot outranks the bedroom-window spot, with the why", () =>
            {
                var a = new Point3d(2000, 3000, 0); // central hall
                var b = new Point3d(7700, 5300, 0); // bedroom, by the window
                // The test reads index 0 as the winner, so Score must return its list ordered best
                // first.
                var scored = PlacementEngine.Score(PlacementSample.WithWindows(), CircKb(),
                    "stair", 1000, 2000, new List<Point3d> { a, b });
                if (scored.Count != 2)
                {
                    return $"expected 2 scored candidates, got {scored.Count}";
                }
                var best = scored[0];
                var worst = scored[1];
                // The winner is identified by position: an X within 0.5 of 2000 can only be point
                // a.
                if (Math.Abs(best.At.X - 2000) > 0.5)
                {
                    return $"the bedroom-window spot outranked the central one ({best.Percent:0} vs {worst.Percent:0})";
                }
                // A tie fails as well, because the ranking must actually separate the two spots.
                if (best.Percent <= worst.Percent)
                {
                    return $"ranking did not separate the candidates ({best.Percent:0} vs {worst.Percent:0})";
                }
                // Each breakdown entry carries a Note, and the loser's notes must cite both
                // defects with their rule codes.
                var blocksWin = worst.Breakdown.Any(x => x.Note.Contains("BLOCKS") && x.Note.Contains("window") && x.Note.Contains("STAIR-07"));
                var privateRoom = worst.Breakdown.Any(x => x.Note.Contains("private") && x.Note.Contains("STAIR-05"));
                return Expect(blocksWin && privateRoom,
                    "the loser's breakdown must explain BOTH defects (blocks the window [STAIR-07], private room [STAIR-05]); got: "
                    + string.Join(" | ", worst.Breakdown.Select(x => x.Note)));
            });

            Case(r, "place: candidate generation proposes ranked, feasible, public-room spots", () =>
            {
                // Candidates generates its own spots; the null and 5 arguments are passed exactly
                // as written.
                var all = PlacementEngine.Candidates(PlacementSample.WithWindows(), CircKb(),
                    "stair", 1000, 2000, null, 5);
                if (all.Count < 2)
                {
                    return $"expected at least 2 candidates, got {all.Count}";
                }
                if (all.Any(c => !c.Feasible))
                {
                    return "an infeasible candidate was proposed";
                }
                // Matching on substrings catches every numbered bedroom, such as Bedroom 1 and
                // Bedroom 2, as well as the toilet.
                if (all.Any(c => c.Room.Contains("Bedroom") || c.Room.Contains("Toilet")))
                {
                    return "a candidate landed in a private room: " + string.Join(", ", all.Select(c => c.Room));
                }
                // Scores must never increase down the list, with 0.01 of slack: 80.005 after 80.0
                // passes, but 80.02 fails.
                for (var i = 1; i < all.Count; i++)
                {
                    if (all[i].Percent > all[i - 1].Percent + 0.01)
                    {
                        return "candidates are not ranked by score";
                    }
                }
                // Returning null marks the case as passed.
                return null;
            });

            Case(r, "place: adjacency — toilet opening into the kitchen flagged; kitchen far from dining", () =>
            {
                // The shipped default rules must include a matrix for the residential building
                // type.
                var matrix = RulesKb.ParseAdjacency(RulesKb.DefaultJson());
                if (!matrix.Any(a => a.Building == "residential"))
                {
                    return "the shipped KB has no residential adjacency matrix";
                }
                try
                {
                    // An entry holding only a building name must make ParseAdjacency throw
                    // InvalidOperationException. Any other exception type escapes this catch, and
                    // a successful parse fails the case.
                    RulesKb.ParseAdjacency("{ \"adjacency\": [ { \"building\": \"x\" } ] }");
                    return "a malformed adjacency entry parsed instead of throwing";
                }
                catch (InvalidOperationException)
                {
                    // expected — a rule that cannot be enforced must not pass silently
                }

                // Pair makes the finding checks independent of which room the report lists first.
                var rpt = AdjacencyCheck.Run(PlacementSample.BadKitchen(), "residential", matrix);
                var toiletNearKitchen = rpt.Violations.Any(f => f.Kind == "no-door"
                    && f.Rule == "ADJ-02" && Pair(f, "toilet", "kitchen"));
                var kitchenFarDining = rpt.Violations.Any(f => f.Kind == "near" && f.Rule == "ADJ-01"
                    && Pair(f, "kitchen", "dining"));
                // Findings also hold pairs that passed; the toilet-living pair must be applicable
                // and marked Ok.
                var toiletLivingOk = rpt.Findings.Any(f => f.Applicable && f.Ok && Pair(f, "toilet", "living"));
                return Expect(toiletNearKitchen && kitchenFarDining && toiletLivingOk,
                    $"toilet->kitchen violated={toiletNearKitchen} kitchen-dining violated={kitchenFarDining} "
                    + $"toilet-living ok={toiletLivingOk}: {rpt.Summary()}");
            });

            Case(r, "place: healthy 2BHK adjacency — nothing violated, absent types skipped not judged", () =>
            {
                var rpt = AdjacencyCheck.Run(CirculationSample.TwoBhk(), "residential",
                    RulesKb.ParseAdjacency(RulesKb.DefaultJson()));
                if (rpt.Violations.Any())
                {
                    return "violations on the healthy plan: " + rpt.Summary();
                }
                // Room types that are absent from the plan must appear as not-applicable findings
                // rather than being silently dropped or judged.
                return Expect(rpt.Findings.Any(f => !f.Applicable),
                    "pairs whose room types are absent must be reported as not-applicable, not judged");
            });

            // Five sub-checks run on separate samples, and the last one guards against false
            // positives.
            Case(r, "place: clearances — blocked swing, sliver walls, sofa gap, tight setback; healthy plan clean", () =>
            {
                var swing = ClearanceCheck.Run(PlacementSample.SwingBlocked(), CircKb());
                // Each violation must include the measured value or cause, such as the swing, 300,
                // 400 or 900, so the check confirms the measurement, not just the rule that fired.
                if (!swing.Violations.Any(v => v.Contains("CLR-02") && v.Contains("swing")))
                {
                    return "no [CLR-02] swing violation for the 900 door in the 800-deep store: "
                        + string.Join(" | ", swing.Violations);
                }
                var slivers = ClearanceCheck.Run(PlacementSample.SliverWalls(), CircKb());
                if (!slivers.Violations.Any(v => v.Contains("CLR-04") && v.Contains("300")))
                {
                    return "no [CLR-04] sliver violation with the measured 300 mm gap: "
                        + string.Join(" | ", slivers.Violations);
                }
                var furniture = ClearanceCheck.Run(PlacementSample.FurnitureClash(), CircKb());
                if (!furniture.Violations.Any(v => v.Contains("CLR-03") && v.Contains("400")))
                {
                    return "no [CLR-03] furniture-gap violation with the measured 400 mm: "
                        + string.Join(" | ", furniture.Violations);
                }
                var setback = ClearanceCheck.Run(PlacementSample.WithSite(), CircKb());
                if (!setback.Violations.Any(v => v.Contains("CLR-01") && v.Contains("900")))
                {
                    return "no [CLR-01] setback violation with the measured 900 mm: "
                           + string.Join(" | ", setback.Violations);
                }
                // The window sample is the healthy reference, so any violation on it is a false
                // positive.
                var healthy = ClearanceCheck.Run(PlacementSample.WithWindows(), CircKb());
                return Expect(healthy.Violations.Count == 0,
                    "false positives on the healthy plan: " + string.Join(" | ", healthy.Violations));
            });
        }

        /// <summary>
        /// Matches a finding's pair in either order: a finding with A="kitchen" and B="toilet"
        /// satisfies Pair(f, "toilet", "kitchen").
        /// </summary>
        private static bool Pair(AdjFinding f, string a, string b)
        {
            return (f.A == a && f.B == b) || (f.A == b && f.B == a);
        }

        // --- the advisor: propose ≠ build, and the write waits for a pick ---

        private static void AdvisorPureCases(Result r)
        {
            // The second point sits near a wall, at Y 750, so the brief has an alternative to list
            // as option 2.
            Case(r, "advise: brief renders verdict + why (reachability/centrality/clearance) + alternatives", () =>
            {
                var scored = PlacementEngine.Score(PlacementSample.WithWindows(), CircKb(),
                    "stair", 1000, 2000,
                    new List<Point3d> { new Point3d(2000, 3000, 0), new Point3d(6500, 750, 0) });
                var brief = Advisor.Brief("stair", 1000, 2000, scored);
                // Each phrase must appear in the brief. They cover the verdict, the reasons, the
                // alternatives, the statement that nothing is built yet, and the name of the tool
                // used to pick an option.
                foreach (var needle in new[] { "RECOMMENDATION", "ALTERNATIVES", "option 2",
                        "reachable", "circulation core", "clear of the room's walls",
                        "NOTHING IS BUILT", "place_proposal" })
                {
                    if (!brief.Contains(needle))
                    {
                        return $"the brief is missing '{needle}':\n{brief}";
                    }
                }
                return null;
            });

            Case(r, "advise: place_proposal is session- and confirm-gated (never places uninvited)", () =>
            {
                // The static session is saved here and restored in finally, so this case leaves
                // whatever session existed before it untouched.
                var saved = ProposalSession.Current;
                try
                {
                    ProposalSession.Current = null;
                    var none = ToolRegistry.Execute("place_proposal", new JsonObject
                    {
                        ["option"] = 1, ["confirm"] = true,
                    });
                    // Without a session, the tool must return an error that also points to
                    // propose_placements. The error prefix is matched without regard to case.
                    if (!none.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                        || !none.Contains("propose_placements"))
                    {
                        return "placing without a session must fail and teach the propose flow: " + none;
                    }
                    // This session is built by hand with one scored option, so the only valid
                    // option number is 1.
                    ProposalSession.Current = new ProposalSession
                    {
                        Element = "stair", W = 1000, D = 2000,
                        Options = PlacementEngine.Score(PlacementSample.WithWindows(), CircKb(),
                            "stair", 1000, 2000, new List<Point3d> { new Point3d(2000, 3000, 0) }),
                    };
                    var unconfirmed = ToolRegistry.Execute("place_proposal", new JsonObject
                    {
                        ["option"] = 1, ["confirm"] = false,
                    });
                    if (!unconfirmed.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                        || !unconfirmed.Contains("confirm"))
                    {
                        return "an unconfirmed pick must be refused: " + unconfirmed;
                    }
                    // A refused, unconfirmed pick must leave the session open so that a confirmed
                    // retry still works.
                    if (ProposalSession.Current == null)
                    {
                        return "the refusal must keep the session (the user may still confirm)";
                    }
                    var outOfRange = ToolRegistry.Execute("place_proposal", new JsonObject
                    {
                        ["option"] = 9, ["confirm"] = true,
                    });
                    // With one option stored, the error must name the valid range as "1..1".
                    return Expect(outOfRange.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                                  && outOfRange.Contains("1..1"),
                        "a nonexistent option must fail naming the valid range: " + outOfRange);
                }
                finally
                {
                    ProposalSession.Current = saved;
                }
            });
        }

        // --- the acceptance loop, really built: propose -> confirm -> one stair ---

        private static void AdvisorBuildCase(Result r)
        {
            Case(r, "advise: propose -> nothing built; confirmed pick -> real stair at the stored point", () =>
            {
                // The wall reactor is suspended while walls, doors and rooms are written. Resume
                // runs in finally, so the reactor comes back even if the transaction throws.
                WallReactor.Suspend();
                try
                {
                    // The box is drawn around X 120000, 6000 by 4000 with a 200 axis width. The
                    // fifth point repeats the first to close the loop, and the stair lookup later
                    // filters on this X band.
                    Txn.Run((tr, db) =>
                    {
                        // A walled box with one door and a lounge, healed to a clean graph.
                        var spine = WallBuilder.CreateAxis(tr, db, new List<Point3d>
                        {
                            new(120000, 0, 0), new(126000, 0, 0), new(126000, 4000, 0),
                            new(120000, 4000, 0), new(120000, 0, 0),
                        }, 200, "EXT-WALLS", false);
                        // A 1000-wide door is placed on the axis, 1500 along it.
                        OpeningStore.Save(tr, db, new OpeningRecord
                        {
                            Id = Guid.NewGuid(), Family = "door", TypeKey = "single-swing",
                            HostId = spine, PosDist = 1500, Width = 1000, Hand = 0,
                        });
                        // The boundary sits 100 inside the axis on every side, which is half the
                        // 200 passed to CreateAxis, and the seed lies inside it at the box centre.
                        RoomStore.Save(tr, db, new RoomRecord
                        {
                            Id = Guid.NewGuid(), Name = "Lounge 28", Type = "living",
                            Seed = new Point3d(123000, 2000, 0),
                            Boundary = new List<Point3d>
                            {
                                new(120100, 100, 0), new(125900, 100, 0),
                                new(125900, 3900, 0), new(120100, 3900, 0),
                            },
                        });
                        // Healing runs last, inside the same transaction, after every wall, door
                        // and room has been written.
                        WallHealer.HealAll(tr, db);
                    });
                }
                finally
                {
                    WallReactor.Resume();
                }
                // The baseline count makes the later checks relative, so any existing stairs in
                // the drawing do not matter.
                var before = CountStairs();

                // Both points share the lounge's centre X of 123000, one near the bottom wall and
                // one near the top.
                var brief = ToolRegistry.Execute("propose_placements", new JsonObject
                {
                    ["element"] = "stair", ["width"] = 1000, ["depth"] = 2000,
                    ["points"] = new JsonArray(new JsonArray(123000.0, 700.0), new JsonArray(123000.0, 3300.0)),
                });
                if (!brief.Contains("RECOMMENDATION"))
                {
                    return "the proposal brief is missing its recommendation: " + Trunc(brief);
                }
                if (ProposalSession.Current == null || ProposalSession.Current.Options.Count < 2)
                {
                    return "the proposal session was not stored with both options";
                }
                // Proposing must only store the session; the stair count must not change.
                if (CountStairs() != before)
                {
                    return "proposing BUILT something — proposals must be ghosts only";
                }

                var unconfirmed = ToolRegistry.Execute("place_proposal",
                    new JsonObject { ["option"] = 1, ["confirm"] = false });
                if (!unconfirmed.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                    || CountStairs() != before)
                {
                    return "the unconfirmed pick must refuse and build nothing: " + Trunc(unconfirmed);
                }

                // The stored point of option 1, which is Options[0], is read before placing,
                // because a successful placement clears ProposalSession.Current.
                var picked = ProposalSession.Current!.Options[0].At;
                var built = ToolRegistry.Execute("place_proposal",
                    new JsonObject { ["option"] = 1, ["confirm"] = true });
                if (built.StartsWith("error", StringComparison.OrdinalIgnoreCase))
                {
                    return "the confirmed pick failed: " + Trunc(built);
                }
                // The count must rise by exactly one, so a double build fails here just as no
                // build does.
                if (CountStairs() != before + 1)
                {
                    return $"expected exactly one new stair, got {CountStairs() - before}";
                }
                // Closing the session means the same proposal cannot be placed a second time.
                if (ProposalSession.Current != null)
                {
                    return "the session must close after a successful placement";
                }

                // The proposals were scored at X = 123000 — the built stair
                // must be there, not at coordinate zero.
                var st = Txn.Run((tr, db) => StairStore.LoadAll(tr, db).FirstOrDefault(x =>
                    x.Path.Count > 0 && x.Path[0].X > 119000 && x.Path[0].X < 127000));
                // st is null when no stair's first path point lies between X 119000 and 127000.
                if (st == null)
                {
                    return "no stair record found in the x≈120000 region";
                }
                // The body midpoint is the first centreline point plus half the vector to the last
                // one. A line from (0,0) to (0,2000) gives (0,1000).
                var cl = StairPath.Centerline(st.Path, st.Width, st.Side);
                var bodyMid = cl[0] + (cl[cl.Count - 1] - cl[0]) * 0.5;
                // The midpoint must fall within 1 of the picked point, so a stair built at the
                // origin or offset by its own length fails.
                return Expect(bodyMid.DistanceTo(picked) < 1.0,
                    "the stair body is not centred on the picked option's stored point: body mid "
                    + $"({bodyMid.X:0},{bodyMid.Y:0}) vs picked ({picked.X:0},{picked.Y:0})");
            });
        }

        /// <summary>
        /// Counts every stair record in the database within its own transaction, not just the
        /// stairs in the test region.
        /// </summary>
        private static int CountStairs()
        {
            return Txn.Run((tr, db) => StairStore.LoadAll(tr, db).Count);
        }
    }
}

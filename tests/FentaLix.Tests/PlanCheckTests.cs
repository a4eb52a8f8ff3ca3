/*
 * Tests the plan checks in two ways. End to end, commands are typed into a drawn plan, and the
 * test reads the transcript and the red star markers left as transients. Directly, FloorModel
 * objects are built with CirculationSample, and Circulation, ClearanceCheck, AdjacencyCheck and
 * PlanCritique run against rules parsed from RulesKb's default JSON. Shell draws the common 9 x 6
 * m plan that Plan and the circulation test reuse. The theories pin each limit one millimetre
 * either side, so a changed comparison or default value shows up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;

namespace FentaLix.Tests
{
    /// <summary>The plan checks: circulation, critique, adjacency, clearances and placement scoring.</summary>
    public class PlanCheckTests : IDisposable
    {
        /// <summary>
        /// Set only by the test that scaffolds a project. Dispose deletes the folder and everything
        /// in it once the test ends.
        /// </summary>
        string dir;
        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        /// <summary>A 9 x 6 m exterior loop from (x,0), split 4000 along it, the 1000 entrance into the west room 'Living'.</summary>
        static string[] Shell(double x) => new[]
        {
            "CCWALL", "Exterior", P(x, 0), P(x + 9000, 0), P(x + 9000, 6000), P(x, 6000), P(x, 0), "",
            "CCWALL", "Interior", P(x + 4000, 0), P(x + 4000, 6000), "",
            "CCDOOR", P(x + 2000, 0), "1000", "",
            "CCROOM", P(x + 2000, 3000), "", "Living",
        };

        /// <summary>
        /// Formats a point the way a coordinate prompt takes it, for example 4000,3000.
        /// </summary>
        static string P(double x, double y) => x + "," + y;

        /// <summary>A new drawing with the shell at the origin, then the lines given.</summary>
        static string Plan(params string[] more) => Cad.Run(Shell(0).Concat(more).ToArray());

        /// <summary>
        /// Reads the floor as the checks see it. Single throws if no room, or more than one room,
        /// has that name.
        /// </summary>
        static Point3d Centroid(string room) =>
            Cad.Read(tr => FloorReader.Read(tr, Cad.Db, new FloorTarget())).Rooms.Single(r => r.Name == room).Centroid;

        /// <summary>Where the red stars stand (a star's vertices average to its centre).</summary>
        static List<Point3d> Stars() => TransientManager.CurrentTransientManager.Transients.OfType<Polyline>()
            .Where(p => p.ColorIndex == 1)
            .Select(p => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt)
                .Aggregate(Point3d.Origin, (s, v) => s + v.GetAsVector() / p.NumberOfVertices)).ToList();

        /// <summary>
        /// A check's mark counts when any red star centre (the average of its polyline's vertices)
        /// lies within 1 unit of the point.
        /// </summary>
        static void AssertMarked(Point3d at) => Assert.Contains(Stars(), s => s.DistanceTo(at) < 1);

        // ---------------------------------------------------------------- the jobs

        [Fact]
        public void CCCIRC_judges_every_floor_and_marks_a_room_with_no_door_where_its_floor_sits_until_a_door_joins_it()
        {
            // A fresh folder per run. The host drawing is saved into it before the scaffold, so
            // the floor files sit beside it.
            dir = Path.Combine(Path.GetTempPath(), "fentalix-circ-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Cad.Run("SAVEAS " + Path.Combine(dir, "host.dwg"));
            // Scaffolds two floors, Ground and First, which come out as Tower-L0.dwg and
            // Tower-L1.dwg.
            ProjectScaffold.Run("Tower", 2, "Ground,First", 3000, 0, 0, 40000);
            // Drawn over the first floor's xref at x=40000, so it goes into Tower-L1.dwg.
            string said = Cad.Type(Shell(40000).Concat(new[] { "CCROOM", "46500,3000", "", "Bedroom", "CCCIRC" }).ToArray());

            Assert.Contains("CIRCULATION — floor Tower-L0.dwg:", said);
            // The ground floor has nothing drawn, so no exterior wall has a door.
            Assert.Contains("[CIRC-01] no entrance: no door on any exterior wall — every room is unreachable from outside", said);
            Assert.Contains("CIRCULATION — floor Tower-L1.dwg:", said);
            Assert.Contains("entrance: door 1000 mm on an exterior wall @(2000,0)", said);
            Assert.Contains("'Living' (living): reachable, narrowest 1000 mm via outside -> Living", said);
            Assert.Contains("'Bedroom' (bedroom): UNREACHABLE", said);
            Assert.Contains("[CIRC-01] 'Bedroom' is unreachable from the entrance — no door on its boundary at all", said);
            Assert.Contains("VERTICAL LINK: 0/2 floor(s) have a reachable stair", said);
            // The bedroom's centre (6487.5,3000) in its file, 40 m along in the host.
            AssertMarked(new Point3d(46487.5, 3000, 0));

            // In the floor file's coordinates this door sits on the interior wall at x 4000, which
            // joins Bedroom to Living. Bedroom then becomes reachable through Living at its 900
            // width.
            said = Cad.Type("CCDOOR", "44000,3000", "900", "", "CCCIRC");
            Assert.Contains("'Bedroom' (bedroom): reachable, narrowest 900 mm via outside -> Living -> Bedroom", said);
            Assert.DoesNotContain("'Bedroom' is unreachable", said);
        }

        [Fact]
        public void CCCIRCTEST_judges_each_sample_plan_by_its_own_rule()
        {
            string said = Cad.Run("CCCIRCTEST");
            // Splitting on the section marker and dropping the text before the first one leaves
            // one part per sample plan, in run order.
            var part = said.Split(new[] { "==== " }, StringSplitOptions.None).Skip(1).ToArray();

            Assert.Equal(5, part.Length);
            Assert.Contains("'Toilet' (toilet): reachable, narrowest 750 mm via outside -> Living -> Hall -> Bedroom 1 -> Toilet (en-suite)", part[0]);
            Assert.Contains("stair: reachable, narrowest 1000 mm", part[0]);
            Assert.Contains("violations: none", part[0]);
            Assert.Contains("[CIRC-01] 'Bedroom 2' is unreachable from the entrance", part[1]);
            Assert.Contains("[CIRC-01] 'Bedroom 1' is reachable ONLY through a private room", part[2]);
            Assert.Contains("[CIRC-02] corridor 'Passage' is 800 mm wide — under the 900 mm minimum", part[3]);
            Assert.Contains("[CIRC-03] corridor 'Passage' is a dead end (1 door(s))", part[4]);
            Assert.Contains("[CIRC-01] 'Room B' is unreachable", part[4]);
        }

        [Fact]
        public void CCCRITIQUE_fails_a_bedroom_on_the_envelope_without_a_window_and_passes_once_it_has_one()
        {
            // Window on the west exterior wall (Living's side). Door through the interior wall
            // into Bedroom, which is east and fronts the exterior with no window.
            string said = Plan("CCWINDOW", "0,3000", "", "",
                "CCDOOR", "4000,3000", "900", "", "CCROOM", "6500,3000", "", "Bedroom", "CCCRITIQUE");

            Assert.Contains("PLAN CRITIQUE — floor (host drawing): FAIL (score 75/100)", said);
            Assert.Contains("FAIL [daylight] [ROOM-02] 'Bedroom' fronts the exterior but has no window", said);
            Assert.Contains("WARN [zoning] [ADJ-03] 'Bedroom' opens directly off the living", said);
            AssertMarked(Centroid("Bedroom"));

            // A window on the east exterior wall gives Bedroom daylight: the daylight failure goes
            // and the score goes from 75 to 95.
            said = Cad.Type("CCWINDOW", "9000,3000", "", "", "CCCRITIQUE");
            Assert.Contains("PASS (score 95/100)", said);
            Assert.DoesNotContain("[daylight]", said);
        }

        [Fact]
        public void CCDESIGNCHECK_reports_pairs_the_plan_lacks_not_applicable_and_a_sliver_under_the_limit()
        {
            // Interior walls at x 4000 and 4740 leave a narrow strip between them. The plan has a
            // kitchen and a living room but no dining room or toilet.
            string said = Cad.Run("CCWALL", "Exterior", "0,0", "9000,0", "9000,6000", "0,6000", "0,0", "",
                "CCWALL", "Interior", "4000,0", "4000,6000", "",
                "CCWALL", "Interior", "4740,0", "4740,6000", "",
                "CCDOOR", "2000,0", "1000", "", "CCDOOR", "4000,3000", "900", "", "CCDOOR", "4740,3000", "900", "",
                "CCROOM", "2000,3000", "", "Kitchen", "CCROOM", "7000,3000", "", "Living",
                "CCDESIGNCHECK");

            // A pair whose room types are absent is reported as not applicable, not as passed or
            // violated.
            Assert.Contains("kitchen near dining: not applicable — the plan has no dining room", said);
            Assert.Contains("toilet no-door kitchen: not applicable — the plan has no toilet room", said);
            Assert.DoesNotContain("VIOLATED", said);
            // 740 mm between the axes less two half widths of 75 leaves 590 mm between the faces.
            Assert.Contains("[CLR-04] parallel walls near (4000,3000) leave a 590 mm sliver — under the 600 mm minimum", said);
            AssertMarked(new Point3d(4000, 3000, 0));
        }

        [Fact]
        public void CCPLACETEST_scores_the_stair_spots_and_runs_the_adjacency_and_clearance_samples()
        {
            string said = Cad.Run("CCPLACETEST");

            Assert.Contains("candidate @(2000,3000) in 'Living': score 88/100", said);
            Assert.Contains("location 0/30 — inside private 'Bedroom 2' (master-bed)", said);
            // Scoring is per aspect: a spot in a private room scores 0/30 for location, and one
            // blocking a window scores 0/15 for openings.
            Assert.Contains("openings 0/15 — BLOCKS the 1200 mm window @(7700,6000)", said);
            Assert.Contains("toilet no-door kitchen: VIOLATED — a door @(1500,4000) opens the toilet directly into the kitchen", said);
            Assert.Contains("kitchen near dining: VIOLATED", said);
            foreach (string rule in new[] { "[CLR-01]", "[CLR-02]", "[CLR-03]", "[CLR-04]" })
                Assert.Contains(rule, said);
        }

        // ---------------------------------------------------------------- the rules

        static List<KbRule> Kb => RulesKb.Parse(RulesKb.DefaultJson());

        /// <summary>West room 'A' with the entrance, east room 'B' (type given) behind an interior wall at x=4000.</summary>
        static FloorModel TwoRooms(string typeB, out Guid inner)
        {
            // Rooms sit 100 inside the wall axes. The south wall's id is kept so the entrance door
            // can go on it.
            var m = new FloorModel();
            Guid south = CirculationSample.Wall(m, 0, 0, 9000, 0, "EXT-WALLS");
            CirculationSample.Wall(m, 9000, 0, 9000, 6000, "EXT-WALLS");
            CirculationSample.Wall(m, 9000, 6000, 0, 6000, "EXT-WALLS");
            CirculationSample.Wall(m, 0, 6000, 0, 0, "EXT-WALLS");
            // The interior wall's id goes out through inner, so a test can add a door between A
            // and B.
            inner = CirculationSample.Wall(m, 4000, 0, 4000, 6000, "INT-WALLS");
            CirculationSample.Room(m, "A", "living", 100, 100, 3900, 5900);
            CirculationSample.Room(m, "B", typeB, 4100, 100, 8900, 5900);
            // The entrance: a 1000 door on the south exterior wall at x 2000, opening into A.
            CirculationSample.Door(m, south, 2000, 0, 1000);
            return m;
        }

        [Fact]
        public void Circulation_a_room_is_unreachable_without_a_door_or_behind_cut_off_space_and_a_stair_no_room_covers_is_unknown()
        {
            var m = TwoRooms("bedroom", out Guid inner);
            // C lies east of x 9000, outside the exterior loop.
            CirculationSample.Room(m, "C", "bedroom", 9100, 100, 12000, 5900);
            // B and C share a door, but nothing leads into B.
            CirculationSample.Door(m, CirculationSample.Wall(m, 9000, 0, 9000, 6000, "INT-WALLS"), 9000, 3000, 900);
            // The stair at x 20000 lies in no room, so whether it can be reached is unknown.
            m.Stairs.Add(new StairInfo { Width = 1000, Centroid = new Point3d(20000, 3000, 0) });

            var rep = Circulation.Analyze(m, Kb);

            Assert.Contains("[CIRC-01] 'B' is unreachable from the entrance — its doors connect to space with no path from outside", rep.Violations);
            Assert.Contains("[CIRC-01] 'C' is unreachable from the entrance — its doors connect to space with no path from outside", rep.Violations);
            Assert.True(rep.StairPresent);
            Assert.Contains("UNKNOWN", rep.StairNote);
            // An unknown stair raises no CIRC-04 finding.
            Assert.DoesNotContain(rep.Violations, v => v.Contains("CIRC-04"));
            // Without a KB the same finding carries no rule id.
            Assert.Contains("'B' is unreachable from the entrance — its doors connect to space with no path from outside",
                Circulation.Analyze(m, null).Violations);
        }

        [Theory]
        [InlineData("bedroom", 1000, 749, "internal door @(4000,3000) is 749 mm — under the 750 mm minimum")]
        [InlineData("toilet", 1000, 700, null)]
        [InlineData("toilet", 1000, 699, "toilet door @(4000,3000) is 699 mm — under the 700 mm minimum")]
        [InlineData("toilet", 899, 700, "entrance door @(2000,0) is 899 mm — under the 900 mm minimum")]
        [InlineData("", 1000, 699, "toilet door @(4000,3000) is 699 mm — under the 700 mm minimum", "Master Bathroom")]
        public void Circulation_a_door_just_under_its_minimum_is_named_by_what_it_serves(string typeB, double entrance, double inner, string violation, string nameB = "B")
        {
            // In the last row, B has no type but is named Master Bathroom, and the expected text
            // still calls its door a toilet door.
            var m = TwoRooms(typeB, out Guid wall);
            // Rooms[1] is B, the second room TwoRooms adds.
            m.Rooms[1].Name = nameB;
            // Openings[0] is the entrance door from TwoRooms.
            m.Openings[0].Width = entrance;
            CirculationSample.Door(m, wall, 4000, 3000, inner);

            // Only door-width findings are kept, so the other findings on this plan do not disturb
            // the count.
            var widths = Circulation.Analyze(m, Kb).Violations.Where(v => v.StartsWith("[CIRC-05]")).ToList();

            if (violation == null) Assert.Empty(widths);
            else Assert.Equal("[CIRC-05] " + violation, Assert.Single(widths));
        }

        /// <summary>
        /// The gap between faces is the axis spacing minus two half widths (150 in all). For
        /// example, 749 - 150 = 599 is under the 600 default.
        /// </summary>
        [Theory]
        [InlineData(750, 150, null, false)]     // faces 600 apart: at the minimum
        [InlineData(749, 150, null, true)]      // 599
        [InlineData(153, 150, null, false)]     // 3: the walls touch
        [InlineData(649, 150, 400.0, false)]    // 499, but the KB asks for 400 only
        public void Clearance_parallel_walls_just_under_the_minimum_gap_leave_a_sliver(double axis, double width, double? kbMin, bool sliver)
        {
            var m = new FloorModel();
            CirculationSample.Wall(m, 0, 0, 4000, 0, "INT-WALLS");
            CirculationSample.Wall(m, 0, axis, 4000, axis, "INT-WALLS");
            foreach (var w in m.Walls) w.Width = width;
            var kb = Kb;
            // Kb parses the JSON again on every read, so this change to the KB limit stays within
            // the test.
            if (kbMin.HasValue) kb.Single(r => r.Id == "CLR-04").Values["min_parallel_gap_mm"] = kbMin.Value;

            var rep = ClearanceCheck.Run(m, kb);

            Assert.Equal(sliver, rep.Violations.Any(v => v.StartsWith("[CLR-04]")));
            // A sliver gives exactly one fail point, and no sliver gives none.
            Assert.Equal(sliver ? 1 : 0, rep.FailPoints.Count);
        }

        [Fact]
        public void Clearance_furniture_just_under_the_walking_gap_is_named_but_pieces_used_together_are_not()
        {
            var m = new FloorModel();
            // Positions are centres of pieces 1000 wide. Sofa at 0 and bed at 1599 leave 1599 -
            // 1000 = 599 between their edges. Bed and bedside table leave 100, yet that pair is
            // not reported.
            ComponentInfo Piece(string family, double x) => new ComponentInfo { Family = family, Position = new Point3d(x, 0, 0), W = 1000, D = 500 };
            m.Components.Add(Piece("sofa", 0));
            m.Components.Add(Piece("bed-double", 1599));      // 599 mm from the sofa
            m.Components.Add(Piece("bedside-table", 2699));   // 100 mm from the bed

            var v = Assert.Single(ClearanceCheck.Run(m, Kb).Violations);

            Assert.Equal("[CLR-03] sofa and bed-double near (0,0) leave only a 599 mm gap — under the 600 mm walking minimum", v);
        }

        [Fact]
        public void Adjacency_a_pair_the_plan_lacks_is_not_applicable_a_shared_wall_makes_near_and_a_door_either_way_breaks_no_door()
        {
            // Adjacency rules come from the same default JSON as the KB rules.
            var adj = RulesKb.ParseAdjacency(RulesKb.DefaultJson());
            var m = TwoRooms("kitchen", out Guid inner);
            // A becomes dining and B is a kitchen, and they share the wall at x 4000, so "near"
            // holds without any door.
            m.Rooms[0].Type = "dining";
            m.Rooms[0].Name = "Dining";

            var rep = AdjacencyCheck.Run(m, "Residential", adj);

            var near = rep.Findings.Single(f => f.Kind == "near");
            Assert.True(near.Applicable && near.Ok);
            Assert.Equal("they share a wall", near.Note);
            var lacking = rep.Findings.Where(f => f.Kind == "no-door").ToList();
            // Both no-door findings are not applicable, because the plan has no toilet.
            Assert.Equal(2, lacking.Count);
            Assert.All(lacking, f => Assert.False(f.Applicable));
            Assert.Equal("toilet room", lacking[0].Note);
            Assert.Empty(rep.Violations);

            // The rule reads toilet → kitchen; a door from the kitchen into a toilet breaks it too.
            m.Rooms[0].Type = "toilet";
            m.Rooms[0].Name = "WC";
            // A 750 door through the shared wall joins the WC and the kitchen.
            CirculationSample.Door(m, inner, 4000, 3000, 750);
            // The building type is given in lower case here and still picks up the rule.
            var v = Assert.Single(AdjacencyCheck.Run(m, "residential", adj).Violations);
            Assert.Equal("toilet no-door kitchen", v.A + " " + v.Kind + " " + v.B);
            Assert.Contains("@(4000,3000)", v.Note);
            // The critique fails a no-door breach; a missed "near" only warns.
            Assert.Contains(PlanCritique.Run(m, Kb, adj).Findings,
                f => f.Aspect == "adjacency" && f.Severity == CritiqueSeverity.Fail && f.Text.Contains("[ADJ-02]"));
        }
    }
}

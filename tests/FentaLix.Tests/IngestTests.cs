/*
 * Checks the path from plain drawn geometry to a review session of candidates (walls, rooms,
 * openings, columns, furniture, plus shapes left unclassified), and on to the built objects. Most
 * tests type commands through Cad.Run or Cad.Type, then read IngestSession.Current through Session
 * and Of, or read the stores and WallTests.Masters after a build. A few call AdoptCommands.Adopt
 * or ImagePlan.Parse directly on hand-made SourceShape lists or reply text. Plain draws source
 * entities and returns their handles as strings, so later prompts can take them as typed input.
 * Interactive switches the host out of headless mode for a single typed sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class IngestTests
    {
        /// <summary>
        /// Read afresh on every use, so each access sees the session the latest command left
        /// behind. It is null once CCINGESTCANCEL has discarded the session, as the cancel test
        /// asserts.
        /// </summary>
        static CandidateModel Session => IngestSession.Current;
        /// <summary>
        /// Keeps the session's own item order. The CCINGESTTEST widths assert compares in that
        /// order, so a change to how the session orders items shows up there.
        /// </summary>
        static List<Candidate> Of(CandidateKind k) => Session.Items.Where(c => c.Kind == k).ToList();

        /// <summary>Plain entities appended to model space; their handles.</summary>
        static string[] Plain(params Entity[] ents)
        {
            // Handles are collected inside the write transaction, right after each append, because
            // an entity gets its handle when it is added to the database.
            var handles = new List<string>();
            // One transaction appends every entity, so the handles come back in the same order as
            // the arguments.
            Cad.Write(tr =>
            {
                foreach (var e in ents) { Txn.AppendToModelSpace(tr, Cad.Db, e); handles.Add(e.Handle.ToString()); }
            });
            // Returned as text so they can be typed straight into a selection prompt (joined with
            // spaces) or a dimension prompt.
            return handles.ToArray();
        }

        /// <summary>The two faces of a wall along the X axis, 200 apart.</summary>
        static Entity[] Faces(double y, double x0, double x1) =>
            new Entity[] { new Line(new Point3d(x0, y - 100, 0), new Point3d(x1, y - 100, 0)),
                           new Line(new Point3d(x0, y + 100, 0), new Point3d(x1, y + 100, 0)) };

        /// <summary>With an AutoCAD window (the tests' host starts as the core console).</summary>
        static string Interactive(params string[] lines)
        {
            // Headless is a static property, so SetValue takes a null target.
            var headless = typeof(MelbelixApp).GetProperty(nameof(MelbelixApp.Headless));
            // Turning it off sends the typed commands down their windowed path, where file and
            // selection sources are offered.
            headless.SetValue(null, false);
            // The finally block puts headless mode back even when typing throws, so the tests
            // after this one still run as the core console.
            try { return Cad.Type(lines); }
            finally { headless.SetValue(null, true); }
        }

        /// <summary>
        /// A two-point line on A-WALL with its anchor on the first point. A pair of these, offset
        /// about a common axis, reads as the two faces of one wall.
        /// </summary>
        static SourceShape Line(string id, double x1, double y1, double x2, double y2) =>
            new SourceShape { Id = id, Kind = "line", Layer = "A-WALL", Pts = { new Point3d(x1, y1, 0), new Point3d(x2, y2, 0) },
                              Anchor = new Point3d(x1, y1, 0) };

        [Fact]
        public void CcAdoptTest_draws_the_double_line_sample_at_the_base_point_and_adopts_it()
        {
            // NEW starts an empty drawing, so every entity counted at the end was drawn by the
            // sample.
            string said = Interactive("NEW", "CCADOPTTEST", "0,0");

            Assert.Contains("CCADOPTTEST vanilla 2BHK (39 plain source shapes @ 0,0)", said);
            var walls = Of(CandidateKind.Wall);
            // The sample's 9 walls split into 4 exterior walls at 230 and 5 interior walls at 115.
            // The count at 234 makes sure no other wall slipped in.
            Assert.Equal(4, walls.Count(w => w.Role == "EXT-WALLS" && w.Width == 230));
            Assert.Equal(5, walls.Count(w => w.Role == "INT-WALLS" && w.Width == 115));
            Assert.Equal(9, walls.Count);
            var rooms = Of(CandidateKind.Room);
            // Names are sorted before the compare, so the order in which rooms are found does not
            // matter.
            Assert.Equal(new[] { "BED ROOM", "KITCHEN", "LIVING", "MASTER BED", "TOILET" }, rooms.Select(r => r.Name).OrderBy(n => n));
            Assert.All(rooms, r => Assert.True(r.Path.Count >= 4));
            Assert.Equal(4, Of(CandidateKind.Opening).Count(o => o.Family == "door" && Math.Abs(o.Width - 900) < 1));
            Assert.Single(Of(CandidateKind.Column));
            Assert.Equal("MYSTERY-01", Assert.Single(Session.Unclassified).Text);
            Assert.Contains("dimensions: 4/4 linear dimension(s) match", said);
            Assert.Contains("layer map: A-WALL → walls (26 shape(s))", said);
            // Model space still holds exactly the 39 source shapes, so adopting adds no entities
            // of its own before a build.
            Assert.Equal(39, Cad.ModelSpace<Entity>().Count);
        }

        [Fact]
        public void CcAdopt_reads_the_plain_plan_and_adopting_it_again_once_built_adds_nothing()
        {
            // Review with All accepts every pending candidate, and the build's Yes confirms it, so
            // the plan is fully built before CCADOPT runs again.
            Cad.Run("CCADOPTTEST", "CCINGESTREVIEW", "All", "CCINGESTBUILD", "Yes");
            int walls = WallTests.Masters().Count;

            string said = Cad.Type("CCADOPT");

            Assert.Equal(9, walls);
            Assert.Contains("adopted from the active drawing (39 plain source shapes)", said);
            // Every one of the 19 candidates is matched to something already built. None is left
            // pending, so the second build finds nothing accepted and the wall count stays at 9.
            Assert.Contains("19 of 19 candidate(s) match what this drawing already has built", said);
            Assert.Equal(0, Session.CountOf(CandidateStatus.Pending));
            Assert.Contains("No ACCEPTED candidates", Cad.Type("CCINGESTREVIEW", "CCINGESTBUILD"));
            Assert.Equal(walls, WallTests.Masters().Count);
        }

        [Fact]
        public void CcIngestBuild_sets_each_adopted_door_on_its_drawn_gap()
        {
            Cad.Run("CCADOPTTEST", "CCINGESTREVIEW", "All", "CCINGESTBUILD", "Yes");

            var masters = WallTests.Masters();
            // Each built opening is placed back in plan by walking PosDist along the centreline of
            // its host wall (the one whose Id equals HostId). The second output of PointAtDist is
            // not needed here.
            var built = Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)).Select(o =>
            {
                WallBuilder.PointAtDist(masters.Single(ms => ms.Id == o.HostId).Centerline, o.PosDist, out var p, out _);
                return p;
            }).ToList();
            // Each adopted opening's centre has to land within 1 unit of some built door, so a
            // door shifted along its wall fails.
            Assert.All(Of(CandidateKind.Opening), c => Assert.Contains(built, p => p.DistanceTo(c.Center) < 1));
        }

        [Fact]
        public void CcAdopt_reads_a_double_line_plan_on_a_wall_layer_as_on_any_other()
        {
            Cad.Run();
            // The layer is created first so the lines can be placed on WALLS.
            Cad.Write(tr => LayerStandards.EnsureLayer(tr, Cad.Db, "WALLS"));
            Entity L(double x0, double y0, double x1, double y1) => new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)) { Layer = "WALLS" };
            // Outer loop 8000 x 5000. Inner loops sit 250 in, so each exterior wall reads as 250
            // wide. The split at x 3940 and 4060 leaves 120 between faces, which gives the one 120
            // wall.
            Plain(L(0, 0, 8000, 0), L(8000, 0, 8000, 5000), L(8000, 5000, 0, 5000), L(0, 5000, 0, 0),
                  L(250, 250, 3940, 250), L(4060, 250, 7750, 250), L(7750, 250, 7750, 4750),
                  L(7750, 4750, 4060, 4750), L(3940, 4750, 250, 4750), L(250, 4750, 250, 250),
                  L(3940, 250, 3940, 4750), L(4060, 250, 4060, 4750),
                  new DBText { TextString = "LIVING", Position = new Point3d(2000, 2500, 0) },
                  new DBText { TextString = "MASTER BATH", Position = new Point3d(6000, 2500, 0) });

            Cad.Type("CCADOPT", "CCINGESTREVIEW", "All", "CCINGESTBUILD", "Yes");

            Assert.Equal(new[] { 120.0, 250, 250, 250, 250 }, WallTests.Masters().Select(w => Math.Round(w.Width)).OrderBy(w => w));
            // Room types come from the labels: LIVING becomes living, and MASTER BATH becomes
            // toilet.
            Assert.Equal(new[] { "living", "toilet" }, Cad.Read(tr => RoomStore.LoadAll(tr, Cad.Db)).Select(r => r.Type).OrderBy(t => t));
        }

        [Fact]
        public void CcAdopt_takes_a_drawing_file_at_its_coordinates_or_only_the_selection()
        {
            // The Guid in the name keeps runs from colliding over one temp file.
            string file = Path.Combine(Path.GetTempPath(), "fentalix-adopt-" + Guid.NewGuid().ToString("N") + ".dwg");
            Cad.Run();
            // Faces at y 4900 and 5100 make one 200-wide wall whose axis runs along y 5000, from x
            // 0 to 4000.
            Plain(Faces(5000, 0, 4000));
            // Saving and then starting NEW leaves the walls only in the file, with the current
            // drawing empty.
            Cad.Type("SAVEAS " + file, "NEW");

            string said = Interactive("CCADOPT", "File", file);

            Assert.Contains("adopted from " + Path.GetFileName(file) + " (candidates build into THIS drawing", said);
            var w = Assert.Single(Of(CandidateKind.Wall));
            Assert.Equal(new[] { new Point3d(0, 5000, 0), new Point3d(4000, 5000, 0) }, w.Path);
            Assert.Equal(200, w.Width, 6);
            // The candidates keep the file's coordinates, but nothing is copied into the current
            // drawing.
            Assert.Empty(Cad.ModelSpace<Entity>());

            // Two wall pairs, at y 0 and y 2000, and only the first pair's handles are picked. The
            // single wall found at y 0 proves the unpicked pair is ignored.
            var picked = Plain(Faces(0, 0, 3000));
            Plain(Faces(2000, 0, 3000));
            said = Interactive("CCADOPT", "Selection", string.Join(" ", picked));

            Assert.Contains("adopted from a selection (2 plain source shapes)", said);
            Assert.Equal(0, Assert.Single(Of(CandidateKind.Wall)).Path[0].Y, 6);
        }

        [Fact]
        public void CcCalibrate_stores_a_factor_from_two_points_or_a_dimension_shows_it_and_clears_it()
        {
            // By points: 1000 source units typed as 3.5 m gives 3500 / 1000 = 3.5 mm per unit.
            string said = Cad.Run("CCCALIBRATE", "Points", "0,0", "1000,0", "3.5m", "CCCALIBRATE", "Show");

            Assert.Contains("CALIBRATED: 1 source unit = 3.5 mm (set by points)", said);
            Assert.Contains("A 1000-unit source line now reads as 3500 mm.", said);
            // Show's answer is the last output before the next Command prompt.
            Assert.EndsWith("Show\n\n1 source unit = 3.5 mm (set by points)\nCommand:", said.TrimEnd());
            Assert.Equal(3.5, Cad.Read(tr => CalibrationStore.Load(tr, Cad.Db)).Factor, 6);

            // A 400-unit aligned dimension with no override text, so the factor depends only on
            // the distance typed at the prompt.
            var dim = Plain(new AlignedDimension(new Point3d(0, 0, 0), new Point3d(400, 0, 0), new Point3d(200, -100, 0), "", Cad.Db.Dimstyle));
            // 12 ft is 3657.6 mm, and 3657.6 / 400 = 9.144.
            said = Cad.Type("CCCALIBRATE", "Dimension", dim[0], "12ft");
            Assert.Contains("CALIBRATED: 1 source unit = 9.144 mm (set by dimension)", said);
            // Feet then inches without the inch mark.
            said = Cad.Type("CCCALIBRATE", "Dimension", dim[0], "12'6");
            Assert.Contains("CALIBRATED: 1 source unit = 9.525 mm (set by dimension)", said);

            said = Cad.Type("CCCALIBRATE", "Clear", "CCCALIBRATE", "Show");
            Assert.Contains("Calibration cleared", said);
            // Once cleared, the store holds nothing and Show falls back to 1 mm per unit.
            Assert.Contains("1 source unit = 1 mm (default", said);
            Assert.Null(Cad.Read(tr => CalibrationStore.Load(tr, Cad.Db)));
        }

        [Fact]
        public void CcIngestTest_draws_the_sample_at_the_default_base_and_classifies_it()
        {
            string said = Cad.Run("CCINGESTTEST");

            Assert.Contains("CCINGESTTEST sample (15 plain source shapes @ 30000,0, drawn in mm)", said);
            Assert.Equal(15, Cad.ModelSpace<Entity>().Count);
            // Widths are rounded and compared in session order: four 230 walls come before the 115
            // one.
            Assert.Equal(new[] { 230.0, 230, 230, 230, 115 }, Of(CandidateKind.Wall).Select(w => Math.Round(w.Width)));
            Assert.Equal("sofa", Assert.Single(Of(CandidateKind.Furniture)).Role);
            Assert.Equal("KITCHEN", Assert.Single(Of(CandidateKind.Room)).Name);
            Assert.Equal("door", Assert.Single(Of(CandidateKind.Opening)).Family);
            Assert.Single(Of(CandidateKind.Column));
            // The only shape left unclassified is a polyline.
            Assert.Equal("polyline", Assert.Single(Session.Unclassified).Kind);
        }

        [Fact]
        public void CcIngest_shows_the_session_with_its_ghosts_and_CcIngestCancel_discards_both()
        {
            // Cancelling first makes sure no session is left over from earlier commands in the
            // same host.
            Assert.Contains("No ingest session.", Cad.Run("CCINGESTCANCEL", "CCINGEST"));
            // what other commands left on screen (highlights that time out) is not this session's
            var shown = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.Transients;
            // Transients from other commands may still be showing, so only the growth past this
            // count is credited to the session.
            int before = shown.Count;

            string said = Cad.Type("CCINGESTTEST", "CCINGEST");
            int ghosts = shown.Count - before;

            // Splitting on the header and subtracting 1 counts how often it was printed: twice
            // across CCINGESTTEST and CCINGEST.
            Assert.Equal(2, said.Split(new[] { "INGEST CANDIDATES — CCINGESTTEST" }, StringSplitOptions.None).Length - 1);
            Assert.True(ghosts >= 9);
            said = Cad.Type("CCINGESTCANCEL");
            Assert.Contains("Ingest session discarded — nothing was built", said);
            Assert.Null(Session);
            // Back at the starting count means the cancel removed every ghost it added.
            Assert.Equal(before, shown.Count);
        }

        [Fact]
        public void CcIngestReview_accepts_rejects_fixes_width_and_type_skips_quits_and_accepts_all()
        {
            Cad.Run("CCINGESTTEST");

            // Accept and Reject settle the first two candidates. Both Fix steps act on the third
            // (width 300, then an empty answer that leaves the type as INT-WALLS), and it ends
            // accepted. Skip leaves the fourth pending, and Quit stops the review.
            string said = Cad.Type("CCINGESTREVIEW", "Accept", "Reject", "Fix", "Width", "300", "Fix", "Type", "", "Skip", "Quit");

            var items = Session.Items;
            Assert.Equal(new[] { CandidateStatus.Accepted, CandidateStatus.Rejected, CandidateStatus.Accepted, CandidateStatus.Pending },
                         items.Take(4).Select(c => c.Status).ToArray());
            Assert.Equal(300, items[2].Width);
            Assert.Equal("INT-WALLS", items[2].Role);
            Assert.Contains("W3 retyped to INT-WALLS.", said);
            // Of the 9 candidates: 2 accepted, 1 rejected, 6 pending.
            Assert.Contains("Review state: 2 accepted · 6 pending · 1 rejected.", said);

            said = Cad.Type("CCINGESTREVIEW", "All");
            // All accepts the 6 pending ones, giving 8 accepted. The rejected one stays rejected.
            Assert.Contains("Review state: 8 accepted · 0 pending · 1 rejected.", said);
        }

        [Fact]
        public void CcIngestBuild_No_or_Esc_keeps_the_session_Yes_builds_the_accepted_and_leaves_a_rejected_one_out()
        {
            // The candidate rejected here is the opening, as the empty opening store and its
            // BuiltId show below.
            Cad.Run("CCINGESTTEST", "CCINGESTREVIEW", "", "Reject", "All");

            string said = Cad.Type("CCINGESTBUILD", "No", "CCINGESTBUILD", "*cancel*");
            // Three pieces from the split means two cancel messages, one for No and one for Esc.
            // No walls were built.
            Assert.Equal(3, said.Split(new[] { "Build cancelled — the session is untouched." }, StringSplitOptions.None).Length);
            Assert.Empty(WallTests.Masters());

            said = Cad.Type("CCINGESTBUILD", "Yes");

            // Only the 8 accepted candidates are built, and the report says each was verified.
            Assert.Contains("INGEST BUILD — 8/8 accepted candidate(s) built and verified", said);
            Assert.Contains("checkpoint 'ingest build' taken", said);
            Assert.Equal(5, WallTests.Masters().Count);
            Assert.Empty(Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)));      // the rejected door
            Assert.Equal("KITCHEN", Assert.Single(Cad.Read(tr => RoomStore.LoadAll(tr, Cad.Db))).Name);
            Assert.Single(Cad.Read(tr => ComponentStore.LoadAll(tr, Cad.Db)));
            Assert.Single(Cad.Read(tr => ColumnCommands.Columns(tr, Cad.Db)));
            // The rejected opening was never built, so its BuiltId is still empty.
            Assert.Equal(Guid.Empty, Session.Items.Single(c => c.Kind == CandidateKind.Opening).BuiltId);
        }

        [Fact]
        public void Adopt_keeps_a_run_whose_thickness_changes_as_two_walls_at_their_measured_widths()
        {
            // Pair a is 230 between faces (y ±115) and pair b is 115 (y ±57.5). Both share the
            // axis y 0, and the thickness changes at x 3000.
            var m = AdoptCommands.Adopt(new List<SourceShape>
            {
                Line("a1", 0, -115, 3000, -115), Line("a2", 0, 115, 3000, 115),          // 230
                Line("b1", 3000, -57.5, 6000, -57.5), Line("b2", 3000, 57.5, 6000, 57.5) // 115
            }, new Calibration());

            var walls = m.Items.Where(c => c.Kind == CandidateKind.Wall).OrderBy(w => w.Path[0].X).ToList();
            Assert.Equal(new[] { 230.0, 115.0 }, walls.Select(w => Math.Round(w.Width, 6)));
            // The split falls where the thickness changes: the first wall ends at (3000,0) and the
            // second starts there.
            Assert.Equal(new Point3d(3000, 0, 0), walls[0].Path.Last());
            Assert.Equal(new Point3d(3000, 0, 0), walls[1].Path[0]);
            Assert.Empty(m.Unclassified);
        }

        [Fact]
        public void Adopt_merges_a_wall_across_its_door_gap_and_sets_the_swing_read_beside_it_in_the_gap()
        {
            // The faces break between x 2000 and 2900, a 900 gap. The arc, centred on 2900 with
            // radius 900, spans exactly that gap.
            var m = AdoptCommands.Adopt(new List<SourceShape>
            {
                Line("a1", 0, -100, 2000, -100), Line("a2", 0, 100, 2000, 100),
                Line("b1", 2900, -100, 6000, -100), Line("b2", 2900, 100, 6000, 100),
                new SourceShape { Id = "arc", Kind = "arc", Layer = "DOOR", Center = new Point3d(2900, 0, 0), Radius = 900, SweepDeg = 90,
                                  Pts = { new Point3d(2900, 900, 0), new Point3d(2000, 0, 0) } }
            }, new Calibration());

            var wall = Assert.Single(m.Items, c => c.Kind == CandidateKind.Wall);
            // The two face pairs merge into one wall across the gap, running 0 to 6000.
            Assert.Equal(6000, WallBuilder.TotalLength(wall.Path), 6);
            var door = Assert.Single(m.Items, c => c.Kind == CandidateKind.Opening);
            // The door sits at the gap's midpoint (2000 + 2900) / 2 = 2450, and its width is the
            // 900 gap.
            Assert.Equal(("door", new Point3d(2450, 0, 0), 900.0), (door.Family, door.Center, door.Width));
            // The arc's centre gives the hinge side.
            Assert.Equal(new Point3d(2900, 0, 0), door.HingeHint);
            Assert.Contains("set in the 900 mm face gap", door.Note);
        }

        [Fact]
        public void A_vision_reply_cut_off_mid_json_fails_closed_and_a_whole_one_is_staged()
        {
            string whole = ImageSample.RoomsJson;
            // Half of the sample reply is broken JSON and throws a JSON error. Plain prose throws
            // FormatException. Neither reaches a session.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => ImagePlan.Parse(whole.Substring(0, whole.Length / 2)));
            Assert.Throws<FormatException>(() => ImagePlan.Parse("I could not read a floor plan in this image."));

            Cad.Run();
            // The sample reply goes through the same pipeline as an image.
            string said = ImageCommands.RunPipeline("sample:rooms", new Point3d(0, 0, 0), null);

            Assert.Contains("DRAFTED 1 wall run(s)", said);
            Assert.Contains("IMAGE COVERAGE: all 3 room label(s) on the image are closed rooms", said);
            Assert.Equal(6, Of(CandidateKind.Wall).Count);
            Assert.Equal(3, Of(CandidateKind.Room).Count);
            // The walls are only staged as candidates; no wall master is built.
            Assert.Empty(WallTests.Masters());
        }
    }
}

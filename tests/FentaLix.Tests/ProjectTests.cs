/*
 * Integration tests for a project made of a host drawing, two floor drawings attached to it as
 * xrefs, and a JSON manifest beside it. Each test builds a fresh temp folder through
 * NewTwoFloorHost and drives the live CAD session through Cad.Run, Type, Read and Write. It then
 * checks the host, and reads floor files back from disk with ReadFile. Commands aimed over a
 * floor's area must write into that floor file at file coordinates, which are the host point minus
 * the xref insert. The dir field is shared state: setting it lets Dispose delete the folder after
 * the test, since xUnit builds one instance per test.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// Stays null when a test fails before making a folder, so Dispose then deletes nothing.
        /// </summary>
        string dir;

        /// <summary>
        /// The recursive delete removes the host, the floor files and the manifest together.
        /// </summary>
        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        /// <summary>
        /// Stores the folder in the field as well as returning it, so Dispose always cleans up what
        /// this call created.
        /// </summary>
        string TwoFloorHost(out string report) => dir = NewTwoFloorHost(out report);

        /// <summary>A new drawing saved as host.dwg in a fresh folder, set up with two floors 40 m apart; returns the folder.</summary>
        internal static string NewTwoFloorHost(out string report)
        {
            // The "N" format gives 32 hex digits without hyphens, so every run gets its own
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "fentalix-project-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Saving first gives the host a folder; the floor files and manifest then appear
            // beside host.dwg. The first test reads back 3000 as floor 1's FFL and 40000 as its
            // insert X.
            Cad.Run("SAVEAS " + Path.Combine(dir, "host.dwg"));
            report = ProjectScaffold.Run("Tower", 2, "Ground,First", 3000, 0, 0, 40000);
            return dir;
        }

        /// <summary>
        /// Opens the block table and then model space for read and lists every entity id; the
        /// caller's transaction owns the opened objects.
        /// </summary>
        static ObjectId[] ModelSpaceOf(Transaction tr, Database db) =>
            ((BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                .Cast<ObjectId>().ToArray();

        /// <summary>Reads the drawing file as it stands on disk.</summary>
        static void ReadFile(string path, Action<Transaction, Database> read)
        {
            // A standalone database with no default drawing and no document, so the check sees the
            // saved file rather than the host's loaded xref.
            using (var db = new Database(false, true))
            {
                // The all-share mode lets the file be read while the host still holds it as an
                // xref.
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
                // The transaction is disposed without a commit, so reading never changes the file.
                using (var tr = db.TransactionManager.StartTransaction()) read(tr, db);
            }
        }

        [Fact]
        public void Two_floors_get_their_files_their_xrefs_and_the_manifest_and_a_rerun_changes_nothing()
        {
            string dir = TwoFloorHost(out string report);

            Assert.Contains("2 floor(s) set up, 0 already existed", report);
            Assert.True(File.Exists(Path.Combine(dir, "Tower-L0.dwg")));
            Assert.True(File.Exists(Path.Combine(dir, "Tower-L1.dwg")));
            var m = ManifestJson.Parse(File.ReadAllText(Path.Combine(dir, "host.ccproject.json")));
            Assert.Equal("Tower", m.Project);
            Assert.Equal("host.dwg", m.Host);
            // Floor files are named from the project name plus L and the floor index.
            Assert.Equal(new[] { "Tower-L0.dwg", "Tower-L1.dwg" }, m.Floors.Select(f => f.File));
            Assert.Equal("First", m.Floor(1).Name);
            Assert.Equal(3000, m.Floor(1).FFL);
            Assert.Equal(40000, m.Floor(1).Insert.X);
            var xrefs = Cad.Read(tr => ProjectModel.ListXrefs(tr, Cad.Db, null));
            // Paths are sorted so the assertion does not depend on the order ListXrefs returns.
            Assert.Equal(new[] { Path.Combine(dir, "Tower-L0.dwg"), Path.Combine(dir, "Tower-L1.dwg") }, xrefs.Select(x => x.FullPath).OrderBy(p => p));
            Assert.Equal(new[] { 0.0, 40000.0 }, xrefs.Select(x => x.Inserts.Single().X).OrderBy(x => x));
            // The host's NOD holds the same manifest as the sidecar.
            Assert.Equal(2, Cad.Read(tr => ProjectModel.LoadNod(tr, Cad.Db)).Floors.Count);

            // A rerun with empty floor names must create nothing and add no second xref for either
            // floor.
            string again = ProjectScaffold.Run("Tower", 2, "", 3000, 0, 0, 40000);
            Assert.Contains("0 floor(s) set up, 2 already existed", again);
            Assert.Equal(2, Cad.Read(tr => ProjectModel.ListXrefs(tr, Cad.Db, null)).Count);
        }

        [Fact]
        public void A_line_written_into_a_floor_file_shows_in_the_host_through_its_xref()
        {
            string dir = TwoFloorHost(out _);
            // (41000,500) lies in the square claimed by the floor inserted at X 40000, so the hit
            // reports that file and an offset of 40000.
            var hit = Cad.Read(tr => ProjectEdit.HitTest(tr, Cad.Db, new Point3d(41000, 500, 0)));
            Assert.Equal("Tower-L1.dwg", hit.File);
            Assert.Equal(40000, hit.Offset.X);

            // Writes straight into the floor file by its absolute path, so the line's points are
            // file coordinates.
            bool ok = ProjectEdit.EditFloor(hit.AbsPath, (tr, db) =>
                Txn.AppendToModelSpace(tr, db, new Line(new Point3d(1000, 0, 0), new Point3d(5000, 2000, 0))));

            Assert.True(ok);
            ReadFile(hit.AbsPath, (tr, file) =>
                Assert.Equal(new Point3d(1000, 0, 0), ModelSpaceOf(tr, file).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Line>().Single().StartPoint));
            // In the host the line sits where it was drawn: file coordinates + the xref's insert.
            var ext = Cad.ModelSpace<BlockReference>().Single(b => b.Position.X == 40000).GeometricExtents;
            Assert.Equal(new Point3d(41000, 0, 0), ext.MinPoint);
            Assert.Equal(new Point3d(45000, 2000, 0), ext.MaxPoint);
        }

        [Fact]
        public void A_point_outside_every_floor_is_on_no_floor()
        {
            TwoFloorHost(out _);
            // Empty floors claim 24 m squares around (0,0) and (40000,0).
            Assert.Null(Cad.Read(tr => ProjectEdit.HitTest(tr, Cad.Db, new Point3d(20000, 0, 0))));
            // Y 30000 lies beyond the 12000 edge of both squares.
            Assert.Null(Cad.Read(tr => ProjectEdit.HitTest(tr, Cad.Db, new Point3d(0, 30000, 0))));
            // (-11000,11000) lies just inside the corner of floor 0's square.
            Assert.Equal("L0", Cad.Read(tr => ProjectEdit.HitTest(tr, Cad.Db, new Point3d(-11000, 11000, 0))).FloorKey);
        }

        [Fact]
        public void The_push_moves_what_was_drawn_in_the_host_over_a_floor_into_that_floor_file()
        {
            string dir = TwoFloorHost(out _);
            // This line lies over floor 1; the next one lies in the gap between the floors.
            Cad.Write(tr => Txn.AppendToModelSpace(tr, Cad.Db, new Line(new Point3d(42000, 1000, 0), new Point3d(46000, 1000, 0))));
            Cad.Write(tr => Txn.AppendToModelSpace(tr, Cad.Db, new Line(new Point3d(20000, 0, 0), new Point3d(21000, 0, 0))));

            int moved = ProjectPush.PushAll(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

            // Only the line over a floor counts as moved.
            Assert.Equal(1, moved);
            Assert.False(ProjectPush.LastRunHadFailures);
            // The line between the floors stays in the host; the other one is now in Tower-L1.dwg at file coordinates.
            Assert.Equal(20000, Cad.ModelSpace<Line>().Single().StartPoint.X);
            var ext = Cad.ModelSpace<BlockReference>().Single(b => b.Position.X == 40000).GeometricExtents;
            // The extents' minimum at (42000,1000) shows the line was stored at (2000,1000) in the
            // file and is shown again through the insert.
            Assert.Equal(new Point3d(42000, 1000, 0), ext.MinPoint);
            // Nothing over a floor is left in the host, so a second push moves nothing.
            Assert.Equal(0, ProjectPush.PushAll(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument));
        }

        [Fact]
        public void Tag_room_areas_tags_nothing_over_a_floor_without_a_room_or_in_a_floor_it_cannot_write()
        {
            string dir = TwoFloorHost(out _);
            // Draws a box and creates a room at (3000,2000), which lies over floor 0.
            Cad.Type(RoomTests.Box().Concat(new[] { "CCROOM", "3000,2000", "", "" }).ToArray());
            Agent.ApiLane();

            // (43000,2000) lies over floor 1, which has no room.
            Assert.Equal("error: no room at that point — create one with create_room first", Agent.Chat("tag_room_areas {'x':43000,'y':2000}").Tools().Single().Summary);
            // Another program holds Tower-L0.dwg open, so its rooms can't be written back.
            using (File.Open(Path.Combine(dir, "Tower-L0.dwg"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.StartsWith("error: no rooms exist yet", Agent.Chat("tag_room_areas {}").Tools().Single().Summary);
        }

        [Fact]
        public void CcWall_and_CcDoor_over_a_floor_land_in_that_floor_file()
        {
            string dir = TwoFloorHost(out _);
            string said = Cad.Type("CCWALL", "40000,0", "45000,0", "", "CCDOOR", "42000,0", "", "");

            Assert.Contains("drawn into Tower-L1.dwg", said);
            Assert.Contains("door placed in Tower-L1.dwg: single-swing, width 900", said);
            // The host itself keeps no wall.
            Assert.Empty(WallTests.Masters());
            ReadFile(Path.Combine(dir, "Tower-L1.dwg"), (tr, floor) =>
            {
                var wall = WallBuilder.EnumerateMasters(tr, floor).Single();
                // The centerline is stored in file coordinates: host X 40000..45000 minus the
                // 40000 insert.
                Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(5000, 0, 0) }, wall.Centerline);
                var door = OpeningStore.LoadAll(tr, floor).Single();
                // The door hangs on that wall 2000 from its start, the host X 42000 minus 40000.
                Assert.Equal((wall.Id, 2000.0), (door.HostId, door.PosDist));
            });
        }

        [Fact]
        public void A_double_click_on_a_floor_edits_it_in_place_and_Esc_saves_it_back()
        {
            string dir = TwoFloorHost(out _);
            Cad.Type("CCWALL", "40000,0", "45000,0", "");

            // A double-click inside floor 1's square opens that floor for in-place editing.
            string said = Cad.Type(":dblclick 42000,100", "");
            Assert.Contains("Editing ", said);
            Assert.True(ProjectEdit.InRefEdit());
            var set = Cad.ModelSpace<Polyline>();
            // While the floor is being edited, its wall axis shows at host coordinates, starting
            // at X 40000.
            Assert.Equal(40000, Assert.Single(set, p => WallXData.Marker(p) == WallXData.AxisMarker).StartPoint.X);
            // drawn in the host while the floor is open: it joins the floor
            Cad.Write(tr => Txn.AppendToModelSpace(tr, Cad.Db, new Line(new Point3d(40000, 3000, 0), new Point3d(45000, 3000, 0))));

            said = Cad.Type(":esc", "");
            Assert.Contains("saved back into Tower-L1.dwg", said);
            Assert.False(ProjectEdit.InRefEdit());
            // The line left the host on save; in the file it starts at (0,3000), which is
            // (40000,3000) minus the insert.
            Assert.Empty(Cad.ModelSpace<Line>());
            ReadFile(Path.Combine(dir, "Tower-L1.dwg"), (tr, floor) =>
            {
                var lines = ModelSpaceOf(tr, floor).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Line>().ToList();
                Assert.Contains(lines, l => l.StartPoint == new Point3d(0, 3000, 0));
                // Saving back leaves exactly one wall, with no copy of it.
                Assert.Single(WallBuilder.EnumerateMasters(tr, floor));
            });
        }

        [Fact]
        public void Esc_and_a_double_click_leave_an_in_place_edit_the_user_began_with_Refedit_open()
        {
            TwoFloorHost(out _);
            Cad.Type("CCWALL", "40000,0", "45000,0", "");

            // The edit is opened with -REFEDIT; Esc and a double-click at (30000,5000), outside
            // both floor squares, must leave it open and unsaved.
            string said = Cad.Type("-REFEDIT", "42000,100", "", "", "", ":esc", ":dblclick 30000,5000", "");

            Assert.DoesNotContain("saved back", said);
            Assert.True(ProjectEdit.InRefEdit());
            // Discarding ends the open edit so the session is left with none.
            Cad.Type("REFCLOSE", "Discard");
        }

        [Fact]
        public void An_in_place_edit_saves_the_floor_back_with_its_doors_and_wall_gaps()
        {
            string floor = Path.Combine(TwoFloorHost(out _), "Tower-L1.dwg");
            // A wall with two doors and a section puts several kinds of marked entities into the
            // floor file.
            Cad.Type("CCWALL", "40000,0", "45000,0", "", "CCDOOR", "41500,0", "", "", "CCDOOR", "43500,0", "", "",
                "CCSECTION", "39000,0", "46000,0", "North", "40000,-30000");
            // Snapshots the floor file from disk as sorted "type marker" strings, so the count and
            // kind of each entity can be compared.
            Func<string[]> drawn = () =>
            {
                string[] names = null;
                ReadFile(floor, (tr, db) => names = ModelSpaceOf(tr, db).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                    .Select(e => e.GetType().Name + " " + WallXData.Marker(e)).OrderBy(t => t).ToArray());
                return names;
            };
            var before = drawn();

            Cad.Type(":dblclick 42000,100", "");
            Cad.Write(tr => Txn.AppendToModelSpace(tr, Cad.Db, new Line(new Point3d(40000, 3000, 0), new Point3d(45000, 3000, 0))));
            Cad.Type(":esc", "");

            // Both doors are present before the edit.
            Assert.Equal(2, before.Count(t => t == "BlockReference OPSYM"));
            // After the edit the file holds exactly what it held before plus one unmarked line: no
            // door or wall gap is lost or duplicated.
            Assert.Equal(before.Concat(new[] { "Line " }).OrderBy(t => t), drawn());
        }

        [Fact]
        public void A_floor_drawing_changed_and_switched_away_from_is_saved_and_the_host_reloads_it()
        {
            string dir = TwoFloorHost(out _);
            // the watcher takes the host on when it is activated, as when the project is opened
            string host = "SWITCH " + Path.Combine(dir, "host.dwg");
            // Opens the floor file, switches to the host so the watcher takes it on, then switches
            // back to the floor.
            Cad.Type("OPEN " + Path.Combine(dir, "Tower-L1.dwg"), host, "SWITCH " + Path.Combine(dir, "Tower-L1.dwg"));
            // The wall is drawn straight into the floor file at file coordinates 0..3000.
            Cad.Type("CCWALL", "0,0", "3000,0", "");

            // Switching back to the host both auto-saves the changed floor and reloads its xref.
            string said = Cad.Type(host, "");

            Assert.Contains("[project] auto-saved Tower-L1.dwg.", said);
            Assert.Contains("1 xref(s) reloaded", said);
            var floor = Cad.ModelSpace<BlockReference>().Single(b => b.Position.X == 40000);
            // The wall's end at 3000 plus the 40000 insert gives 43000, checked to six decimal
            // places.
            Assert.Equal(40000 + 3000, floor.GeometricExtents.MaxPoint.X, 6);
        }

        [Fact]
        public void A_project_set_up_in_this_session_is_watched_without_opening_the_host_again()
        {
            string dir = TwoFloorHost(out _);
            // Unlike the previous test the host is never switched to before the edit; the setup
            // alone must be enough for the watcher.
            Cad.Type("OPEN " + Path.Combine(dir, "Tower-L1.dwg"), "CCWALL", "0,0", "3000,0", "");

            string said = Cad.Type("SWITCH " + Path.Combine(dir, "host.dwg"), "");

            Assert.Contains("[project] auto-saved Tower-L1.dwg.", said);
            Assert.Contains("1 xref(s) reloaded", said);
        }

        [Fact]
        public void CcRules_creates_the_rules_file_from_its_template_once_and_opens_it()
        {
            // An unsaved drawing has no folder to hold the rules file.
            Assert.Contains("Save the drawing first", Cad.Run("CCRULES"));
            dir = Path.Combine(Path.GetTempPath(), "fentalix-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string rules = Path.Combine(dir, ".carsonrules");

            string said = Cad.Type("SAVEAS " + Path.Combine(dir, "host.dwg"), "CCRULES");
            // Text added between the two runs must survive the second CCRULES, showing the
            // template is written only once.
            File.AppendAllText(rules, "walls are 230 mm");
            said += Cad.Type("CCRULES");

            Assert.Contains("Created " + rules + " with a starter template.", said);
            Assert.Contains(".carsonrules opened", said);
            Assert.Equal(ProjectRules.Template + "walls are 230 mm", File.ReadAllText(rules));
        }

        [Fact]
        public void CcRoom_over_a_floor_finds_the_floor_walls_and_is_stored_in_that_floor_file()
        {
            string dir = TwoFloorHost(out _);
            // A closed 4000 by 3000 ring of walls over floor 1.
            Cad.Type("CCWALL", "40000,0", "44000,0", "44000,3000", "40000,3000", "40000,0", "");

            string said = Cad.Type("CCROOM", "42000,1500", "Bedroom", "Guest");

            // The room fills the inside of the walls: 3800 by 2800 mm is 10.64 m², and its first
            // boundary point (100,100) is in file coordinates.
            Assert.Contains("Room created in Tower-L1.dwg: 10.64 m²", said);
            ReadFile(Path.Combine(dir, "Tower-L1.dwg"), (tr, floor) =>
                Assert.Equal(new Point3d(100, 100, 0), RoomStore.LoadAll(tr, floor).Single().Boundary[0]));
        }

        [Fact]
        public void CcRoomType_over_the_floor_at_the_origin_types_the_room_in_that_floor_file()
        {
            string dir = TwoFloorHost(out _);
            // Floor 0 is inserted at the origin, so host and file coordinates coincide here.
            Cad.Type("CCWALL", "0,0", "4000,0", "4000,3000", "0,3000", "0,0", "", "CCROOM", "2000,1500", "", "");

            string said = Cad.Type("CCROOMTYPE", "2000,1500", "Office", "Conference");

            Assert.Contains("(saved into Tower-L0.dwg", said);
            // The host keeps no room of its own.
            Assert.Empty(RoomTests.Rooms());
            ReadFile(Path.Combine(dir, "Tower-L0.dwg"), (tr, floor) =>
                Assert.Equal("conference", RoomStore.LoadAll(tr, floor).Single().Type));
        }
    }
}

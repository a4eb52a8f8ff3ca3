using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class AnnotationTests
    {
        /// <summary>The live schedule tables by title, each as its rows of cell texts.</summary>
        static Dictionary<string, Table> Schedule() => Cad.ModelSpace<Table>()
            .Where(t => WallXData.Marker(t) == WallXData.SchedMarker).ToDictionary(t => t.Cells[0, 0].TextString);

        static List<string[]> Rows(Table t) => Enumerable.Range(2, t.Rows.Count - 2)
            .Select(r => Enumerable.Range(0, t.Columns.Count).Select(c => t.Cells[r, c].TextString).ToArray()).ToList();

        [Fact]
        public void CcDim_adds_an_aligned_dimension_on_A_DIMS_in_whole_mm_and_refuses_coincident_points()
        {
            string said = Cad.Run("CCDIM", "0,0", "4000,0", "0,-800", "CCDIM", "0,0", "0.5,0");

            var dim = Assert.Single(Cad.ModelSpace<AlignedDimension>());
            Assert.Equal(("A-DIMS", 4000.0, new Point3d(0, -800, 0)), (dim.Layer, dim.Measurement, dim.DimLinePoint));
            Assert.Equal((0, 100.0), (dim.Dimdec, dim.Dimscale));
            Assert.Equal(0, Cad.Db.Dimdec);
            Assert.Contains("Dimension added: 4000 mm.", said);
            Assert.Contains("The two extension points coincide.", said);
        }

        [Fact]
        public void CcTag_draws_a_leader_from_the_object_to_the_landing_with_its_text_up_right_by_default()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,0", "", "", "CCTAG", "2000,0", "Main entrance", "");
            Cad.Type("CCTAG", "6000,0", "Corner", "5000,1000");

            var leaders = Cad.ModelSpace<Leader>().OrderBy(l => l.VertexAt(0).X).ToList();
            var texts = Cad.ModelSpace<MText>().Where(m => m.Layer == "A-ANNO").ToList();
            Assert.Equal(2, leaders.Count);
            // 15 paper mm at 1:100 up and to the right; the text starts beside the landing.
            Assert.Equal(new[] { new Point3d(2000, 0, 0), new Point3d(3500, 1500, 0) }, new[] { leaders[0].VertexAt(0), leaders[0].VertexAt(1) });
            var main = Cad.Read(tr => (MText)tr.GetObject(leaders[0].Annotation, OpenMode.ForRead));
            Assert.Equal("Main entrance", main.Contents);
            Assert.True(main.Location.X > 3500);
            // A landing left of the point puts the text left of the landing.
            Assert.Equal(new Point3d(5000, 1000, 0), leaders[1].VertexAt(1));
            Assert.True(Cad.Read(tr => ((MText)tr.GetObject(leaders[1].Annotation, OpenMode.ForRead)).GeometricExtents.MaxPoint.X) < 5000);
            Assert.Equal(2, texts.Count);
        }

        [Fact]
        public void CcSched_places_the_door_window_and_stair_tables_and_a_new_door_shows_in_the_door_table()
        {
            string said = Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,0", "", "", "CCSCHED", "10000,0");
            var tables = Schedule();
            var door = tables["DOOR SCHEDULE"];
            Assert.Equal(new[] { "DOOR SCHEDULE", "STAIR SCHEDULE", "WINDOW SCHEDULE" }, tables.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "D1", "Single swing", "900", "2100", "1" }, Rows(door).Single());
            Assert.Empty(Rows(tables["WINDOW SCHEDULE"]));
            // Stacked from the anchor down, 10 paper mm apart at 1:100.
            Assert.Equal(new Point3d(10000, 0, 0), door.Position);
            Assert.Equal(-door.Height - 1000, tables["WINDOW SCHEDULE"].Position.Y, 6);
            Assert.Contains("schedules placed at (10000,0)", said);

            // The door drawn next is in the table at the next idle, on the same table.
            Cad.Type("CCDOOR", "4000,0", "1000", "", "CCWINDOW", "5200,0", "", "");
            tables = Schedule();
            Assert.Equal(door.Handle, tables["DOOR SCHEDULE"].Handle);
            Assert.Equal(new[] { "D2", "Single swing", "1000", "2100", "1" }, Rows(tables["DOOR SCHEDULE"])[1]);
            Assert.Equal(new[] { "W1", "Fixed", "1200", "1200", "900", "1" }, Rows(tables["WINDOW SCHEDULE"]).Single());
            Assert.Contains("door/window/stair schedule tables are placed", DrawingSummary.Build());
        }

        [Fact]
        public void A_schedule_erased_by_hand_stays_deleted_and_placing_again_replaces_the_stack()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCSCHED", "10000,0", "CCSCHED", "20000,0");
            Assert.Equal(3, Schedule().Count);
            Assert.All(Schedule().Values, t => Assert.True(t.Position.X == 20000));

            Cad.Write(tr => { foreach (var t in Schedule().Values) tr.GetObject(t.ObjectId, OpenMode.ForWrite).Erase(); });
            string said = Cad.Type("CCDOOR", "2000,0", "", "", "CCSCHED", "");

            Assert.Empty(Schedule());
            Assert.False(Cad.Read(tr => Schedules.IsPlaced(tr, Cad.Db)));
            Assert.Contains("No schedule placed", said);
        }

        [Fact]
        public void A_sheet_set_exports_cover_plan_and_schedules_replaces_its_own_file_and_refuses_others()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fentalix-sheets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Assert.Contains("SAVED", Assert.Throws<InvalidOperationException>(() => { Cad.Run(); SheetSet.Generate(new SheetOptions()); }).Message);
            Cad.Run("CCWALL", "0,0", "9000,0", "9000,6000", "0,6000", "0,0", "", "CCDOOR", "4500,0", "", "", "CCWINDOW", "0,3000", "", "",
                "SAVEAS " + Path.Combine(dir, "plan.dwg"));

            string report = SheetSet.Generate(new SheetOptions());
            var (layouts, viewport, tables, xrefs) = ReadSheets(Path.Combine(dir, "plan-sheets.dwg"));
            Assert.StartsWith("sheet set created: " + Path.Combine(dir, "plan-sheets.dwg") + " — ", report);
            Assert.Contains("plans at 1:20; schedules: 1 door(s), 1 window(s), 0 stair(s), 0 room(s)", report);
            Assert.Equal(new[] { "A-000 COVER", "A-101 FLOOR PLAN", "A-900 SCHEDULES" }, layouts);
            Assert.Equal((0.05, true, 4500.0, 3000.0), (viewport.CustomScale, viewport.Locked, Math.Round(viewport.ViewCenter.X), Math.Round(viewport.ViewCenter.Y)));
            Assert.Equal((5, 1), (tables, xrefs));

            Assert.Contains("(REPLACED the previous Drariza sheet file)", SheetSet.Generate(new SheetOptions()));
            File.WriteAllText(Path.Combine(dir, "keep.dwg"), "someone else's file");
            Assert.Contains("never overwritten", SheetSet.Generate(new SheetOptions { FileName = "keep" }));
            Assert.Equal("someone else's file", File.ReadAllText(Path.Combine(dir, "keep.dwg")));
            Assert.StartsWith("error: unknown paper 'A9'", SheetSet.Generate(new SheetOptions { Paper = "A9" }));
        }

        static (List<string> layouts, Viewport vp, int tables, int xrefs) ReadSheets(string path)
        {
            using (var db = new Database(false, true))
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layouts = ((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
                        .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead)).Where(l => l.LayoutName != "Model").ToList();
                    var ents = layouts.SelectMany(l => ((BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>())
                        .Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                    int xrefs = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>()
                        .Count(id => ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsFromExternalReference);
                    return (layouts.OrderBy(l => l.TabOrder).Select(l => l.LayoutName).ToList(), ents.OfType<Viewport>().Single(), ents.OfType<Table>().Count(), xrefs);
                }
            }
        }

        [Fact]
        public void A_plan_copy_rebuilds_the_walls_wholly_in_the_window_with_their_doors_rooms_and_furniture_at_the_delta()
        {
            Cad.Run("CCWALL", "0,0", "4000,0", "4000,3000", "0,3000", "0,0", "", "CCWALL", "3000,1000", "9000,1000", "", "CCDOOR", "2000,0", "", "");
            var roomId = Guid.NewGuid();
            Cad.Write(tr =>
            {
                var room = new RoomRecord { Id = roomId, Name = "Study", Type = "study", Seed = new Point3d(1000, 2000, 0), HasTag = true, TagLoc = new Point3d(1000, 2000, 0) };
                room.Boundary.AddRange(new[] { new Point3d(100, 100, 0), new Point3d(3900, 100, 0), new Point3d(3900, 2900, 0), new Point3d(100, 2900, 0) });
                RoomStore.Save(tr, Cad.Db, room);
                ComponentStore.Save(tr, Cad.Db, new ComponentRecord { Id = Guid.NewGuid(), Family = "sofa", Position = new Point3d(1000, 2500, 0), RoomId = roomId });
            });

            PlanCopy.Snippet snip = null;
            string built = null;
            Cad.Write(tr => snip = PlanCopy.Capture(tr, Cad.Db, new Point3d(-500, -500, 0), new Point3d(4500, 3500, 0)));
            Assert.True(Cad.Read(tr => PlanCopy.Capture(tr, Cad.Db, new Point3d(20000, 0, 0), new Point3d(25000, 5000, 0))).IsEmpty);
            Cad.Write(tr => built = PlanCopy.Paste(tr, Cad.Db, snip, new Vector3d(0, 10000, 0)));

            // The wall reaching out of the window stays behind.
            Assert.Equal("1 wall(s), 1 door/window(s), 1 room(s), 1 furniture piece(s)", built);
            var copy = WallTests.Masters().Single(m => m.Centerline[0].Y == 10000);
            var door = Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)).Single(o => o.HostId == copy.Id);
            Assert.Equal(2000, door.PosDist, 6);
            var room = Cad.Read(tr => RoomStore.LoadAll(tr, Cad.Db)).Single(r => r.Seed.Y == 12000);
            Assert.NotEqual(roomId, room.Id);
            Assert.Equal(new[] { door.Id }, room.Doors);
            Assert.Equal(room.Id, Cad.Read(tr => ComponentStore.LoadAll(tr, Cad.Db)).Single(c => c.Position.Y == 12500).RoomId);
            Assert.Equal(3, WallTests.Masters().Count);
        }
    }
}

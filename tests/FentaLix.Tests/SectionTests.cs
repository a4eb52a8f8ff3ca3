using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class SectionTests : IDisposable
    {
        string dir;

        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        static SectionView View() => Cad.Read(tr => SectionStore.LoadAll(tr, Cad.Db)).Single();

        static long PlanHash() => Cad.Read(tr => SectionStore.ContentHash(tr, Cad.Db));

        /// <summary>What the view drew: the entities tagged with its id.</summary>
        static List<Entity> Output(Guid view) => Cad.ModelSpace<Entity>()
            .Where(e => WallXData.TryReadId(e, WallXData.SectionMarker, out Guid g) && g == view).ToList();

        /// <summary>The filled cut bands, each as its box "x0,y0-x1,y1", sorted.</summary>
        static List<string> Fills(Guid view) => Output(view).OfType<Hatch>().Select(Box).OrderBy(s => s, StringComparer.Ordinal).ToList();

        static string Box(Entity e)
        {
            var x = e.GeometricExtents;
            return $"{x.MinPoint.X:0},{x.MinPoint.Y:0}-{x.MaxPoint.X:0},{x.MaxPoint.Y:0}";
        }

        /// <summary>Moves the first wall's axis by dy, as a grip edit would.</summary>
        static void MoveWall(double dy)
        {
            var axis = WallTests.Masters()[0].AxisId;
            Cad.Write(tr =>
            {
                var pl = (Polyline)tr.GetObject(axis, OpenMode.ForWrite);
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint2dAt(i);
                    pl.SetPointAt(i, new Point2d(p.X, p.Y + dy));
                }
            });
        }

        // A cut at x = 2000 looking east: the viewer's right is south, so a wall at y is drawn
        // (7000 - y) along from the placement for the long line, (1000 - y) for the short one.

        [Fact]
        public void CcSection_across_two_walls_stores_the_view_and_fills_each_cut_wall_floor_to_level_height()
        {
            string said = Cad.Run("CCWALL", "0,0", "8000,0", "", "CCWALL", "0,6000", "8000,6000", "",
                "CCSECTION", "2000,-1000", "2000,7000", "East", "0,-10000");

            Assert.Contains("Section looking East drawn at (0,-10000)", said);
            var v = View();
            Assert.False(v.Elevation);
            Assert.Equal(ViewDir.East, v.Dir);
            Assert.Equal(new Point3d(0, -10000, 0), v.Placement);
            Assert.Equal(PlanHash(), v.Hash);
            // One storey of the default 3000 floor-to-floor height, the walls 200 thick.
            Assert.Equal(new[] { "6900,-10000-7100,-7000", "900,-10000-1100,-7000" }, Fills(v.Id));
            Assert.All(Output(v.Id).OfType<Hatch>(), h => { Assert.Equal("EXT-WALLS", h.Layer); Assert.Equal(200 * 3000, h.Area, 3); });
            // The ground line spans the cut line's length.
            var ground = Assert.Single(Output(v.Id).OfType<Line>());
            Assert.Equal("0,-10000-8000,-10000", Box(ground));
            Assert.Equal("A-SECT", ground.Layer);
        }

        [Fact]
        public void CcSectionUpdate_rebuilds_a_view_left_stale_by_a_wall_move_it_did_not_see()
        {
            Cad.Run("CCWALL", "0,0", "8000,0", "", "CCSECTION", "2000,-1000", "2000,1000", "East", "0,-10000");
            // Moved while the reactor is held off, so no idle rebuild follows.
            SectionReactor.Suspend();
            try { MoveWall(500); }
            finally { SectionReactor.Resume(); }
            Cad.Type();
            Assert.NotEqual(PlanHash(), View().Hash);
            Assert.Equal(new[] { "900,-10000-1100,-7000" }, Fills(View().Id));

            string said = Cad.Type("CCSECTIONUPDATE");

            Assert.Contains("1 section/elevation view(s) rebuilt.", said);
            Assert.Equal(new[] { "400,-10000-600,-7000" }, Fills(View().Id));
            Assert.Equal(PlanHash(), View().Hash);
        }

        [Fact]
        public void CcElevation_outlines_the_face_and_shows_its_openings_at_their_heights_but_not_those_behind()
        {
            string said = Cad.Run("CCWALL", "0,0", "8000,0", "8000,6000", "0,6000", "0,0", "",
                "CCDOOR", "2000,0", "", "", "CCWINDOW", "6000,0", "1500", "", "CCWINDOW", "2000,6000", "", "",
                "CCELEVATION", "South", "", "0,-20000");

            Assert.Contains("South elevation drawn at (0,-20000)", said);
            var v = View();
            Assert.True(v.Elevation);
            // Seen from the south the viewer's right is east; the view line starts 1000 west of
            // the building's outer face at x = -100, so x is drawn at x + 1100.
            var outlines = Output(v.Id).OfType<Polyline>().Select(Box).OrderBy(s => s, StringComparer.Ordinal).ToList();
            Assert.Equal(new[]
            {
                "1000,-20000-9200,-17000",     // the storey
                "2650,-20000-3550,-17900",     // the door, floor to head (2100)
                "6350,-19100-7850,-17900",     // the window, sill (900) to head; the north window is behind the south wall
            }, outlines);
            Assert.All(Output(v.Id), e => Assert.Equal("A-ELEV", e.Layer));
        }

        [Fact]
        public void A_cut_through_a_door_keeps_the_wall_above_its_head_and_through_a_window_below_the_sill_too_with_the_glazing_between()
        {
            Cad.Run("CCWALL", "0,0", "8000,0", "", "CCWALL", "0,6000", "8000,6000", "",
                "CCDOOR", "2000,0", "", "", "CCWINDOW", "2000,6000", "", "",
                "CCSECTION", "2000,-1000", "2000,7000", "East", "0,-10000");

            var v = View();
            // Heads at 2100 and sills at 900 above the floor (Config).
            Assert.Equal(new[]
            {
                "6900,-7900-7100,-7000",                           // the door's wall: above the head only
                "900,-10000-1100,-9100", "900,-7900-1100,-7000",   // the window's wall: below the sill, above the head
            }, Fills(v.Id));
            var glazing = Output(v.Id).OfType<Line>().Where(l => l.StartPoint.X == l.EndPoint.X).Select(Box);
            Assert.Equal(new[] { "1000,-9100-1000,-7900" }, glazing);
        }

        [Fact]
        public void A_view_goes_stale_and_is_rebuilt_when_a_wall_moves_but_not_on_a_zoom()
        {
            Cad.Run("CCWALL", "0,0", "8000,0", "", "CCSECTION", "2000,-1000", "2000,1000", "East", "0,-10000");
            var drawn = Output(View().Id).Select(e => e.Handle).ToList();
            long hash = View().Hash;

            Cad.Type("ZOOM", "E", "ZOOM", "-5000,-15000", "10000,5000");

            Assert.Equal(hash, PlanHash());
            Assert.Equal(hash, View().Hash);
            Assert.Equal(drawn, Output(View().Id).Select(e => e.Handle));

            // Another drawing is opened, and its tab is closed while this one is active.
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var here = dm.MdiActiveDocument;
            Cad.Type("NEW");
            var other = dm.MdiActiveDocument;
            dm.MdiActiveDocument = here;
            other.CloseAndDiscard();

            MoveWall(500);
            Assert.NotEqual(hash, PlanHash());
            Cad.Type();   // the next idle

            Assert.Contains("0,400-8000,400", WallTests.Faces());
            Assert.Equal(PlanHash(), View().Hash);
            Assert.DoesNotContain(Output(View().Id), e => drawn.Contains(e.Handle));
            Assert.Equal(new[] { "400,-10000-600,-7000" }, Fills(View().Id));
        }

        [Fact]
        public void A_section_and_an_elevation_of_a_project_show_every_floor_from_its_file()
        {
            dir = ProjectTests.NewTwoFloorHost(out _);
            // Each wall and the door go into the file of the floor under them; the first floor's xref sits 40 m east.
            Cad.Type("CCWALL", "0,0", "8000,0", "", "CCWALL", "40000,0", "48000,0", "", "CCDOOR", "46000,0", "", "");

            Cad.Type("CCSECTION", "2000,-1000", "2000,1000", "East", "0,-10000", "CCELEVATION", "South", "", "0,-20000");

            var views = Cad.Read(tr => SectionStore.LoadAll(tr, Cad.Db));
            // The cut through both floors, one above the other.
            Assert.Equal(new[] { "900,-10000-1100,-7000", "900,-7000-1100,-4000" }, Fills(views.Single(x => !x.Elevation).Id));
            var outlines = Output(views.Single(x => x.Elevation).Id).OfType<Polyline>().Select(Box).OrderBy(s => s, StringComparer.Ordinal);
            Assert.Equal(new[] { "1100,-17000-9100,-14000", "1100,-20000-9100,-17000", "6650,-17000-7550,-14900" }, outlines);

            // A wall written into a floor file later: the section follows.
            Cad.Type("OPEN " + Path.Combine(dir, "Tower-L0.dwg"), "CCWALL", "1000,600", "3000,600", "", "SWITCH " + Path.Combine(dir, "host.dwg"));
            Assert.Equal(3, Fills(views.Single(x => !x.Elevation).Id).Count());
        }

        [Fact]
        public void A_cut_fills_the_column_beam_slab_and_stair_it_crosses()
        {
            // The stair runs east against the wall, its axis on the cut line at y = 1400.
            Cad.Run("CCWALL", "0,2000", "8000,2000", "", "CCSTAIR", "3000", "1000", "Straight", "2000,1900", "3000,1900", "",
                "CCCOL", "300", "", "", "", "6000,1400", "", "CCBEAM", "0", "230", "450", "7000,0", "7000,3000", "",
                "CCSLAB", "0", "150", "4000,0", "5000,0", "5000,1800", "4000,1800", "",
                "CCSECTION", "0,1400", "8000,1400", "North", "0,-10000");

            // Looking north the viewer's right is east: x is drawn x along from the placement.
            var fills = Output(View().Id).OfType<Hatch>().ToLookup(h => h.Layer, Box);
            Assert.Equal(new[] { "5850,-10000-6150,-7000" }, fills["COLS"]);      // floor to level height
            Assert.Equal(new[] { "6885,-10450-7115,-10000" }, fills["S-BEAM"]);   // hung under the floor
            Assert.Equal(new[] { "4000,-10150-5000,-10000" }, fills["S-SLAB"]);
            // The stair: its flight climbing the storey, and the floor slabs at its foot and head.
            var stair = Output(View().Id).OfType<Hatch>().Where(h => h.Layer == "A-SECT")
                .Select(h => (Math.Round(h.GeometricExtents.MinPoint.Y), Math.Round(h.GeometricExtents.MaxPoint.Y))).OrderBy(z => z);
            // The flight stands over its plan: from the entry at x 2000, 16 goings of 267.1 mm.
            Assert.Contains(Output(View().Id).OfType<Hatch>(), h => h.Layer == "A-SECT" && Box(h) == "2000,-10265-6273,-7000");
            Assert.Equal(new[] { (-10265.0, -10000.0), (-10265.0, -7000.0), (-7265.0, -7000.0) }, stair);
        }
    }
}

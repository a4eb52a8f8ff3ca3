/*
 * Checks the structural commands: columns with CCCOL and PlaceColumn, beams with CCBEAM and slabs
 * with CCSLAB. Columns are found as block references carrying the column marker and read back
 * through ReadCol; beams and slabs are polylines told apart by their marker and read through
 * ReadStruct. The column cases also check that a wall's faces are re-healed around each column
 * outline, using the face list from the wall tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class StructureTests
    {
        /// <summary>The columns as drawn: (shape, A, B, poché, centre).</summary>
        static List<(string, double, double, bool, Point3d)> Columns() => Cad.ModelSpace<BlockReference>()
            .Where(b => WallXData.Marker(b) == WallXData.ColMarker)
            .Select(b => { WallXData.ReadCol(b, out _, out string s, out double a, out double c, out bool p); return (s, a, c, p, b.Position); })
            .ToList();

        static List<Polyline> Structs(string marker) =>
            Cad.ModelSpace<Polyline>().Where(p => WallXData.Marker(p) == marker).ToList();

        [Fact]
        public void CcCol_places_a_poched_column_and_the_wall_faces_stop_at_its_outline()
        {
            // After the 400 size the answers are left blank, which gives the square column with
            // solid poché; the two points place one mid-wall and one on the wall's east end.
            string said = Cad.Run("CCWALL", "0,0", "6000,0", "", "CCCOL", "400", "", "", "", "3000,0", "6000,0", "");

            Assert.Contains("2 column(s) placed (400x400, solid poché); walls healed around them.", said);
            Assert.Equal(new[] { ("Rectangular", 400.0, 400.0, true, new Point3d(3000, 0, 0)), ("Rectangular", 400.0, 400.0, true, new Point3d(6000, 0, 0)) },
                Columns().OrderBy(c => c.Item5.X));
            var br = Cad.ModelSpace<BlockReference>().First();
            Assert.Equal("COLS", br.Layer);
            Assert.Equal(1, Cad.Read(tr => ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                .Cast<ObjectId>().Count(id => tr.GetObject(id, OpenMode.ForRead) is Hatch)));
            // The faces break at the middle column and end at the face of the one on the wall's end,
            // which closes the wall there instead of a cap.
            Assert.Equal(new[] { "0,-100-0,100", "0,-100-2800,-100", "0,100-2800,100", "3200,-100-5800,-100", "3200,100-5800,100" },
                WallTests.Faces());
        }

        [Fact]
        public void CcCol_replaces_the_column_standing_at_the_point_and_a_round_one_is_its_diameter_both_ways()
        {
            Cad.Run("CCCOL", "", "", "", "", "1000,1000", "");
            // These answers give a round 500 column without poché; its point lies 100 mm from the
            // first column and still replaces it.
            string said = Cad.Type("CCCOL", "500", "Yes", "No", "1100,1000", "");

            Assert.Contains("1 column(s) placed (round Ø500); 1 existing column(s) replaced", said);
            Assert.Equal(("Round", 500.0, 500.0, false, new Point3d(1100, 1000, 0)), Assert.Single(Columns()));
            var def = Cad.Read(tr => ((BlockTableRecord)tr.GetObject(Cad.ModelSpace<BlockReference>()[0].BlockTableRecord, OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList());
            // The definition holds a single circle, radius half the 500 diameter, and no hatch.
            Assert.Equal(250, Assert.IsType<Circle>(Assert.Single(def)).Radius);
        }

        [Fact]
        public void PlaceColumn_adopts_a_column_on_its_spot_and_ties_a_new_one_to_the_nearest_column_on_its_grid_line()
        {
            Cad.Run();
            Guid first = Guid.Empty, adopted = Guid.Empty;
            Cad.Write(tr =>
            {
                first = ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(0, 0, 0), 300, 300, false);
                ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(8000, 100, 0), 300, 300, false);
                ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(6500, 1500, 0), 300, 300, false);
                // (100,0) falls on the first column, so adopt returns that column's Guid and adds
                // no fourth column.
                adopted = ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(100, 0, 0), 300, 300, false, adopt: true);
            });
            Assert.Equal(first, adopted);
            Assert.Equal(3, Columns().Count);
            Assert.Empty(Structs("BEAM"));

            // (5000,0) lines up with (0,0) and (8000,100): the nearer one on its line takes the
            // beam, centre to centre; (6500,1500) is nearer still but on neither of its lines.
            Cad.Write(tr => ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(5000, 0, 0), 300, 300, false, insertBeam: true));
            var beam = Assert.Single(Structs("BEAM"));
            Assert.True(WallXData.ReadStruct(beam, out _, out _, out int level, out double w, out double d));
            // A beam added by PlaceColumn is on level 0 and 230 x 450.
            Assert.Equal((0, 230.0, 450.0), (level, w, d));
            var x = beam.GeometricExtents;
            Assert.Equal((6500.0, 50.0), (Math.Round((x.MinPoint.X + x.MaxPoint.X) / 2), Math.Round((x.MinPoint.Y + x.MaxPoint.Y) / 2)));

            // With no column on its lines, no beam.
            Cad.Write(tr => ColumnCommands.PlaceColumn(tr, Cad.Db, new Point3d(-4000, 7000, 0), 300, 300, false, insertBeam: true));
            Assert.Single(Structs("BEAM"));
        }

        [Fact]
        public void CcBeam_draws_the_beam_outline_along_its_path_with_its_level_and_sizes()
        {
            // Level 1, width 300, a blank depth that gives 450, then a path of three points.
            string said = Cad.Run("CCBEAM", "1", "300", "", "0,0", "4000,0", "4000,3000", "");

            Assert.Contains("beam 300x450 on level 1, 2 span(s)", said);
            var beam = Assert.Single(Structs("BEAM"));
            Assert.Equal("S-BEAM", beam.Layer);
            Assert.True(WallXData.ReadStruct(beam, out _, out _, out int level, out double w, out double d));
            Assert.Equal((1, 300.0, 450.0), (level, w, d));
            // The closed outline has six vertices, for the three path points on two sides; vertex
            // 1 is the inside corner at the bend, 150 in from both segments: (4000 - 150, 0 +
            // 150).
            Assert.Equal(6, beam.NumberOfVertices);
            Assert.Equal(new Point3d(3850, 150, 0), beam.GetPoint3dAt(1));
        }

        [Fact]
        public void CcSlab_takes_its_thickness_from_the_level_else_150_and_needs_three_corners()
        {
            Cad.Run();
            Cad.Write(tr => BuildingModel.Upsert(tr, Cad.Db, new Level { Index = 1, Name = "First", SlabThickness = 200 }));

            // First slab: level 1, blank thickness, five points closing back on 0,0, reported as a
            // 4-pt boundary. Second: blank level and thickness, three points. Third: only two
            // points, refused.
            string said = Cad.Type("CCSLAB", "1", "", "0,0", "5000,0", "5000,4000", "0,4000", "0,0", "",
                                   "CCSLAB", "", "", "0,0", "5000,0", "5000,4000", "",
                                   "CCSLAB", "", "", "0,0", "5000,0", "");

            Assert.Contains("slab 200 thick on level 1, 4-pt boundary", said);
            Assert.Contains("slab 150 thick on level 0, 3-pt boundary", said);
            Assert.Contains("A slab needs at least three boundary points.", said);
            var slab = Structs("SLAB").First();
            // The first slab is the 5000 x 4000 one, so its area is 20,000,000 mm².
            Assert.Equal(("S-SLAB", true, 20e6), (slab.Layer, slab.Closed, Math.Round(slab.Area)));
        }
    }
}

/*
 * Checks wall drawing and its derived faces. Each wall is a master holding centreline, width, role
 * and fill, read back through EnumerateMasters, and its faces are separate lines carrying the face
 * marker, rebuilt from the masters. Faces turns those lines into sorted strings, so a whole layout
 * compares as one array. The cases cover CCWALL's options and undo, corner and tee joins, healing
 * faces that were never written, reading a wall's data and exploding walls to plain geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class WallTests
    {
        /// <summary>The wall face lines, each as "x1,y1-x2,y2" with the lower end first, sorted.</summary>
        internal static List<string> Faces() => Cad.ModelSpace<Line>().Where(l => WallXData.Marker(l) == WallXData.FaceMarker)
            .Select(l => Seg(l.StartPoint, l.EndPoint)).OrderBy(s => s, StringComparer.Ordinal).ToList();

        static string Seg(Point3d a, Point3d b)
        {
            // Puts the end with the smaller X first, or at equal X (within 1e-6) the smaller Y, so
            // a line drawn either way gives one string; coordinates are rounded to whole
            // millimetres.
            if (a.X > b.X + 1e-6 || (Math.Abs(a.X - b.X) < 1e-6 && a.Y > b.Y)) { var t = a; a = b; b = t; }
            return $"{a.X:0},{a.Y:0}-{b.X:0},{b.Y:0}";
        }

        internal static List<WallMaster> Masters() => Cad.Read(tr => WallBuilder.EnumerateMasters(tr, Cad.Db));

        [Fact]
        public void CcWall_takes_width_and_role_undoes_a_point_and_draws_the_master()
        {
            // Options come before the points: Interior role, Width 200, Hatch on; the point 9,9 is
            // then removed by Undo.
            string said = Cad.Run("CCWALL", "Interior", "Width", "P200", "Hatch", "0,0", "3000,0", "9,9", "Undo", "3000,2000", "");

            var m = Assert.Single(Masters());
            Assert.Equal("INT-WALLS", m.Role);
            Assert.Equal(200, m.Width);
            Assert.True(m.Fill);
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(3000, 0, 0), new Point3d(3000, 2000, 0) }, m.Centerline);
            Assert.Contains($"Wall {m.Id:N} drawn: 3 points, width 200, INT-WALLS +hatch.", said);
            // Two hatches sit on the wall's own layer, which is left locked while the centreline
            // layer stays unlocked.
            Assert.Equal(2, Cad.ModelSpace<Hatch>().Count(h => h.Layer == "INT-WALLS"));
            Assert.True(Cad.Layer("INT-WALLS").IsLocked);
            Assert.False(Cad.Layer("CENTERLINE").IsLocked);
        }

        [Fact]
        public void CcWall_with_one_point_or_a_cancel_draws_nothing()
        {
            // One point then Enter, then a second CCWALL cancelled after its first point.
            string said = Cad.Run("CCWALL", "0,0", "", "CCWALL", "0,0", "*cancel*");

            Assert.Contains("Need at least two points; no wall drawn.", said);
            Assert.Empty(Masters());
        }

        [Fact]
        public void Faces_meet_in_a_clean_corner_at_an_L_and_stop_at_the_through_wall_at_a_T()
        {
            Cad.Run("CCWALL", "0,0", "5000,0", "5000,4000", "", "CCWALL", "2500,0", "2500,3000", "");

            // Default width 200 puts the faces 100 each side: the L corner closes at 5100,-100
            // outside and 4900,100 inside, and the stem's faces at 2400 and 2600 end on the
            // through wall's inner face at y = 100.
            Assert.Equal(new[]
            {
                "0,-100-0,100", "0,-100-5100,-100", "0,100-2400,100",        // free end cap, outer face, inner face up to the tee
                "2400,100-2400,3000", "2400,3000-2600,3000", "2600,100-2600,3000",   // the stem, capped
                "2600,100-4900,100", "4900,100-4900,4000", "4900,4000-5100,4000", "5100,-100-5100,4000",
            }, Faces());
        }

        [Fact]
        public void Faces_mitre_at_a_135_degree_bend_and_stop_at_the_through_wall_at_a_45_degree_T()
        {
            Cad.Run("CCWALL", "0,0", "5000,0", "8000,3000", "", "CCWALL", "Interior", "2500,0", "4000,1500", "");

            // The stem's end cap is 150 long, so this Interior wall is 150 wide, and its faces, 75
            // off the 45-degree axis, meet y = 100 at 2494 and 2706. At the 135-degree bend the
            // outer face runs past 5000 by 100 x tan 22.5°, about 41, and the inner face stops 41
            // short.
            Assert.Equal(new[]
            {
                "0,-100-0,100", "0,-100-5041,-100", "0,100-2494,100",        // the far face whole up to the mitre
                "2494,100-3947,1553", "2706,100-4053,1447", "2706,100-4959,100", "3947,1553-4053,1447",
                "4959,100-7929,3071", "5041,-100-8071,2929", "7929,3071-8071,2929",
            }, Faces());
        }

        [Fact]
        public void CcWallHeal_draws_the_faces_of_masters_written_without_them()
        {
            // With the reactor suspended the master is written but no faces follow; Resume in the
            // finally lets later tests draw faces again.
            WallReactor.Suspend();
            try
            {
                Cad.Run();
                Cad.Write(tr => WallBuilder.CreateAxis(tr, Cad.Db, new List<Point3d> { new Point3d(0, 0, 0), new Point3d(4000, 0, 0) }, 150, "INT-WALLS"));
            }
            finally { WallReactor.Resume(); }
            Assert.Empty(Faces());

            Assert.Contains("Walls re-healed.", Cad.Type("CCWALLHEAL"));
            // Width 150 gives faces 75 each side, with caps at both ends.
            Assert.Equal(new[] { "0,-75-0,75", "0,-75-4000,-75", "0,75-4000,75", "4000,-75-4000,75" }, Faces());
        }

        [Fact]
        public void CcWallInfo_reads_a_master_and_points_from_a_face_to_its_axis()
        {
            Cad.Run("CCWALL", "Width", "150", "0,0", "2000,0", "");
            var face = Cad.ModelSpace<Line>().First(l => WallXData.Marker(l) == WallXData.FaceMarker);
            // The first pick is a point on the axis, the second is the face picked by its handle.
            string said = Cad.Type("CCWALLINFO", "1000,0", "CCWALLINFO", face.Handle.ToString());

            Assert.Contains($"Wall id   : {Masters()[0].Id:N}", said);
            Assert.Contains("  width   : 150", said);
            Assert.Contains("    (2000, 0)", said);
            Assert.Contains("This is a derived wall face.", said);
        }

        [Fact]
        public void CcWallExplode_strips_the_data_and_leaves_plain_geometry()
        {
            Cad.Run("CCWALL", "0,0", "2000,0", "");
            string said = Cad.Type("CCWALLEXPLODE", "ALL");

            // After exploding, the five entities stay in model space but no master remains.
            Assert.Contains("Converted 5 entity(ies) to plain geometry", said);
            Assert.Empty(Masters());
            Assert.Equal(5, Cad.ModelSpace<Entity>().Count);
        }
    }
}

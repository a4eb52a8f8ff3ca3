/*
 * Tests for rooms: CCROOM at a point inside walls, tagging with CCAREA, retyping with CCROOMTYPE,
 * CCDETECTROOMS over the walls' enclosed loops, the agent's create_room tool, and CCTEMPLATE's
 * check of furnishing templates against TypeCatalog. Box gives the command answers for a closed
 * rectangle of walls with a door at the middle of its south side, and tests append their own
 * commands to it. Rooms reloads the stored RoomRecords in a fresh read. Room boundaries run along
 * the inner wall faces, 100 in from each axis of the 200-thick walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class RoomTests
    {
        /// <summary>
        /// Loaded again on each call, so each assertion sees the records as stored after the last
        /// command.
        /// </summary>
        internal static List<RoomRecord> Rooms() => Cad.Read(tr => RoomStore.LoadAll(tr, Cad.Db));

        /// <summary>A 6 x 4 m box of 200 walls with a door in its south side.</summary>
        internal static string[] Box(double w = 6000, double h = 4000) => new[]
        {
            "CCWALL", "0,0", $"{w},0", $"{w},{h}", $"0,{h}", "0,0", "", "CCDOOR", $"{w / 2},0", "", "",
        };

        [Fact]
        public void CcRoom_records_the_room_inside_the_walls_with_its_door_and_draws_it()
        {
            // CCROOM takes a point inside the box, the type keyword "Living", and the name
            // "Lounge".
            string said = Cad.Run(Box().Concat(new[] { "CCROOM", "3000,2000", "Living", "Lounge" }).ToArray());

            var room = Rooms().Single();
            // The area is (6000 - 200) x (4000 - 200) = 5.8 x 3.8 = 22.04 m², inside the inner
            // faces. The opening count is the south door.
            Assert.Contains("Room created: 22.04 m², 1 boundary opening(s).", said);
            Assert.Equal(("Lounge", "living"), (room.Name, room.Type));
            Assert.Equal(new[] { new Point3d(100, 100, 0), new Point3d(5900, 100, 0), new Point3d(5900, 3900, 0), new Point3d(100, 3900, 0) }, room.Boundary);
            Assert.Equal(Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)).Single().Id, room.Doors.Single());
            // The room's drawn outline is found by its xdata marker, not by its layer.
            var outline = Cad.ModelSpace<Polyline>().Single(p => WallXData.Marker(p) == WallXData.RoomMarker);
            Assert.Equal("A-AREA", outline.Layer);
        }

        [Fact]
        public void CcArea_tags_the_room_once_and_CcRoomType_retypes_it()
        {
            // An empty answer takes the default room type. CCAREA is run twice, and the point
            // 1000,1000 is also inside the same room, yet the room gets only one tag.
            Cad.Run(Box().Concat(new[] { "CCROOM", "3000,2000", "", "Lounge", "CCAREA", "1000,1000", "CCAREA", "3000,2000",
                "CCROOMTYPE", "3000,2000", "Office", "Conference" }).ToArray());

            var tag = Cad.ModelSpace<DBText>().Where(t => WallXData.Marker(t) == WallXData.RoomTagMarker).ToList();
            Assert.Equal(new[] { "Lounge", "5.80 x 3.80 m" }, tag.Select(t => t.TextString));
            // The midpoint of the two text lines' alignment points is the room's centre,
            // 3000,2000.
            Assert.Equal(new Point3d(3000, 2000, 0), tag[0].AlignmentPoint + (tag[1].AlignmentPoint - tag[0].AlignmentPoint) / 2);
            // CCROOMTYPE's first answer sets the building type, and the second sets the room type.
            Assert.Equal(("office", "conference"), (Rooms().Single().Building, Rooms().Single().Type));
        }

        [Fact]
        public void CcDetectRooms_makes_a_room_of_each_closed_loop_once_and_a_loop_with_a_gap_is_no_room()
        {
            // A wall at x 3000 splits the box in two. The second CCDETECTROOMS finds both loops
            // already have rooms and adds none.
            string said = Cad.Run(Box().Concat(new[] { "CCWALL", "3000,0", "3000,4000", "", "CCDETECTROOMS", "CCDETECTROOMS" }).ToArray());

            Assert.Contains("2 room(s) created from the walls' enclosed loops", said);
            Assert.Contains("nothing to do: all 2 enclosed loop(s) of room size already have rooms", said);
            // Each half is (3000 - 200) x 3800 = 2800 x 3800 = 10.64 m², which rounds to 10.6.
            Assert.Equal(new[] { 10.6, 10.6 }, Rooms().Select(r => Math.Round(r.Area / 1e6, 1)));

            // The walls stop at 0,1000 and leave the west side open up to 0,0. So there is no
            // loop, and a pick inside finds no area either.
            said = Cad.Run("CCWALL", "0,0", "6000,0", "6000,4000", "0,4000", "0,1000", "", "CCDETECTROOMS", "CCROOM", "3000,2000");
            Assert.Contains("error: the walls enclose no loop of at least 1.5 m2", said);
            Assert.Contains("No enclosed area found there", said);
            Assert.Empty(Rooms());
        }

        [Fact]
        public void Create_room_on_a_detected_room_names_and_types_that_room()
        {
            Cad.Run(Box().Concat(new[] { "CCWALL", "3000,0", "3000,4000", "", "CCDETECTROOMS" }).ToArray());
            // The room holding 1500,2000 is the western half, made by detection with no name yet.
            Guid id = Rooms().Single(r => r.Contains(new Point3d(1500, 2000, 0))).Id;
            Agent.ApiLane();

            var tool = Agent.Chat("create_room {'x':1500,'y':2000,'name':'Study','room_type':'bedroom'}").Tools().Single();

            // The tool names and types the room already at that point instead of adding one, so
            // the count stays 2.
            Assert.StartsWith("room updated: Study (Bedroom)", tool.Summary);
            Assert.Equal(2, Rooms().Count);
            Assert.Equal(("Study", "bedroom"), Rooms().Where(r => r.Id == id).Select(r => (r.Name, r.Type)).Single());
        }

        [Fact]
        public void CcTemplate_lists_and_validates_the_templates_and_names_a_role_with_no_catalog_entry()
        {
            // An empty answer lists every template, and "bedroom" shows that template's
            // components.
            string said = Cad.Run("CCTEMPLATE", "", "CCTEMPLATE", "bedroom");
            Assert.Contains("12 furnishing templates:", said);
            Assert.Contains("All template components resolve to catalog entries.", said);
            Assert.Contains("P1  bed-double", said);

            // The procedural tv entry is removed, so the bedroom template has a component with no
            // catalog entry. The finally block registers it again for later tests.
            var tv = TypeCatalog.Get("tv", "procedural");
            TypeCatalog.Unregister("tv", "procedural");
            try { said = Cad.Type("CCTEMPLATE", ""); }
            finally { TypeCatalog.Register(tv); }
            Assert.Contains("MISSING components: ", said);
            Assert.Contains("bedroom:tv", said);
        }
    }
}

using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class FurnishTests
    {
        static System.Collections.Generic.List<ComponentRecord> Components() => Cad.Read(tr => ComponentStore.LoadAll(tr, Cad.Db));

        [Fact]
        public void CcFurnish_asks_a_type_for_an_untyped_room_previews_and_writes_the_components_into_the_room()
        {
            string said = Cad.Run(RoomTests.Box(5000, 4500).Concat(new[] { "CCROOM", "2500,2000", "", "",
                "CCFURNISH", "2500,2000", "Bedroom", "Next", "" }).ToArray());

            var room = RoomTests.Rooms().Single();
            Assert.Equal("bedroom", room.Type);
            Assert.Contains("Furnished Bedroom: placed 5 item(s).", said);
            var placed = Components();
            Assert.Equal(5, placed.Count);
            Assert.All(placed, c => Assert.Equal(room.Id, c.RoomId));
            Assert.All(placed, c => Assert.True(RoomGeometry.Contains(room.Boundary, c.Position)));
            Assert.Contains(placed, c => c.Family == "bed-double");
        }

        [Fact]
        public void A_kitchen_gets_its_floor_tile_a_second_furnish_replaces_the_first_and_Cancel_writes_nothing()
        {
            Cad.Run(RoomTests.Box(3000, 2500).Concat(new[] { "CCROOM", "1500,1200", "Kitchen", "", "CCFURNISH", "1500,1200", "" }).ToArray());
            int first = Components().Count;
            string said = Cad.Type("CCFURNISH", "1500,1200", "", "CCFURNISH", "1500,1200", "Cancel");

            Assert.Contains("+ floor tile", said);
            Assert.Equal(first, Components().Count);
            var tile = Cad.ModelSpace<Hatch>().Single(h => WallXData.Marker(h) == WallXData.FurnishMarker);
            Assert.Equal("NET", tile.PatternName);
            Assert.Equal("A-HATCH", tile.Layer);
            Assert.True(tile.NumberOfLoops > 1);   // the items are left out of the tile
            // The base units of the counter run butt one against the next.
            var bases = Components().Where(c => c.Family == "kitchen-base").ToList();
            Assert.Contains(bases, a => bases.Any(b => System.Math.Abs(a.Position.DistanceTo(b.Position) - 600) < 1));
        }

        [Fact]
        public void A_room_too_small_for_an_item_leaves_it_out_and_says_so()
        {
            string said = Cad.Run(RoomTests.Box(1600, 1600).Concat(new[] { "CCROOM", "800,800", "Bedroom", "", "CCFURNISH", "800,800", "" }).ToArray());

            Assert.Contains("Skipped (didn't fit): bed-double", said);
            Assert.DoesNotContain(Components(), c => c.Family == "bed-double");
        }

        [Fact]
        public void Furnish_room_furnishes_a_second_room_and_replaces_a_furnished_one()
        {
            Cad.Run(RoomTests.Box().Concat(new[] { "CCWALL", "2000,0", "2000,4000", "", "CCROOM", "1000,2000", "Bedroom", "", "CCROOM", "4000,2000", "Bedroom", "" }).ToArray());
            Agent.ApiLane();

            var tools = Agent.Chat("furnish_room {'x':1000,'y':2000}", "furnish_room {'x':4000,'y':2000}", "furnish_room {'x':1000,'y':2000}").Tools();

            Assert.All(tools, t => Assert.StartsWith("furnished Bedroom: placed", t.Summary));
            Assert.Contains("REPLACED the room's", tools[2].Summary);
            Assert.All(RoomTests.Rooms(), r => Assert.Contains(Components(), c => r.Contains(c.Position)));
        }

        [Fact]
        public void CcLayoutTest_stages_the_solved_sample_plan_as_candidates_and_lists_them()
        {
            string said = Cad.Run("CCLAYOUTTEST");

            Assert.Contains("INGEST CANDIDATES — generated layout — sample 2BHK (CCLAYOUTTEST)", said);
            Assert.Contains("self-check: PASS", said);
            var model = IngestSession.Current;
            Assert.Equal(10, model.Items.Count(c => c.Kind == CandidateKind.Wall));
            Assert.Contains(model.Items, c => c.Kind == CandidateKind.Room && c.Name == "Master Bedroom");
            Assert.Contains("furniture 'bed-king'", said);
            Assert.Contains("accepted · 0 pending · 0 rejected", said);
        }
    }
}

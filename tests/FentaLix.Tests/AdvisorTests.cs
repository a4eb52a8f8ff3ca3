using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class AdvisorTests
    {
        [Fact]
        public void A_checkpoint_restores_the_drawing_its_records_and_blocks_and_each_restore_goes_one_further_back()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,0", "", "");
            string faces = string.Join(" ", WallTests.Faces());
            Assert.StartsWith("checkpoint taken before first", Checkpoints.Take("first"));

            Cad.Type("CCWIDTH", OpeningHandle(), "1200", "CCCOL", "", "", "", "", "4000,0", "");
            Checkpoints.Take("second");
            Cad.Type("CCWALL", "0,3000", "6000,3000", "");

            Assert.StartsWith("restored the checkpoint taken before second", Checkpoints.RestoreLast());
            Assert.Single(WallTests.Masters());
            Assert.Single(Cad.ModelSpace<BlockReference>(), b => WallXData.Marker(b) == WallXData.ColMarker);

            Assert.StartsWith("restored the checkpoint taken before first", Checkpoints.RestoreLast());
            var door = Assert.Single(Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)));
            Assert.Equal(900, door.Width);
            Assert.DoesNotContain(Cad.ModelSpace<BlockReference>(), b => WallXData.Marker(b) == WallXData.ColMarker);
            Assert.Equal(faces, string.Join(" ", WallTests.Faces()));
            // The door's symbol block holds its 900 drawing again, not the 1200 one.
            var sym = Cad.ModelSpace<BlockReference>().Single(b => WallXData.Marker(b) == WallXData.SymMarker);
            Assert.Equal(900, Math.Round(sym.GeometricExtents.MaxPoint.X - sym.GeometricExtents.MinPoint.X));

            Assert.Equal("nothing to restore — no checkpoint was taken in this drawing", Checkpoints.RestoreLast());
        }

        static string OpeningHandle() => Cad.ModelSpace<BlockReference>().Single(b => WallXData.Marker(b) == WallXData.SymMarker).Handle.ToString();
    }
}

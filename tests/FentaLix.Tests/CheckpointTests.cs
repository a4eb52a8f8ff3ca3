using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class CheckpointTests
    {
        [Fact]
        public void CcRestore_undoes_what_changed_after_CcCheckpoint()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,0", "", "");
            var faces = WallTests.Faces();
            string said = Cad.Type("CCCHECKPOINT", "CCWALL", "0,3000", "6000,3000", "", "CCDEL", "2000,0", "CCRESTORE");

            Assert.Contains("checkpoint 'CCCHECKPOINT' taken", said);
            Assert.Contains("restored checkpoint 'CCCHECKPOINT'", said);
            Assert.Single(WallTests.Masters());
            Assert.Single(Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db)));
            Assert.Equal(faces, WallTests.Faces());
            Assert.Contains("no checkpoint to restore", Cad.Type("CCRESTORE"));
        }

        [Fact]
        public void A_wall_written_into_a_floor_file_after_the_checkpoint_is_taken_out_of_the_file_again()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fentalix-cp-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            Cad.Run("SAVEAS " + Path.Combine(dir, "host.dwg"));
            ProjectScaffold.Run("Tower", 2, "Ground,First", 3000, 0, 0, 40000);
            string floor = Path.Combine(dir, "Tower-L0.dwg");
            int Walls() { int n = 0; ProjectEdit.ReadFloor(floor, (t, d) => n = WallBuilder.EnumerateMasters(t, d).Count); return n; }

            string said = Cad.Type("CCCHECKPOINT", "CCWALL", "1000,1000", "5000,1000", "");
            Assert.Contains("(with 2 floor file(s))", said);
            Assert.Equal(1, Walls());
            Cad.Type("CCRESTORE");
            Assert.Equal(0, Walls());
        }
    }
}

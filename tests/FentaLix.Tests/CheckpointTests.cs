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
    }
}

using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class DrawingFileTests
    {
        [Fact]
        public void A_drawing_saved_with_saveas_opens_again_with_the_same_entities_and_layers()
        {
            // A fresh GUID in the name stops a rerun from opening a file left behind by an earlier
            // run instead of the one saved here.
            string file = Path.Combine(Path.GetTempPath(), "fentalix-grid-" + System.Guid.NewGuid().ToString("N") + ".dwg");
            Cad.Run("CCGRID", "", "3", "", "2", "");
            // Sorted strings of type, layer, handle and extents corner compare the whole model
            // space as a set, so handles must also survive the round trip.
            var before = Cad.ModelSpace<Entity>().Select(e => e.GetType().Name + " " + e.Layer + " " + e.Handle + " " + e.GeometricExtents.MinPoint).OrderBy(s => s).ToList();

            // NEW in between clears the session, so whatever OPEN shows can only have come from
            // the saved file.
            string said = Cad.Type("SAVEAS " + file, "NEW", "OPEN " + file);

            Assert.Contains("Opened " + file, said);
            Assert.Equal(file, Cad.Db.Filename);
            var after = Cad.ModelSpace<Entity>().Select(e => e.GetType().Name + " " + e.Layer + " " + e.Handle + " " + e.GeometricExtents.MinPoint).OrderBy(s => s).ToList();
            Assert.Equal(before, after);
            Assert.Equal(1, Cad.Layer("AXIS").Color.ColorIndex);
            Assert.Equal("CENTER", Cad.LinetypeName(Cad.Layer("AXIS").LinetypeObjectId));
            Assert.Equal(new[] { "1", "2", "3", "A", "B" }, Cad.ModelSpace<DBText>().Select(t => t.TextString).OrderBy(s => s));
            File.Delete(file);
        }
    }
}

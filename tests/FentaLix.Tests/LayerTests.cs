/*
 * Tests for the standard layer set. CCLAYERSYNC puts each standard layer already in the drawing
 * back to its standard colour, linetype and flags. It leaves locks and user-off states in place,
 * does not add missing layers, and reports how many layers it touched. EnsureLayer creates a layer
 * with the standard's settings, or a plain one for a name the standard lacks. Each test starts
 * from a Cad.Run drawing, changes layers directly in a Cad.Write transaction, then runs the
 * command with Cad.Type and reads the layers back.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class LayerTests
    {
        [Fact]
        public void CcLayerSync_restores_colours_and_linetypes_and_keeps_locks()
        {
            // The grid is drawn so the drawing holds an AXIS layer. INT-WALLS is never made, so
            // the last assertion can check that sync does not create a standard layer that is
            // absent.
            Cad.Run("CCGRID", "", "2", "", "2", "");
            Cad.Write(tr =>
            {
                LayerStandards.EnsureLayer(tr, Cad.Db, "EXT-WALLS");
                // Both layers get ACI 150 and Continuous, so the sync has a colour and a linetype
                // to undo on each.
                foreach (var name in new[] { "AXIS", "EXT-WALLS" })
                {
                    var lt = (LayerTable)tr.GetObject(Cad.Db.LayerTableId, OpenMode.ForRead);
                    var rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                    rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 150);
                    rec.LinetypeObjectId = Cad.Db.ContinuousLinetype;
                }
                ((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(Cad.Db.LayerTableId, OpenMode.ForRead))["AXIS"], OpenMode.ForWrite)).IsLocked = true;
            });

            string said = Cad.Type("CCLAYERSYNC");

            // The count is 2 because AXIS and EXT-WALLS are the only standard layers present.
            Assert.Contains("\n2 standard layer(s) re-synced", said);
            Assert.Equal(1, Cad.Layer("AXIS").Color.ColorIndex);
            Assert.Equal("CENTER", Cad.LinetypeName(Cad.Layer("AXIS").LinetypeObjectId));
            Assert.Equal(7, Cad.Layer("EXT-WALLS").Color.ColorIndex);
            // AXIS was locked by hand above and stays locked. EXT-WALLS is locked because the
            // standard locks it, as the EnsureLayer test shows.
            Assert.True(Cad.Layer("AXIS").IsLocked);
            Assert.True(Cad.Layer("EXT-WALLS").IsLocked);
            Assert.Null(Cad.Layer("INT-WALLS"));
        }

        [Fact]
        public void CcLayerSync_on_a_drawing_without_standard_layers_prints_zero()
        {
            // A fresh drawing with no standard layer gives a count of zero, and the sync adds
            // none.
            string said = Cad.Run("CCLAYERSYNC");

            Assert.Contains("\n0 standard layer(s) re-synced", said);
            Assert.Null(Cad.Layer("AXIS"));
        }

        [Fact]
        public void Sync_turns_hidden_standard_layers_off_but_never_turns_a_user_off_layer_on()
        {
            Cad.Run();
            Cad.Write(tr =>
            {
                LayerStandards.EnsureLayer(tr, Cad.Db, "A-AREA");
                LayerStandards.EnsureLayer(tr, Cad.Db, "A-FURN");
                // A-AREA is turned on by hand, and A-FURN is turned off by hand.
                var lt = (LayerTable)tr.GetObject(Cad.Db.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(lt["A-AREA"], OpenMode.ForWrite)).IsOff = false;
                ((LayerTableRecord)tr.GetObject(lt["A-FURN"], OpenMode.ForWrite)).IsOff = true;
            });

            Cad.Type("CCLAYERSYNC");

            // A-AREA is off by standard, so the sync turns it back off. A-FURN, which the user
            // turned off, stays off.
            Assert.True(Cad.Layer("A-AREA").IsOff);
            Assert.True(Cad.Layer("A-FURN").IsOff);
        }

        [Fact]
        public void EnsureLayer_applies_the_standard_flags_and_gives_unknown_names_a_plain_layer()
        {
            Cad.Run();
            Cad.Write(tr =>
            {
                // The lowercase name still produces the standard EXT-WALLS layer, because AutoCAD
                // layer names ignore case.
                LayerStandards.EnsureLayer(tr, Cad.Db, "ext-walls");
                LayerStandards.EnsureLayer(tr, Cad.Db, "A-AREA");
                // MY-NOTES is not in the standard, so it gets ACI 7 and Continuous.
                LayerStandards.EnsureLayer(tr, Cad.Db, "MY-NOTES");
                LayerStandards.EnsureLayer(tr, Cad.Db, "S-BEAM");
            });

            Assert.True(Cad.Layer("EXT-WALLS").IsLocked);
            Assert.False(Cad.Layer("EXT-WALLS").IsOff);
            Assert.True(Cad.Layer("A-AREA").IsOff);
            Assert.Equal(30, Cad.Layer("A-AREA").Color.ColorIndex);
            Assert.Equal(7, Cad.Layer("MY-NOTES").Color.ColorIndex);
            Assert.Equal("Continuous", Cad.LinetypeName(Cad.Layer("MY-NOTES").LinetypeObjectId));
            Assert.Equal("HIDDEN", Cad.LinetypeName(Cad.Layer("S-BEAM").LinetypeObjectId));
        }
    }
}

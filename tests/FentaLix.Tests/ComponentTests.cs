using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class ComponentTests
    {
        static System.Collections.Generic.List<ComponentRecord> Components() => Cad.Read(tr => ComponentStore.LoadAll(tr, Cad.Db));

        static BlockReference Graphic(Guid id) => Cad.ModelSpace<BlockReference>()
            .Single(b => WallXData.TryReadId(b, WallXData.CompMarker, out Guid g) && g == id);

        /// <summary>A block WC_PAN (a 400 x 680 pan outline) inserted at 5000,5000, as a drawing from elsewhere holds it.</summary>
        static BlockReference PlainWcBlock()
        {
            Cad.Write(tr =>
            {
                var bt = (BlockTable)tr.GetObject(Cad.Db.BlockTableId, OpenMode.ForWrite);
                var def = new BlockTableRecord { Name = "WC_PAN" };
                bt.Add(def);
                tr.AddNewlyCreatedDBObject(def, true);
                var pl = new Polyline { Closed = true };
                pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(400, 0), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(400, 680), 0, 0, 0); pl.AddVertexAt(3, new Point2d(0, 680), 0, 0, 0);
                def.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                Txn.AppendToModelSpace(tr, Cad.Db, new BlockReference(new Point3d(5000, 5000, 0), def.ObjectId));
            });
            return Cad.ModelSpace<BlockReference>().Single();
        }

        [Fact]
        public void CcPlace_stores_and_draws_the_component_and_Enter_repeats_the_role()
        {
            string said = Cad.Run("CCPLACE", "sofa", "1000,1000", "90", "CCPLACE", "", "4000,1000", "", "CCPLACE", "spaceship");

            Assert.Contains("Placed sofa (procedural): Sofa (3-seat), 2100×900 on A-FURN.", said);
            Assert.Contains("No component for role 'spaceship'.", said);
            var placed = Components();
            Assert.Equal(new[] { "sofa", "sofa" }, placed.Select(c => c.Family));
            var g = Graphic(placed[0].Id);
            Assert.Equal((new Point3d(1000, 1000, 0), "A-FURN"), (g.Position, g.Layer));
            Assert.Equal(Math.PI / 2, g.Rotation, 6);
        }

        [Fact]
        public void CcPresetImport_learns_a_block_that_CcPlace_then_prefers_and_CcComponents_marks()
        {
            Cad.Run();
            var block = PlainWcBlock();
            try
            {
                string said = Cad.Type("CCPRESETIMPORT", "", block.Handle.ToString(), "wc", "", "", "CCCOMPONENTS", "CCPLACE", "wc", "1000,1000", "");

                Assert.Contains("Learned 'WC_PAN' → role 'wc': 400×680", said);
                Assert.Contains("★ wc", said);
                Assert.Contains("Placed wc (preset block)", said);
                Assert.Equal("WC_PAN", Components().Single().TypeKey);
            }
            finally { TypeCatalog.Unregister("wc", "WC_PAN"); }
        }

        [Fact]
        public void CcPresetImport_from_a_drawing_file_learns_its_model_space_as_a_block()
        {
            string file = Path.Combine(Path.GetTempPath(), "SHOWER_TRAY_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg");
            Cad.Run();
            PlainWcBlock();
            Cad.Type("SAVEAS " + file, "NEW");
            string name = Path.GetFileNameWithoutExtension(file);
            try
            {
                string said = Cad.Type("CCPRESETIMPORT", "File", file, "shower", "", "");
                Assert.Contains($"Learned '{name}' → role 'shower': 400×680", said);
            }
            finally { TypeCatalog.Unregister("shower", name); File.Delete(file); }
        }

        [Fact]
        public void CcPresetRot_turns_a_placed_preset_for_good_and_is_refused_without_a_ui()
        {
            Cad.Run();
            var block = PlainWcBlock();
            Cad.Type("CCPRESETIMPORT", "", block.Handle.ToString(), "wc", "", "", "CCPLACE", "wc", "1000,1000", "");
            var wc = Components().Single();
            try
            {
                Assert.Contains("CCPRESETROT is interactive", Cad.Type("CCPRESETROT"));

                // AutoCAD with its window: the plug-in starts again knowing there is a UI
                AcStub.Session.HasWindow = true;
                new MelbelixApp().Initialize();
                string said = Cad.Type("CCPRESETROT", Graphic(wc.Id).Handle.ToString());

                Assert.Contains("correction is now 90°", said);
                Assert.Contains("1 placed instance(s) redrawn", said);
                Assert.Equal(90, ((PresetBlockType)TypeCatalog.Get("wc", "WC_PAN")).RotDeg);
            }
            finally
            {
                AcStub.Session.HasWindow = false;
                new MelbelixApp().Initialize();
                TypeCatalog.Unregister("wc", "WC_PAN");
            }
        }

        [Fact]
        public void CcLibImport_routes_a_dxf_library_by_block_name_remembers_it_and_CcLibReport_lists_the_routes()
        {
            string home = Path.Combine(Path.GetTempPath(), "fentalix-lib-" + Guid.NewGuid().ToString("N"));
            string lib = Path.Combine(home, "furniture.dxf");
            Directory.CreateDirectory(home);
            File.WriteAllText(lib, Library(("SOFA_3S", 2100, 900), ("NORTH_ARROW", 300, 300)));
            string prior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                string said = Cad.Run("CCLIBIMPORT", "File", lib, "CCLIBREPORT");

                Assert.Contains("Imported: 1 routed, 1 skipped (of 2 blocks).", said);
                Assert.Contains("  sofa (1): SOFA_3S", said);
                Assert.Contains("— skipped 1: north mark / annotation", said);
                Assert.Contains("Library remembered", said);
                Assert.Equal(lib, File.ReadAllText(Path.Combine(home, "FentaLix", "preset-library.txt")).Trim());
                Assert.Contains("Would import: 1 routed, 0 skipped (of 1 blocks).", said);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", prior);
                TypeCatalog.Unregister("sofa", "SOFA_3S");
                Directory.Delete(home, true);
            }
        }

        /// <summary>An ASCII DXF whose BLOCKS section holds each named rectangle outline.</summary>
        static string Library(params (string name, double w, double d)[] blocks)
        {
            var s = new System.Text.StringBuilder("0\nSECTION\n2\nBLOCKS\n");
            foreach (var (name, w, d) in blocks)
            {
                s.Append($"0\nBLOCK\n8\n0\n2\n{name}\n70\n0\n10\n0\n20\n0\n30\n0\n");
                s.Append($"0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n10\n0\n20\n0\n10\n{w}\n20\n0\n10\n{w}\n20\n{d}\n10\n0\n20\n{d}\n");
                s.Append("0\nENDBLK\n8\n0\n");
            }
            return s.Append("0\nENDSEC\n0\nEOF\n").ToString();
        }
    }
}

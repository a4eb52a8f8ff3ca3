using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;

namespace FentaLix.Tests
{
    /// <summary>Reading floors, the project index, the .lsp script and the target finder.</summary>
    public class IndexTests : IDisposable
    {
        /// <summary>
        /// Set by each test that makes a folder, so Dispose knows what to remove.
        /// </summary>
        string dir;

        /// <summary>
        /// The recursive delete removes the floor files, index, scripts and backups a test leaves
        /// behind.
        /// </summary>
        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        /// <summary>host.dwg with floors Ground and First 40 m apart: a wall on Ground, an L-shaped wall with a door on First.</summary>
        string Tower()
        {
            // A GUID-named folder keeps the project files of separate runs apart.
            dir = Path.Combine(Path.GetTempPath(), "fentalix-index-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Saving first gives the host drawing a file name and folder before the project is
            // scaffolded.
            Cad.Run("SAVEAS " + Path.Combine(dir, "host.dwg"));
            ProjectScaffold.Run("Tower", 2, "Ground,First", 3000, 0, 0, 40000);
            // The first wall lies over Ground at x 0..5000. The L-shaped wall and its door lie
            // over First, 40000 along x.
            Cad.Type("CCWALL", "0,0", "5000,0", "", "CCWALL", "40000,0", "46000,0", "46000,4000", "", "CCDOOR", "42000,0", "", "");
            return dir;
        }

        [Fact]
        public void CcFloorRead_summarises_a_floor_file_and_refuses_an_unknown_floor()
        {
            Tower();

            string said = Cad.Type("CCFLOORREAD", "First", "CCFLOORREAD", "L7");

            Assert.Contains("FLOOR First (level 1) — file Tower-L1.dwg", said);
            // The L wall measures 6000 + 4000 = 10.0 m along its centreline.
            Assert.Contains("walls: 1 (1x EXT-WALLS 200mm), total 10.0m", said);
            Assert.Contains("openings: 1 door(s)", said);
            Assert.Contains("(read from Tower-L1.dwg directly", said);
            // An unknown floor name is refused and the available floors are listed with their
            // indexes.
            Assert.Contains("no floor matches 'L7' — floors: [0] Ground, [1] First", said);
        }

        [Fact]
        public void CcIndex_writes_the_index_beside_the_host_and_CcIndexQ_filters_by_level_and_type()
        {
            string dir = Tower();

            string said = Cad.Type("CCINDEX", "", "CCINDEX", "Status", "CCINDEXQ", "level=1 type=wall");

            // Three objects: the two walls and the door.
            Assert.Contains("CCINDEX: 3 object(s) across the project — 3 file(s) scanned", said);
            Assert.True(File.Exists(Path.Combine(dir, "host.ccindex.json")));
            Assert.Contains("CCINDEX status: 3 object(s) in the index.\n  All project files fresh", said);
            Assert.Contains("CCINDEXQ: 1 match(es):\n  [wall/EXT-WALLS] L1 Tower-L1.dwg", said);
            // the door is on First only
            Assert.Contains("CCINDEXQ: no matches.", Cad.Type("CCINDEXQ", "level=0 type=door"));
            // The plural "doors" matches the door type as well.
            Assert.Contains("[door/", Cad.Type("CCINDEXQ", "level=1 type=doors"));
        }

        [Fact]
        public void An_index_update_rescans_the_floor_file_that_changed_and_the_host_edited_in_session()
        {
            string dir = Tower();
            // Builds the baseline that the status check below compares against.
            Cad.Type("CCINDEX", "");
            // a drawing outside the project, edited in the same session, is none of its business
            Cad.Type("NEW", "SAVEAS " + Path.Combine(dir, "other.dwg"), "CCWALL", "0,0", "1000,0", "", "SWITCH " + Path.Combine(dir, "host.dwg"));
            // a wall over Ground goes into its file; one far from both floors stays in the host
            Cad.Type("CCWALL", "2000,0", "2000,3000", "", "CCWALL", "20000,20000", "25000,20000", "");

            string status = Cad.Type("CCINDEX", "Status");
            string update = Cad.Type("CCINDEX", "Update");

            // Only Ground's file and the host are stale. First was not touched, and other.dwg lies
            // outside the project.
            Assert.Contains("2 file(s) STALE", status);
            Assert.Contains("Tower-L0.dwg — changed on disk", status);
            Assert.Contains("host.dwg — ", status);
            Assert.DoesNotContain("Tower-L1.dwg", status);
            Assert.DoesNotContain("other.dwg", status);
            // Five objects: the three already indexed plus the two new walls. Only the two stale
            // files are rescanned.
            Assert.Contains("5 object(s) across the project — 2 file(s) scanned", update);
            // A plain run straight after the update finds nothing stale.
            Assert.Contains("CCINDEX: up to date — 5 object(s) indexed.", Cad.Type("CCINDEX", ""));
        }

        [Fact]
        public void CcLsp_writes_the_floor_script_and_prints_its_regions()
        {
            string dir = Tower();

            string said = Cad.Type("CCLSP", "First");

            string lsp = Path.Combine(dir, "Tower-L1.lsp");
            // Only one of the three regions is editable; derived ones, such as the opening symbol
            // lines, are listed too.
            Assert.Contains("Tower-L1.lsp: 3 region(s), 1 editable (FILE coordinates):", said);
            Assert.Contains("[derived-opsym] lines ", said);
            Assert.Contains("Written to " + lsp, said);
            string text = File.ReadAllText(lsp);
            // The script is in floor-file coordinates: the wall drawn from 40000,0 on the host
            // appears here starting at 0,0.
            Assert.Contains("(0 . \"LWPOLYLINE\") (8 . \"CENTERLINE\") (70 . 0) (10 0 0) (10 6000 0) (10 6000 4000) (-3 (\"MELBELIX_WALL\" (1000 . \"AXIS\")", text);
        }

        [Fact]
        public void A_region_edit_remakes_only_its_object_and_leaves_the_other_regions_lines_as_they_were()
        {
            dir = Path.Combine(Path.GetTempPath(), "fentalix-lsp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // One wall, plus a line and an arc that are not walls, gives the other regions whose
            // text must stay unchanged.
            Cad.Run("SAVEAS " + Path.Combine(dir, "plan.dwg"), "CCWALL", "0,0", "5000,0", "5000,4000", "");
            Cad.Write(tr =>
            {
                Txn.AppendToModelSpace(tr, Cad.Db, new Line(new Point3d(0, 6000, 0), new Point3d(3000, 6000, 0)));
                Txn.AppendToModelSpace(tr, Cad.Db, new Arc(new Point3d(8000, 3000, 0), 500, 0, 1.5));
            });
            // Snapshot of every region's body and line span, taken before the edit.
            var before = LspEditor.ExportFor(new FloorTarget(), Cad.Db.Filename);
            var wall = before.Blocks.Single(b => b.Id.StartsWith("wall-"));
            Guid wallId = WallTests.Masters().Single().Id;

            // The edit moves the wall's last vertex from 5000,4000 to 5000,6000.
            string done = LspEditor.Apply("", wall.Id, "<<<<<<< SEARCH\n(10 5000 4000)\n=======\n(10 5000 6000)\n>>>>>>> REPLACE");

            Assert.StartsWith($"applied 1 edit(s) to [{wall.Id}] in plan.lsp: 1 entity(ies) replaced by 1", done);
            var after = LspEditor.ExportFor(new FloorTarget(), Cad.Db.Filename);
            // The same region ids, in the same order, after the rewrite.
            Assert.Equal(before.Blocks.Select(b => b.Id), after.Blocks.Select(b => b.Id));
            foreach (var b in before.Blocks.Where(b => b != wall))
                Assert.Equal((b.BodyText, b.StartLine, b.EndLine), (after.Find(b.Id).BodyText, after.Find(b.Id).StartLine, after.Find(b.Id).EndLine));
            // the remade polyline is still the same wall, and its faces follow it
            var master = WallTests.Masters().Single();
            // The Guid is unchanged, so the remade polyline is still the same wall.
            Assert.Equal((wallId, new Point3d(5000, 6000, 0)), (master.Id, master.Centerline.Last()));
            Assert.Contains(WallTests.Faces(), f => f.EndsWith(",6000"));
            // The edit leaves a .ccbak copy of the drawing beside it.
            Assert.True(File.Exists(Path.Combine(dir, "plan.dwg.ccbak")));
            // Derived regions refuse edits with an exception.
            var ex = Assert.Throws<InvalidOperationException>(() => LspEditor.Apply("", "derived-face", "<<<<<<< SEARCH\n;;\n=======\n\n>>>>>>> REPLACE"));
            Assert.Contains("is READ-ONLY", ex.Message);
        }

        [Fact]
        public void CcFind_highlights_the_resolved_targets_and_asks_which_when_a_request_fits_two()
        {
            Tower();
            // Transients are counted before and after, so only this command's highlights are
            // measured.
            var tm = TransientManager.CurrentTransientManager;

            string corners = Cad.Type("CCFIND", "every corner of the first floor");
            int shown = tm.Transients.Count;
            string cleared = Cad.Type("CCFINDCLEAR");

            // The L wall's bend at 46000,0 is the only corner on First.
            Assert.Contains("corner   (46000,0)  [2 walls meet]", corners);
            Assert.Contains("1 target(s) highlighted", corners);
            Assert.Contains("Dry-run highlight cleared.", cleared);
            // Clearing removes exactly the one highlight that the find added.
            Assert.Equal(1, shown - tm.Transients.Count);
            string which = Cad.Type("CCFIND", "delete the wall");
            // Two walls fit "the wall", so the command asks rather than choosing. Each choice is
            // listed by layer, width, length and floor.
            Assert.Contains("Which wall? [1] EXT-WALLS wall 200 len 5000 on Ground; [2] EXT-WALLS wall 200 len 10000 on First", which);
            // With two candidates, the reported confidence is 0.5.
            Assert.Contains("\"confidence\":0.5", which);
        }
    }
}

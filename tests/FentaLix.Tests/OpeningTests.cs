/*
 * Tests for doors and windows hosted on walls: placing them, editing them by their symbol's
 * handle, and moving, copying or mirroring them onto a wall. They check the stored OpeningRecord,
 * the block reference drawn for it, and the wall faces, which break around each opening and rejoin
 * when it changes or goes. Openings reloads the records in a fresh read after each command. Symbol
 * finds the drawn block by the opening id stored in its xdata. Parts counts the entities in that
 * block's definition, which differs by opening type. Face strings from WallTests.Faces read
 * "x0,y0-x1,y1". A face at y 100 is one side of a wall 200 thick on the axis y 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class OpeningTests
    {
        /// <summary>
        /// Loaded again on each call, so a test sees the state after its last command rather than a
        /// kept copy.
        /// </summary>
        static List<OpeningRecord> Openings() => Cad.Read(tr => OpeningStore.LoadAll(tr, Cad.Db));

        /// <summary>The opening's symbol as drawn: its block reference.</summary>
        static BlockReference Symbol(Guid id) => Cad.ModelSpace<BlockReference>()
            .Single(b => WallXData.TryReadSymbolId(b, out Guid g) && g == id);

        /// <summary>
        /// Counts the entities of the block definition, not of the reference. So the count reflects
        /// the geometry the opening's type drew.
        /// </summary>
        static int Parts(BlockReference b) =>
            Cad.Read(tr => ((BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Count());

        /// <summary>A 6 m wall along X with a default door at 2000.</summary>
        static OpeningRecord WallWithDoor()
        {
            // The empty answer ends the wall. The door is placed at 2000,0, and its two empty
            // answers take the default type and width.
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,0", "", "");
            return Openings().Single();
        }

        [Fact]
        public void CcDoor_saves_the_door_on_its_wall_draws_it_by_its_type_and_breaks_the_faces()
        {
            // The pick is 30 off the axis, yet the door is stored at 2000 along the wall and drawn
            // at 2000,0, so the point is taken onto the wall.
            string said = Cad.Run("CCWALL", "0,0", "6000,0", "", "CCDOOR", "2000,30", "", "");

            var door = Openings().Single();
            Assert.Contains("door placed: single-swing, width 900.", said);
            Assert.Equal(WallTests.Masters()[0].Id, door.HostId);
            Assert.Equal(2000, door.PosDist, 6);
            var sym = Symbol(door.Id);
            Assert.Equal("A-DOOR", sym.Layer);
            Assert.Equal(new Point3d(2000, 0, 0), sym.Position);
            Assert.Equal(4, Parts(sym));   // two jambs, the leaf and its swing
            // The default width is 900, centred at 2000, which breaks the face from 1550 to 2450.
            Assert.Contains("0,100-1550,100", WallTests.Faces());
            Assert.Contains("2450,100-6000,100", WallTests.Faces());
        }

        [Fact]
        public void CcWindow_takes_a_width_and_a_type_and_a_point_on_no_wall_is_refused()
        {
            // The second window's point is 3000 from the only wall, at x 0, so it is refused.
            string said = Cad.Run("CCWALL", "0,0", "0,5000", "", "CCWINDOW", "0,2500", "1500", "Sliding", "CCWINDOW", "3000,3000");

            var win = Openings().Single();
            Assert.Equal(("window", "sliding", 1500.0), (win.Family, win.TypeKey, win.Width));
            Assert.Equal("A-GLAZ", Symbol(win.Id).Layer);
            // The wall runs along Y, so the symbol is turned π/2.
            Assert.Equal(Math.PI / 2, Symbol(win.Id).Rotation, 6);
            Assert.Contains("No wall found near that point.", said);
        }

        [Fact]
        public void CcSwap_without_a_window_changes_the_type_at_the_keyword_prompt()
        {
            var door = WallWithDoor();
            // Without a window, CCSWAP asks for the type at a keyword prompt. The door's handle is
            // given as text to select it.
            string said = Cad.Type("CCSWAP", Symbol(door.Id).Handle.ToString(), "Sliding");

            Assert.Contains("Updated.", said);
            Assert.Equal("sliding", Openings().Single().TypeKey);
            // The sliding type draws 5 entities, where single-swing draws 4.
            Assert.Equal(5, Parts(Symbol(door.Id)));
        }

        [Fact]
        public void CcWidth_CcFlip_and_CcDel_edit_the_record_and_the_wall_heals()
        {
            var door = WallWithDoor();
            // A width of 1000 about 2000 opens the face from 1500 to 2500.
            Cad.Type("CCWIDTH", Symbol(door.Id).Handle.ToString(), "1000");
            Cad.Type("CCFLIP", Symbol(door.Id).Handle.ToString());
            // The flip sets the hand from the default 0 to 1.
            Assert.Equal((1000.0, 1), (Openings()[0].Width, Openings()[0].Hand));
            Assert.Contains("2500,100-6000,100", WallTests.Faces());

            string said = Cad.Type("CCDEL", Symbol(door.Id).Handle.ToString());
            Assert.Contains("Deleted & wall healed.", said);
            Assert.Empty(Openings());
            Assert.Contains("0,100-6000,100", WallTests.Faces());
        }

        [Fact]
        public void CcMoveX_CcCopyX_and_CcMirrorX_re_home_the_opening()
        {
            var door = WallWithDoor();
            // A second wall at y 3000. Moving the door to 4000,3000 puts it on that wall, 4000
            // along.
            Cad.Type("CCWALL", "0,3000", "6000,3000", "");
            Cad.Type("CCMOVEX", Symbol(door.Id).Handle.ToString(), "4000,3000");
            var moved = Openings().Single();
            Assert.Equal((WallTests.Masters()[1].Id, 4000.0), (moved.HostId, Math.Round(moved.PosDist)));

            // The copy adds a second opening. The original keeps its id and stays on the second
            // wall.
            Cad.Type("CCCOPYX", Symbol(door.Id).Handle.ToString(), "1000,0");
            Assert.Equal(2, Openings().Count);

            // Mirroring about x = 3000 takes 4000 along to 2000. The hand changes from the 1 set
            // earlier to the other value, which Hand ^ 1 equal to 0 checks.
            string said = Cad.Type("CCMIRRORX", Symbol(door.Id).Handle.ToString(), "3000,0", "3000,1");
            Assert.Contains("Mirrored & repaired.", said);
            var mirrored = Openings().Single(o => o.Id == door.Id);
            Assert.Equal((2000.0, 0), (Math.Round(mirrored.PosDist), mirrored.Hand ^ 1));
            Assert.Equal(new Point3d(2000, 3000, 0), Symbol(door.Id).Position);
        }

        [Fact]
        public void An_opening_follows_its_wall_when_the_wall_moves()
        {
            // The door sits 2000 along a wall whose axis is then moved from y 0 to y 500.
            var door = WallWithDoor();
            // a grip edit: the axis is moved 500 up in its own transaction, as AutoCAD would
            Cad.Write(tr =>
            {
                var pl = (Polyline)tr.GetObject(WallTests.Masters()[0].AxisId, OpenMode.ForWrite);
                WallBuilder.SetPath(pl, new List<Point3d> { new Point3d(0, 500, 0), new Point3d(6000, 500, 0) });
            });
            Cad.Type("");   // the host idles: the reactor heals

            // The door keeps its 2000 along the wall, now at y 500.
            Assert.Equal(new Point3d(2000, 500, 0), Symbol(door.Id).Position);
            // The face moves to 600, the axis at 500 plus half the 200 thickness, with the door's
            // gap still at 1550 to 2450.
            Assert.Contains("2450,600-6000,600", WallTests.Faces());
        }

        [Fact]
        public void CcEdit_in_a_window_changes_type_width_and_hand_in_the_dialog()
        {
            var door = WallWithDoor();
            // With a window, CCEDIT opens a form. DialogShown runs when it opens, picks the type,
            // sets the width to 1600, picks hand index 3, and confirms.
            AcStub.Session.HasWindow = true;
            AcStub.Session.DialogShown = form =>
            {
                var controls = form.Controls.Cast<System.Windows.Forms.Control>().ToList();
                var list = controls.OfType<System.Windows.Forms.ListBox>().Single();
                list.SelectedIndex = list.Items.IndexOf("Double swing");
                controls.OfType<System.Windows.Forms.TextBox>().Single().Text = "1600";
                controls.OfType<System.Windows.Forms.ComboBox>().Single().SelectedIndex = 3;
                form.DialogResult = System.Windows.Forms.DialogResult.OK;
            };
            // The finally block resets the session so later tests get command-line prompts again.
            try { Cad.Type("CCEDIT", Symbol(door.Id).Handle.ToString()); }
            finally { AcStub.Session.HasWindow = false; AcStub.Session.DialogShown = null; }

            var rec = Openings().Single();
            Assert.Equal(("double-swing", 1600.0, 3), (rec.TypeKey, rec.Width, rec.Hand));
            // A 1600 double swing about 2000 opens the face from 1200 to 2800.
            Assert.Contains("0,100-1200,100", WallTests.Faces());
        }
    }
}

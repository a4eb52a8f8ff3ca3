/*
 * Drives the stair commands end to end in a drawing: CCSTAIR from typed answers, its refusal, its
 * default placement against an exterior wall, a headless edit through the command line and a
 * windowed edit through CCSWAP. Each placed stair is checked both as the block reference on
 * A-STAIR with its inline data and as the record StairStore loads, and the two must agree. The
 * shell walls are 200 wide on their axes, so their inner faces lie 100 mm in from each axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace FentaLix.Tests
{
    public class StairTests
    {
        [Fact]
        public void CcStair_draws_a_U_stair_against_the_wall_and_stores_it()
        {
            // An 8000 x 6000 shell; the entry stands on the south wall's inner face, walking west.
            Cad.Run();
            Cad.Write(tr => WallBuilder.CreateAxis(tr, Cad.Db, new List<Point3d>
                { new(0, 0, 0), new(8000, 0, 0), new(8000, 6000, 0), new(0, 6000, 0), new(0, 0, 0) }, 200, "EXT-WALLS"));

            // The answers are height, width and shape, then the entry point and a point giving the
            // walking direction, here west along y = 100, and a blank answer.
            string said = Cad.Type("CCSTAIR", "3000", "1000", "U", "4000,100", "3000,100", "");

            Assert.Contains("stair placed: U, 17 risers x 176.5 mm, 16 treads x 267.1 mm going", said);
            Assert.Contains("profile Flight", said);
            var br = Assert.Single(Cad.ModelSpace<BlockReference>());
            Assert.Equal("A-STAIR", br.Layer);
            Assert.True(WallXData.TryReadStair(br, out var inline));
            var rec = Cad.Read(tr => Assert.Single(StairStore.LoadAll(tr, Cad.Db)));
            Assert.Equal(inline.Id, rec.Id);
            Assert.Equal(17, rec.Risers);
            // The 17 risers split 8 below the landing and 9 above it.
            Assert.Equal((8, 9), (rec.Flight1Risers, rec.Flight2Risers));
            Assert.Contains("profile Flight 8r -> Landing -> Flight 9r", said);
            // Auto side: the wall is on the walker's left, so the body goes north, into the room;
            // the first flight's axis runs half a width off the wall face.
            Assert.Equal(new Point3d(4000, 600, 0), rec.Path[0]);
            Assert.Equal(1600, rec.Path[3].Y, 6);
            // The block definition must hold more entities than the stair has treads.
            Assert.True(Cad.Read(tr => ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Count()) > 16);
        }

        [Fact]
        public void CcStair_refuses_what_the_solver_cannot_meet_with_its_reason()
        {
            // The refusal comes straight after the shape answer, with no points given and no walls
            // in the drawing.
            string said = Cad.Run("CCSTAIR", "3000", "800", "U");

            Assert.Contains("Refused: the width 800 mm is below the 900 mm minimum clear width [STAIR-01].", said);
            Assert.Empty(Cad.ModelSpace<BlockReference>());
        }

        [Fact]
        public void CcStair_with_no_corners_sets_the_default_U_in_a_corner_of_the_exterior_wall()
        {
            Cad.Run();
            Shell();

            // Blank answers take the defaults for height, width and shape and give no entry point,
            // so the command places the stair itself.
            string said = Cad.Type("CCSTAIR", "", "", "", "");

            Assert.Contains("default U stair set against the exterior wall", said);
            var rec = Cad.Read(tr => Assert.Single(StairStore.LoadAll(tr, Cad.Db)));
            Assert.Equal("U", rec.TypeKey);
            // The landing sits in the south-west corner, the flights come back east along the wall.
            Assert.All(rec.Path, p => Assert.InRange(p.X, 100, 8000));
            Assert.All(rec.Path, p => Assert.InRange(p.Y, 100, 6000));
        }

        [Fact]
        public void Editing_a_stair_headless_asks_at_the_command_line_and_rebuilds_it_in_place()
        {
            Cad.Run();
            Shell();
            Cad.Type("CCSTAIR", "3000", "1000", "Straight", "6000,100", "5000,100", "");
            var br = Assert.Single(Cad.ModelSpace<BlockReference>());

            // Height 3300, width 1100, rail None, then a blank answer; once the queue is empty the
            // source returns null.
            var input = new Queue<string>(new[] { "3300", "1100", "None", "" });
            var output = new System.Text.StringBuilder();
            AcStub.CommandLine.Source = () => input.Count > 0 ? input.Dequeue() : null;
            AcStub.CommandLine.Output = t => output.Append(t);
            StairCommands.EditStair(br.ObjectId);

            // 3300 / 17 would be 194 mm, over the 190 limit, so the solver takes 18 risers of
            // 183.3 mm with a 253.3 mm going.
            Assert.Contains("stair updated: straight, 18 risers x 183.3 mm", output.ToString());
            var rec = Cad.Read(tr => Assert.Single(StairStore.LoadAll(tr, Cad.Db)));
            Assert.Equal((3300.0, 1100.0, (int)RailMode.None), (rec.Height, rec.Width, rec.Rail));
            // The single reference keeps its ObjectId, so the edit rebuilds the existing stair
            // instead of leaving a second one.
            Assert.Equal(br.ObjectId, Assert.Single(Cad.ModelSpace<BlockReference>()).ObjectId);
            Assert.True(WallXData.TryReadStair(br, out var inline) && inline.Risers == 18);
        }

        [Fact]
        public void CcSwap_on_a_stair_in_a_window_opens_the_stair_editor_with_a_live_riser_readout()
        {
            Cad.Run();
            Shell();
            Cad.Type("CCSTAIR", "3000", "1000", "Straight", "6000,100", "5000,100", "");
            var br = Assert.Single(Cad.ModelSpace<BlockReference>());
            int side = Cad.Read(tr => StairStore.LoadAll(tr, Cad.Db))[0].Side;
            var readout = new List<string>();
            AcStub.Session.HasWindow = true;
            // Runs when the dialog opens: it reads the readout label, types 3300 into the first
            // text box and reads the label again, then ticks the only check box and accepts.
            AcStub.Session.DialogShown = form =>
            {
                var controls = form.Controls.Cast<System.Windows.Forms.Control>().ToList();
                var info = controls.OfType<System.Windows.Forms.Label>().Single(l => l.Text.StartsWith("N="));
                readout.Add(info.Text);
                controls.OfType<System.Windows.Forms.TextBox>().First().Text = "3300";
                readout.Add(info.Text);
                controls.OfType<System.Windows.Forms.CheckBox>().Single().Checked = true;
                form.DialogResult = System.Windows.Forms.DialogResult.OK;
            };
            string said;
            // The finally restores the session so later tests run with no window and no dialog
            // hook.
            try { said = Cad.Type("CCSWAP", br.Handle.ToString()); }
            finally { AcStub.Session.HasWindow = false; AcStub.Session.DialogShown = null; }

            // Only the first 13 characters, the N and R parts, are compared; the label may carry
            // more text after them.
            Assert.Equal(new[] { "N=17  R=176.5", "N=18  R=183.3" }, readout.Select(t => t.Substring(0, 13)));
            // Flipped, the flight would stand in the south wall: the site rules refuse it and the stair stays.
            Assert.Contains("runs into a wall (EXT-WALLS) — keep it clear of every wall face — the stair is unchanged", said);
            var rec = Cad.Read(tr => Assert.Single(StairStore.LoadAll(tr, Cad.Db)));
            // The refused flip leaves both the height and the side as they were, even though the
            // dialog asked for 3300.
            Assert.Equal((3000.0, side), (rec.Height, rec.Side));
            Assert.NotEqual(0, side);
        }

        /// <summary>An 8000 x 6000 shell of exterior walls.</summary>
        static void Shell() => Cad.Write(tr => WallBuilder.CreateAxis(tr, Cad.Db, new List<Point3d>
            { new(0, 0, 0), new(8000, 0, 0), new(8000, 6000, 0), new(0, 6000, 0), new(0, 0, 0) }, 200, "EXT-WALLS"));
    }
}

/*
 * Each test builds one walled room with Living, runs CCPROPOSE through Propose, then checks what
 * the command printed, the session it left and the transient ghosts it drew. The static earlier
 * set is shared by every test: Propose refills it just before CCPROPOSE, so Ghosts counts only
 * transients that the proposal added. Interactive lets the interactive pick command run, then puts
 * the host back to headless.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;

namespace FentaLix.Tests
{
    public class AdvisorTests
    {
        /// <summary>A 9 x 6 m exterior loop with its door on the south wall and the room 'Living' inside.</summary>
        static string Living() => Cad.Run("CCWALL", "0,0", "9000,0", "9000,6000", "0,6000", "0,0", "",
            "CCDOOR", "4500,0", "", "", "CCROOM", "4500,3000", "", "Living");

        /// <summary>CCPROPOSE's ghosts: the transients it adds, red stars (1) or green outlines (3).</summary>
        static List<Polyline> Ghosts(int color) =>
            TransientManager.CurrentTransientManager.Transients.OfType<Polyline>().Where(p => p.ColorIndex == color && !earlier.Contains(p)).ToList();

        /// <summary>
        /// Transients that existed before the latest CCPROPOSE. Ghosts leaves these out, so
        /// leftovers from an earlier test are never counted.
        /// </summary>
        static HashSet<object> earlier = new HashSet<object>();

        /// <summary>The plan, then CCPROPOSE on it.</summary>
        static string Propose()
        {
            Living();
            // The snapshot comes after the plan is drawn and before CCPROPOSE, so only the
            // proposal's own transients are new.
            earlier = new HashSet<object>(TransientManager.CurrentTransientManager.Transients);
            return Cad.Type("CCPROPOSE");
        }

        /// <summary>CCPROPOSEPICK with an AutoCAD window (the tests' host starts as the core console).</summary>
        static string Interactive(params string[] lines)
        {
            var headless = typeof(MelbelixApp).GetProperty(nameof(MelbelixApp.Headless));
            // The finally sets Headless back to true, the state the host starts in. That keeps
            // later tests headless even if a command throws.
            headless.SetValue(null, false);
            try { return Cad.Type(lines); }
            finally { headless.SetValue(null, true); }
        }

        [Fact]
        public void CcPropose_ranks_stair_spots_in_the_public_room_and_ghosts_each_one_with_its_outline()
        {
            string said = Propose();

            Assert.Contains("PLACEMENT PROPOSAL — stair 1000x2000 mm, 3 ranked option(s)", said);
            Assert.Contains("RECOMMENDATION — option 1 @(4500,3000) in 'Living'", said);
            Assert.Equal(3, ProposalSession.Current.Options.Count);
            Assert.DoesNotContain(Cad.ModelSpace<BlockReference>(), b => WallXData.Marker(b) == WallXData.StairMarker);
            Assert.Equal(3, Ghosts(1).Count);
            // Each outline is the footprint as it fits, closed on its first corner, round its star.
            var outline = Ghosts(3).Single(p => p.GetPoint3dAt(0).DistanceTo(new Point3d(3500, 2500, 0)) < 1);
            // The four corners plus the first corner repeated to close the loop. With the long
            // 2000 mm side along x around (4500,3000), the corners run from (3500,2500) to
            // (5500,3500). Index 2 is the corner opposite the start.
            Assert.Equal(5, outline.NumberOfVertices);
            Assert.Equal(new Point3d(5500, 3500, 0), outline.GetPoint3dAt(2));
        }

        [Fact]
        public void CcProposePick_builds_the_chosen_option_after_a_checkpoint_and_not_without_a_yes_nor_headless()
        {
            Propose();

            Assert.Contains("CCPROPOSEPICK is interactive — headless flows use the place_proposal tool.", Cad.Type("CCPROPOSEPICK"));
            // Any answer other than "Yes" at the checkpoint prompt leaves the drawing untouched,
            // so no stair is stored afterwards.
            Assert.Contains("Nothing built.", Interactive("CCPROPOSEPICK", "2", ""));
            Assert.Empty(Cad.Read(tr => StairStore.LoadAll(tr, Cad.Db)));

            string said = Interactive("CCPROPOSEPICK", "1", "Yes");

            Assert.Contains("checkpoint 'place_proposal' taken", said);
            Assert.Contains("placed option 1 (stair @(4500,3000) in 'Living'): stair placed: straight", said);
            var stair = Assert.Single(Cad.Read(tr => StairStore.LoadAll(tr, Cad.Db)));
            // The run goes along the footprint's long side, centred on the option's point.
            var axis = StairPath.Centerline(stair.Path, stair.Width, stair.Side);
            // The run is 2000 mm long at y = 3000, from 3500 to 5500, so it is centred on x =
            // 4500.
            Assert.Equal((new Point3d(3500, 3000, 0), new Point3d(5500, 3000, 0)), (axis[0], axis[axis.Count - 1]));
            Assert.Null(ProposalSession.Current);
            Assert.Empty(Ghosts(1));
            // A successful pick ends the session, so a second pick finds nothing to choose from.
            Assert.Contains("No proposal session — run CCPROPOSE first.", Interactive("CCPROPOSEPICK"));
        }

        [Fact]
        public void CcProposeClear_drops_the_session_and_its_ghosts_and_builds_nothing()
        {
            Propose();

            var ghosts = Ghosts(1).Concat(Ghosts(3)).ToList();
            string said = Cad.Type("CCPROPOSECLEAR");

            // This proves there were ghosts to remove, so the Empty checks below actually test the
            // clearing.
            Assert.NotEmpty(ghosts);
            Assert.Contains("Proposal discarded — nothing was built.", said);
            Assert.Null(ProposalSession.Current);
            Assert.Empty(Ghosts(1));
            Assert.Empty(Ghosts(3));
            Assert.Empty(Cad.Read(tr => StairStore.LoadAll(tr, Cad.Db)));
        }
    }
}

using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Draws the whole curved stair plan while picking: the committed corners
    /// plus the cursor as the next one.
    /// </summary>
    sealed class StairJig : DrawJig
    {
        public readonly List<Point3d> Corners;
        public double Going, Width;
        public int TotalTreads, Side;
        public RailMode Rail;
        public Vector3d? AlignDir;       // when set, the first leg is held to this direction
        public Point3d Cursor;
        public int Placed;               // out: how many treads fit
        /// <summary>
        /// The list is kept, not copied, so corners committed by the caller appear in the next
        /// draw; it must hold at least one point.
        /// </summary>
        public StairJig(List<Point3d> corners) { Corners = corners; Cursor = corners[corners.Count - 1]; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions();
            opts.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted;
            opts.UseBasePoint = true;
            opts.BasePoint = Corners[Corners.Count - 1];
            opts.SetMessageAndKeywords($"\nNext corner or [Side/Rail] (rail={Rail}, Enter to finish): ", "Side Rail");
            PromptPointResult r = prompts.AcquirePoint(opts);
            // Keywords and Enter also return NoChange here; this sampler gives no other handling
            // for them.
            if (r.Status != PromptStatus.OK) return SamplerStatus.NoChange;
            Point3d p = Constrain(r.Value);
            // A move under 1e-6 returns NoChange, so the plan is not rebuilt and redrawn for the
            // same point.
            if (p.DistanceTo(Cursor) < 1e-6) return SamplerStatus.NoChange;
            Cursor = p;
            return SamplerStatus.OK;
        }

        public Point3d Constrain(Point3d raw)
        {
            // Only the first leg is held: once a second corner is committed, the cursor moves
            // freely.
            if (AlignDir.HasValue && Corners.Count == 1)
            {
                Vector3d d = AlignDir.Value;
                if (d.Length > 1e-6)
                {
                    Vector3d axis = d.GetNormal();
                    // Projects the cursor onto the line through the first corner along the align
                    // direction, so the leg keeps the pick's distance along that axis.
                    return Corners[0] + axis * (raw - Corners[0]).DotProduct(axis);
                }
            }
            return raw;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            var pts = new List<Point3d>(Corners) { Cursor };
            // Placed is refreshed on every redraw and holds the count for the last cursor position
            // drawn.
            foreach (StairSeg s in StairPath.Plan(StairPath.Centerline(pts, Width, Side), Going, Width, TotalTreads, Rail, out Placed))
                draw.Geometry.WorldLine(s.A, s.B);

            // Where everything has come out: how many of the asked-for treads fit
            // along the path drawn so far.
            string msg = $"{Placed}/{TotalTreads} treads";
            // Text height is a quarter of the width, kept between 180 and 300; a width of 1000
            // gives 250.
            double h = System.Math.Max(180, System.Math.Min(Width * 0.25, 300));
            draw.Geometry.Text(Cursor + new Vector3d(h, h, 0), Vector3d.ZAxis, Vector3d.XAxis, h, 1.0, 0, msg);
            return true;
        }
    }
}

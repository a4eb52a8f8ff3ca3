using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    public partial class FurnishCommands
    {
        /// <summary>
        /// The floor-tile hatch of a furnished room: the room's boundary with each placed item's
        /// footprint left out as a hole. It carries the FURNISH marker with the room's id, so a
        /// second furnishing replaces it.
        /// </summary>
        internal static void HatchBoundary(Transaction tr, Database db, RoomRecord room, string pattern, double scale, List<PlacedItem> placed)
        {
            if (room.Boundary.Count < 3) return;
            WallXData.EnsureRegApp(tr, db);
            LayerStandards.EnsureLayer(tr, db, Hatching.Layer);
            var h = new Hatch();
            h.SetDatabaseDefaults();
            h.Layer = Hatching.Layer;
            h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
            h.PatternScale = scale;
            h.AppendLoop(HatchLoopTypes.Outermost, Loop(room.Boundary), new DoubleCollection());
            foreach (PlacedItem p in placed)
                h.AppendLoop(HatchLoopTypes.Default, Loop(PlacementGeometry.RectCorners(p.Position, p.W, p.D, p.Rotation)), new DoubleCollection());
            h.XData = WallXData.IdXData(WallXData.FurnishMarker, room.Id);
            Txn.AppendToModelSpace(tr, db, h);
            h.EvaluateHatch(true);
        }

        private static Point2dCollection Loop(IList<Point3d> pts)
        {
            var loop = new Point2dCollection();
            foreach (Point3d p in pts) loop.Add(new Point2d(p.X, p.Y));
            loop.Add(loop[0]);
            return loop;
        }
    }
}

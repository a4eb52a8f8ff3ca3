using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The cases the battery names but no part declared, and the small helpers of the layout cases.
    /// Most vision cases, the door swing, the exterior gap and the thinking blocks already exist as
    /// the checks of TestAttempts and CannedCases: the named cases run those, so each check lives once.
    /// </summary>
    internal static partial class EvalHarness
    {
        // ----------------------------------------------------------------- vision (canned replies)

        /// <summary>The canned fenced reply reads whole (every list, the bottom wall's thickness, the
        /// printed value), and replies that are not one JSON object throw instead of giving a plan.</summary>
        private static string VisionCannedReplyParses()
        {
            var p = ImagePlan.Parse(ImageSample.Json);
            bool whole = p.Walls.Count == 6 && p.Walls[2].ThickPx == 20 && p.Openings.Count == 2
                && p.Openings[0].Kind == "door" && p.Openings[0].WidthPx == 90 && p.Columns.Count == 1
                && p.Labels.Count == 2 && p.Dims.Count == 1 && p.Dims[0].ValueMm == 10000
                && p.Furniture.Count == 1 && p.Furniture[0].Role == "bed-double";
            if (!whole)
                return $"walls={p.Walls.Count} openings={p.Openings.Count} columns={p.Columns.Count} " +
                       $"labels={p.Labels.Count} dims={p.Dims.Count} furniture={p.Furniture.Count}";
            foreach (string garbage in new[] { "", "I could not read this plan, sorry.", "[1, 2, 3]", "{walls: nope}" })
            {
                try { ImagePlan.Parse(garbage); }
                catch (Exception) { continue; }
                return $"garbage '{garbage}' parsed as a plan (must fail closed)";
            }
            return null;
        }

        private static string VisionTruncatedReplyFailsClosed() => new TestAttempts().TruncatedJsonFailsClosed();
        private static string VisionCornersSnapOntoWalls() => new TestAttempts().WallExtentSnapsCornerGaps();
        private static string VisionCoverageNamesOutsideLabels() => new TestAttempts().CoverageVerificationAccountsEveryRoomAndDoor();
        private static string VisionFootprintCorrectsPoisonedScale() => new TestAttempts().DimensionsVerifyScaleIncludingOutliers();
        private static string VisionWobblyWallsSquared() => new TestAttempts().WallsSquaredToAxesButDiagonalsKept();
        private static string VisionCannedPlanClassified() => new TestAttempts().RectifierYieldsFiveClosedRooms();
        private static string VisionContradictingDimFlagged() => new TestAttempts().DimensionMismatchSurfaces();
        private static string VisionScaleIsMedianOfDims() => new TestAttempts().ScaleFromDimsMedian();
        private static string VisionSkewedPlanSquared() => new TestAttempts().WallPolishPrefersDimsOnPerimeter();
        private static string VisionRoomBoxesParse() => new TestAttempts().RoomsAndSizePairsParse();
        private static string VisionMissedWallDraftedFromBox() => new TestAttempts().CheckerDraftsCoreWall();
        private static string VisionBoxEdgesSnapToWalls() => new TestAttempts().CheckerSnapsInsteadOfDuplicating();
        private static string VisionUnappliableSizeFlagged() => new CannedCases().RoomSizeMismatch();
        private static string VisionUnderTracedRoomsRecovered() => new CannedCases().RoomBoxPartition();
        private static string DoorSwingOpensIntoRoom() => new CannedCases().DoorSwingSides();
        private static string SingleLineExteriorGapIsWindow() => new CannedCases().ExteriorGapWindow();
        private static string ThinkingBlocksSurviveStream() => new CannedCases().ThinkingBlocksPreserved();

        // ----------------------------------------------------------------- layout case helpers

        /// <summary>The named room's bounding box in the plan.</summary>
        private static (double xMin, double xMax, double yMin, double yMax) RoomBounds(LayoutPlan plan, string room)
        {
            var b = plan.Rooms.First(x => x.Name == room).Boundary;
            return (b.Min(q => q.X), b.Max(q => q.X), b.Min(q => q.Y), b.Max(q => q.Y));
        }

        /// <summary>How many pieces of the role the plan puts in the named room.</summary>
        private static int Count(LayoutPlan plan, string room, string role) =>
            plan.Furniture.Count(f => f.Room == room && f.Role == role);

        private static double W(LayoutRoom rm) => rm.Boundary.Max(q => q.X) - rm.Boundary.Min(q => q.X);
        private static double H(LayoutRoom rm) => BoundaryYSpan(rm);
        private static bool OnGrid(double v) => IsOnHalfMetreGrid(v);
        private static LayerDef LayerSpec(string name) => LayerStandards.FindDef(name);

        /// <summary>How far the point lies off the polyline.</summary>
        private static double PointToPath(List<Point3d> path, Point3d p)
        {
            WallBuilder.ClosestAlong(path, p, out _, out double d);
            return d;
        }

        /// <summary>Everything the plan places, in order, to 0.01 mm: two plans with one signature are the same plan.</summary>
        private static string Sig(LayoutPlan plan)
        {
            string P(Point3d q) => q.X.ToString("0.##", CultureInfo.InvariantCulture) + "," + q.Y.ToString("0.##", CultureInfo.InvariantCulture);
            var parts = new List<string>();
            parts.AddRange(plan.Walls.Select(w => $"W {w.Role} {w.WidthMm} " + string.Join(" ", w.Path.Select(P))));
            parts.AddRange(plan.Rooms.Select(x => $"R {x.Name} {x.Type} " + string.Join(" ", x.Boundary.Select(P))));
            parts.AddRange(plan.Openings.Select(o => $"O {o.Family} {o.TypeKey} {o.WidthMm} {P(o.Center)} {o.HostWall}"));
            parts.AddRange(plan.Furniture.Select(f => $"F {f.Role} {f.Room} {P(f.Center)} {f.Rotation:0.####}"));
            return string.Join("\n", parts);
        }

        /// <summary>A free-standing piece of the role, w wide and d deep, centred at (x, y).</summary>
        private static void AddFur(FloorModel m, string role, double x, double y, double w, double d) =>
            m.Components.Add(new ComponentInfo { Id = Guid.NewGuid(), Family = role, TypeKey = role,
                Position = new Point3d(x, y, 0), W = w, D = d });

        // ----------------------------------------------------------------- field fixes (drawing)

        /// <summary>Field reports that need a drawing: a wall goes only when named (and takes its doors
        /// with it), and detect_rooms makes each enclosed loop a room once.</summary>
        private static void FieldFixCases(Result r)
        {
            Case(r, "field: delete_objects takes a wall only when kind=wall names it; its hosted door goes with it", () =>
            {
                var fx = new HostedDoorFixture();
                WallReactor.Suspend();
                try { Txn.Run((tr, db) => fx.Build(tr, db)); }
                finally { WallReactor.Resume(); }
                if (!fx.InteriorWallExists() || fx.HostedOpeningCount() != 1)
                    return $"fixture: wall={fx.InteriorWallExists()} hosted={fx.HostedOpeningCount()}";
                // A point on the interior wall, 1000 from the door: "any" must leave the wall alone.
                JsonArray At() => new JsonArray(new JsonArray(193600, 1000));
                string any = ToolRegistry.Execute("delete_objects", new JsonObject { ["points"] = At() });
                bool kept = HasWallMaster(fx.InteriorWallId) && fx.HostedOpeningCount() == 1;
                string named = ToolRegistry.Execute("delete_objects", new JsonObject { ["points"] = At(), ["kind"] = "wall" });
                bool gone = !fx.InteriorWallExists() && fx.HostedOpeningCount() == 0;
                // The exterior loop the interior wall met stays.
                bool ringKept = Txn.Run((tr, db) => WallBuilder.EnumerateMasters(tr, db)
                    .Any(w => w.Centerline.Count >= 4 && w.Centerline.All(p => p.X > 190000 && p.X < 197000)));
                return Expect(kept && gone && ringKept && named.StartsWith("deleted") && named.Contains("door"),
                    $"keptByAny={kept} goneByWall={gone} ring={ringKept} any='{Trunc(any)}' wall='{Trunc(named)}'");
            });

            Case(r, "field: detect_rooms makes each enclosed loop a room once — a second run adds none", () =>
            {
                // Two bays, 159500 .. 162500 split at 161000, clear of every other plan of the battery.
                WallReactor.Suspend();
                try
                {
                    Txn.Run((tr, db) =>
                    {
                        WallBuilder.CreateAxis(tr, db, new List<Point3d>
                        {
                            new Point3d(159500, 0, 0), new Point3d(162500, 0, 0), new Point3d(162500, 3000, 0),
                            new Point3d(159500, 3000, 0), new Point3d(159500, 0, 0)
                        }, 200, "EXT-WALLS", false);
                        WallBuilder.CreateAxis(tr, db, new List<Point3d>
                        {
                            new Point3d(161000, 0, 0), new Point3d(161000, 3000, 0)
                        }, 150, "INT-WALLS", false);
                        WallHealer.HealAll(tr, db, null);
                    });
                }
                finally { WallReactor.Resume(); }
                int bandBefore = CountRoomsIn159To163mBand();
                string first = ToolRegistry.Execute("detect_rooms", new JsonObject());
                int band = CountRoomsIn159To163mBand(), far = CountRoomsBeyond139m();
                string second = ToolRegistry.Execute("detect_rooms", new JsonObject());
                return Expect(bandBefore == 0 && band == 2 && CountRoomsIn159To163mBand() == 2 && CountRoomsBeyond139m() == far,
                    $"band {bandBefore} -> {band} -> {CountRoomsIn159To163mBand()}, beyond 139 m {far} -> {CountRoomsBeyond139m()}: " +
                    $"first='{Trunc(first)}' second='{Trunc(second)}'");
            });
        }
    }
}

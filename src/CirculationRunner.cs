/*
 * Runs the circulation analysis on floors read from the open drawing and joins each report into
 * one text block. Run loads the rules list, picks floors inside one transaction, and analyses each
 * floor. It shifts each floor's fail points by that floor's Shift offset and, after the
 * transaction, previews all of them together. CirculationCommands exposes this as CCCIRC and adds
 * CCCIRCTEST, which analyses built-in sample plans with the default rules and shows no preview.
 * CirculationSample builds those plans in millimetres from helpers that add walls, rectangular
 * rooms and doors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // CCCIRC / the circulation_analyzer action's host path: loads
    // the rules KB, analyzes every `visible` footprint relative to its
    // own local outside, and previews every plan's fail points.
    internal static class CirculationRunner
    {
        internal static string Run(string floorSpec)
        {
            System.Collections.Generic.List<KbRule> kb;
            // If the rules file cannot be loaded, an empty list is used, so Analyze applies its
            // built-in thresholds and no violation carries a rule tag.
            try { string w; kb = RulesKb.LoadFrom(RulesKb.KbPath(), out w); }
            catch { kb = new System.Collections.Generic.List<KbRule>(); }
            var sb = new StringBuilder();
            var highlight = new List<Point3d>();
            // All drawing reads happen inside Txn.Run; highlight is filled there and shown only
            // after the transaction ends.
            Txn.Run((tr, db) =>
            {
                List<FloorTarget> floors;
                // When a spec is given but the drawing has no floors, the spec is ignored and one
                // default FloorTarget is analysed.
                if (!string.IsNullOrWhiteSpace(floorSpec)
                    && FloorReader.All(tr, db).Count == 0)
                    floors = new List<FloorTarget> { new FloorTarget() };
                else if (!string.IsNullOrWhiteSpace(floorSpec))
                {
                    string err;
                    var one = FloorReader.Resolve(tr, db, floorSpec, out err);
                    // This return leaves only the lambda: sb holds the error, highlight stays
                    // empty, and Run returns the message.
                    if (one == null) { sb.Append("error: ").Append(err); return; }
                    floors = new List<FloorTarget> { one };
                }
                else
                {
                    floors = FloorReader.All(tr, db);
                    // An empty floor list still yields one default target, so the no-spec path
                    // always analyses something.
                    if (floors.Count == 0)
                        floors.Add(new FloorTarget());
                }
                // multi-storey (mirrors the engine):
                // analyze EVERY selected floor, then require a reachable
                // stair on each — floors stack vertically through stairs.
                int reachableStairs = 0;
                foreach (var target in floors)
                {
                    var m = FloorReader.Read(tr, db, target);
                    var rep = Circulation.Analyze(m, kb);
                    // Only floors whose stair exists and is reachable are counted; a stair whose
                    // reachability is unknown is not counted.
                    if (rep.StairPresent && rep.StairReachable) reachableStairs++;
                    sb.AppendLine(rep.Summary());
                    // Fail points are in floor-local coordinates; adding Shift places them where
                    // that floor sits in the drawing.
                    highlight.AddRange(rep.FailPoints.Select(
                        pp => pp + target.Shift));
                }
                // Single-floor runs get no vertical-link line.
                if (floors.Count > 1)
                {
                    sb.AppendLine(string.Format(
                        "VERTICAL LINK: {0}/{1} floor(s) have a ",
                        reachableStairs, floors.Count)
                        + "reachable stair — in a multi-storey building every "
                        + "floor needs one, stacked vertically [STAIR-06].");
                }
            });
            if (highlight.Count > 0)
            {
                // Preview errors are swallowed, so the text report is still returned.
                try { DryRunHighlight.Show(highlight, 5000); } catch { }
            }
            // TrimEnd drops the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    public class CirculationCommands
    {
        /// <summary>CCCIRC: analyzes the plan's circulation, lists
        /// the rule violations and highlights the fail points.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CCCIRC")]
        public void CcCirc()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .DocumentManager.MdiActiveDocument.Editor;
            // An empty spec takes the path that analyses all floors in the drawing.
            string report = CirculationRunner.Run("");
            ed.WriteMessage("\n" + report + "\n");
        }

        /// <summary>CCCIRCTEST sample runs: one plan version
        /// per scenario (healthy / blocked / through-room / narrow / dead-end).</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CCCIRCTEST")]
        public void CcCircTest()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .DocumentManager.MdiActiveDocument.Editor;
            // The default rules are parsed here instead of loaded from the rules file, so these
            // results do not depend on that file.
            var kb = RulesKb.Parse(RulesKb.DefaultJson());
            // Example expectations: Blocked leaves Bedroom 2 with no door, so it is reported as
            // unreachable with no door on its boundary.
            var cases = new (string Name, FloorModel M)[]
            {
                ("2BHK (healthy)", CirculationSample.TwoBhk()),
                ("2BHK, bedroom 2 blocked",
                    CirculationSample.Blocked()),
                ("2BHK, bedroom 1 only via bedroom 2",
                    CirculationSample.ThroughRoom()),
                ("linear plan, 800mm corridor",
                    CirculationSample.NarrowCorridor()),
                ("linear plan, dead-end corridor",
                    CirculationSample.DeadEnd()),
            };
            foreach (var c in cases)
            {
                ed.WriteMessage("\n==== " + c.Name + " ====\n");
                ed.WriteMessage(Circulation.Analyze(c.M, kb).Summary() + "\n");
            }
        }
    }

    // ============================================================
    // Sample plan versions for CCCIRCTEST, each scenario encoded as
    // a FloorModel (coordinates in mm).
    // ============================================================
    internal static class CirculationSample
    {
        // 9000 x 6000 mm plan:
        //   Living(1)  x:0-4000   y:0-6000
        //   Hall(2)    x:4000-9000 y:0-3000
        //   Bed1(3)    x:4000-5500 y:3000-6000
        //   Toilet(4)  x:5500-6500 y:3000-6000
        //   Bed2(5)    x:6500-9000 y:3000-6000
        internal static FloorModel TwoBhk() => Build(false, false);
        /// <summary>
        /// Blocked omits the hall door to Bedroom 2. ThroughRoom omits the hall door to Bedroom 1
        /// and adds a Bedroom 2–Toilet door.
        /// </summary>
        internal static FloorModel Blocked() => Build(true, false);
        internal static FloorModel ThroughRoom() => Build(false, true);
        internal static FloorModel NarrowCorridor() => Linear(false);
        internal static FloorModel DeadEnd() => Linear(true);

        static FloorModel Build(bool blockBedroom2, bool throughRoom)
        {
            // Rooms are inset 100 mm from wall centerlines, which is half the 200 mm wall width,
            // so door probes 250 mm out land inside rooms.
            var m = new FloorModel();
            // exterior walls 9000 x 6000
            Guid w1 = Wall(m, 0,0, 9000,0, "EXT-WALLS");
            Wall(m, 9000,0, 9000,6000, "EXT-WALLS");
            Wall(m, 9000,6000, 0,6000, "EXT-WALLS");
            Wall(m, 0,6000, 0,0, "EXT-WALLS");
            // interior walls: living/hall, hall/bedrooms, bed1/toilet, toilet/bed2
            Guid w2 = Wall(m, 4000,0, 4000,6000, "INT-WALLS");
            Guid w3 = Wall(m, 4000,3000, 9000,3000, "INT-WALLS");
            Guid w4 = Wall(m, 5500,3000, 5500,6000, "INT-WALLS");
            Guid w5 = Wall(m, 6500,3000, 6500,6000, "INT-WALLS");
            // rooms
            Room(m, "Living", "living", 100,100, 3900,5900);
            Room(m, "Hall", "corridor", 4100,100, 8900,2900);
            Room(m, "Bedroom 1", "bedroom", 4100,3100, 5400,5900);
            Room(m, "Toilet", "toilet", 5600,3100, 6400,5900);
            Room(m, "Bedroom 2", "master-bed", 6600,3100, 8900,5900);
            // doors
            Door(m, w1, 2000,0, 1000);          // main entrance
            Door(m, w2, 4000,1500, 1000);       // living<->hall
            if (!throughRoom) Door(m, w3, 4700,3000, 900); // hall<->bed1
            if (!blockBedroom2) Door(m, w3, 7700,3000, 900); // hall<->bed2
            Door(m, w4, 5500,4500, 750);        // bed1<->toilet
            if (throughRoom) Door(m, w5, 6500,4500, 750);  // bed2<->toilet
            // stair in the living room
            m.Stairs.Add(new StairInfo
            {
                Id = Guid.NewGuid(), TypeKey = "straight", Width = 1000,
                Height = 3000, Risers = 20, Riser = 150, Going = 250, Flights = 1,
                Path = new List<Point3d> { new Point3d(2000,3800,0),
                                           new Point3d(2000,5200,0) },
                Centroid = new Point3d(2000,4500,0),
                RunDir = Vector3d.YAxis,
            });
            return m;
        }

        /// <summary>
        /// NarrowCorridor gives an 800 mm Passage, below 900, so it is flagged and caps Room B's
        /// route. DeadEnd drops the Passage–Room B door, so Room B is unreachable and the Passage
        /// is a dead end.
        /// </summary>
        static FloorModel Linear(bool deadEnd)
        {
            var m = new FloorModel();
            Wall(m, 0,0, 9000,0, "EXT-WALLS");
            Wall(m, 9000,0, 9000,3000, "EXT-WALLS");
            Wall(m, 9000,3000, 0,3000, "EXT-WALLS");
            // w1 is the west wall, running (0,3000) to (0,0); its normal is +X, so the door at
            // (0,500) probes into Room A and out to the exterior.
            Guid w1 = Wall(m, 0,3000, 0,0, "EXT-WALLS");
            Guid w2 = Wall(m, 3000,0, 3000,3000, "INT-WALLS");
            Guid w3 = Wall(m, 6000,0, 6000,3000, "INT-WALLS");
            Room(m, "Room A", "living", 100,100, 2900,2900);
            Room(m, "Passage", "corridor", 3100,100, 5900,900);
            Room(m, "Room B", "bedroom", 6100,100, 8900,2900);
            Door(m, w1, 0,500, 900);
            Door(m, w2, 3000,500, 900);
            if (!deadEnd) Door(m, w3, 6000,500, 900);
            return m;
        }

        internal static Guid Wall(FloorModel m, double x1, double y1,
            double x2, double y2, string role)
        {
            // Every sample wall is 200 mm thick, and its role prefix decides whether a probe
            // beyond it counts as outside.
            var w = new WallInfo { Id = Guid.NewGuid(), Role = role, Width = 200,
                Centerline = { new Point3d(x1, y1, 0), new Point3d(x2, y2, 0) } };
            m.Walls.Add(w);
            return w.Id;
        }

        internal static void Room(FloorModel m, string name, string type,
            double minX, double minY, double maxX, double maxY)
        {
            var b = new List<Point3d> { new Point3d(minX, minY, 0),
                new Point3d(maxX, minY, 0), new Point3d(maxX, maxY, 0),
                new Point3d(minX, maxY, 0) };
            // Dividing by 1e6 converts the area in square millimetres to square metres.
            m.Rooms.Add(new RoomInfo { Id = Guid.NewGuid(), Name = name, Type = type,
                AreaM2 = RoomGeometry.Area(b) / 1e6, Boundary = b,
                Centroid = RoomGeometry.Centroid(b) });
        }

        internal static void Door(FloorModel m, Guid wallId, double x, double y,
            double width)
        {
            // The "door" family is what makes Build turn this opening into an edge.
            m.Openings.Add(new OpeningInfo { Id = Guid.NewGuid(), Family = "door",
                TypeKey = "single-swing", Width = width, WallId = wallId,
                Center = new Point3d(x, y, 0) });
        }
    }
}

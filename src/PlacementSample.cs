/*
 * Builds small in-memory FloorModels for the CCPLACETEST cases, mostly on top of
 * CirculationSample's TwoBhk layout and its Wall, Room and Door helpers. Each method returns a
 * fresh model, so cases do not share state. Coordinates are in millimetres in the floor's local
 * plane with Z 0. FindWall and Window add openings to walls already in a model by matching their
 * endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Arx = Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    // Synthetic FloorModels for the placement/clearance harnesses — no drawing,
    // same pattern as CirculationSample.
    internal static class PlacementSample
    {
        // TwoBhk plus two windows (north wall and west wall) for the
        // window scoring case.
        internal static FloorModel WithWindows()
        {
            var m = CirculationSample.TwoBhk();
            // These lookups assume TwoBhk has a north wall from (0,6000) to (9000,6000) and a west
            // wall along x=0; FindWall throws if either is missing.
            var northId = FindWall(m, 0, 6000, 9000, 6000);
            // The window center at x=7700 matches the scoring candidate (7700,5300) in
            // CcPlaceTest, 700 south of this wall.
            Window(m, northId, 7700, 6000, 1200);
            var westId = FindWall(m, 0, 0, 0, 6000);
            Window(m, westId, 0, 3000, 1200);
            return m;
        }

        // Kitchen fed through a toilet, dining 6m from it.
        internal static FloorModel BadKitchen()
        {
            var m = new FloorModel();
            // A 9000x6000 shell split by interior walls at x=3000 and x=6000, with the left bay
            // split at y=4000. Rooms are inset 100 from the wall lines.
            var ext = CirculationSample.Wall(m, 0, 0, 9000, 0, "EXT-WALLS");
            CirculationSample.Wall(m, 9000, 0, 9000, 6000, "EXT-WALLS");
            CirculationSample.Wall(m, 9000, 6000, 0, 6000, "EXT-WALLS");
            CirculationSample.Wall(m, 0, 6000, 0, 0, "EXT-WALLS");
            var w1 = CirculationSample.Wall(m, 3000, 0, 3000, 6000, "INT-WALLS");
            var w2 = CirculationSample.Wall(m, 6000, 0, 6000, 6000, "INT-WALLS");
            var w3 = CirculationSample.Wall(m, 0, 4000, 3000, 4000, "INT-WALLS");
            CirculationSample.Room(m, "Kitchen", "kitchen", 100, 100, 2900, 3900);
            CirculationSample.Room(m, "Toilet", "toilet", 100, 4100, 2900, 5900);
            CirculationSample.Room(m, "Living", "living", 3100, 100, 5900, 5900);
            CirculationSample.Room(m, "Dining", "dining", 6100, 100, 8900, 5900);
            CirculationSample.Door(m, ext, 4500, 0, 1000);   // living has the public door
            CirculationSample.Door(m, w1, 3000, 2000, 900);  // kitchen | living
            CirculationSample.Door(m, w2, 6000, 2000, 900);  // living | dining
            // This door is the kitchen's only link besides living, giving the adjacency check its
            // toilet-to-kitchen case.
            CirculationSample.Door(m, w3, 1500, 4000, 750);  // kitchen | toilet
            return m;
        }

        // A 1m-deep store — a 900 door can't swing.
        internal static FloorModel SwingBlocked()
        {
            var m = new FloorModel();
            var ext = CirculationSample.Wall(m, 0, 0, 3000, 0, "EXT-WALLS");
            CirculationSample.Wall(m, 3000, 0, 3000, 1000, "EXT-WALLS");
            CirculationSample.Wall(m, 3000, 1000, 0, 1000, "EXT-WALLS");
            CirculationSample.Wall(m, 0, 1000, 0, 0, "EXT-WALLS");
            // Room interior is 2800x800, less than the 900 door width it must swing into.
            CirculationSample.Room(m, "Store", "store", 100, 100, 2900, 900);
            CirculationSample.Door(m, ext, 1500, 0, 900);
            return m;
        }

        // Two walls 500mm apart — a sliver between them.
        internal static FloorModel SliverWalls()
        {
            var m = new FloorModel();
            // No rooms or doors, only the two parallel walls; ParallelGap measures 500 between
            // them.
            CirculationSample.Wall(m, 0, 0, 4000, 0, "INT-WALLS");
            CirculationSample.Wall(m, 0, 500, 4000, 500, "INT-WALLS");
            return m;
        }

        // Two sofas overlapping in plan.
        internal static FloorModel FurnitureClash()
        {
            var m = CirculationSample.TwoBhk();
            // Both sofas use x 2000 and rotation 0, so their centers differ only by 1300 in y.
            m.Components.Add(Sofa(2000, 2000));
            m.Components.Add(Sofa(2000, 3300));
            return m;
        }

        // TwoBhk with a site boundary around the building.
        internal static FloorModel WithSite()
        {
            var m = CirculationSample.TwoBhk();
            // The rectangle spans -1000..11000 by -2000..8000, leaving 1000 beyond the west wall
            // at x=0 and 2000 beyond the other three sides of the 9000x6000 footprint.
            m.SiteBoundary = new System.Collections.Generic.List<Point3d>
            {
                new Point3d(-1000, -2000, 0), new Point3d(11000, -2000, 0),
                new Point3d(11000, 8000, 0), new Point3d(-1000, 8000, 0),
            };
            return m;
        }

        private static ComponentInfo Sofa(double x, double y)
        {
            return new ComponentInfo
            {
                Id = Guid.NewGuid(),
                Family = "sofa",
                TypeKey = "proc",
                Position = new Point3d(x, y, 0),
                W = 2000,
                D = 900,
                Rotation = 0,
            };
        }

        private static Guid FindWall(FloorModel m, double x1, double y1, double x2, double y2)
        {
            var a = new Point3d(x1, y1, 0);
            var b = new Point3d(x2, y2, 0);
            // A wall matches in either direction when its first and last centerline points are
            // each within 1 of the requested ends; intermediate vertices are not checked.
            var w = m.Walls.FirstOrDefault(x => x.Centerline.Count >= 2 &&
                ((x.Centerline[0].DistanceTo(a) < 1 && x.Centerline[x.Centerline.Count - 1].DistanceTo(b) < 1) ||
                 (x.Centerline[0].DistanceTo(b) < 1 && x.Centerline[x.Centerline.Count - 1].DistanceTo(a) < 1)));
            if (w == null) throw new InvalidOperationException($"sample wall ({x1},{y1})-({x2},{y2}) not found");
            return w.Id;
        }

        private static void Window(FloorModel m, Guid wallId, double x, double y, double width)
        {
            m.Openings.Add(new OpeningInfo
            {
                Id = Guid.NewGuid(),
                Family = "window",
                TypeKey = "fixed",
                Width = width,
                WallId = wallId,
                Center = new Point3d(x, y, 0),
            });
        }
    }
}

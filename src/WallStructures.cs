using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// What stands on the walls and has to follow them when a wall is moved or reshaped (edit_wall):
    /// the rooms along the wall are traced again, and a piece of furniture the wall moved over slides
    /// back inside its room. The heal redraws the walls themselves.
    /// </summary>
    internal static class WallStructures
    {
        /// <summary>
        /// Reflows the rooms near the dirty points, or near the path through them (every room when null),
        /// and returns a note for each room that changed, naming the furniture re-placed or that no longer
        /// fits and the rooms the walls no longer close.
        /// </summary>
        internal static List<string> ReflowAll(Transaction tr, Database db, List<Point3d> dirtyPoints)
        {
            var notes = new List<string>();
            foreach (var room in RoomStore.LoadAll(tr, db))
            {
                if (room.Boundary.Count < 3) continue;
                if (dirtyPoints != null && !dirtyPoints.Any(p => Near(room.Boundary, p)) && !room.Boundary.Any(p => Near(dirtyPoints, p))) continue;
                string label = (room.Name.Length > 0 ? room.Name : "unnamed") + (room.Type.Length > 0 ? " (" + RoomTaxonomy.Display(room.Type) + ")" : "");
                var loop = RoomDetect.FaceAt(tr, db, room.Seed) ?? RoomDetect.FaceAt(tr, db, RoomGeometry.Centroid(room.Boundary));
                if (loop == null)
                {
                    notes.Add($"room {label}: the walls no longer close around it — its old boundary was kept; close the walls or delete_objects kind=room");
                    continue;
                }
                var boundary = RoomBuilder.RectifyAtOpenings(tr, db, loop);
                if (Same(boundary, room.Boundary)) continue;

                room.Boundary = boundary;
                room.TagLoc = RoomGeometry.Centroid(boundary);
                room.Doors = RoomBuilder.FindBoundaryDoors(tr, db, boundary);
                RoomStore.Save(tr, db, room);
                RoomBuilder.Draw(tr, db, room);

                // The furniture stays where it stands; only a piece the walls now cut (its footprint
                // no longer inside the room) slides back inside the shortest way, 1 mm clear — no
                // re-furnish, so nobody's arrangement churns.
                var moved = new List<string>();
                var lost = new List<string>();
                foreach (var c in ComponentStore.LoadAll(tr, db).Where(c => c.RoomId == room.Id).ToList())
                {
                    var type = PresetRouting.Resolve(c.Family);
                    if (type == null) continue;
                    var fp = PlacementGeometry.RectCorners(c.Position, type.Footprint.Width, type.Footprint.Depth, c.Rotation);
                    if (fp.All(p => RoomGeometry.Contains(boundary, p))) continue;
                    double Shift(Func<Point3d, double> v) =>
                        Math.Max(0, boundary.Min(v) + 1 - fp.Min(v)) + Math.Min(0, boundary.Max(v) - 1 - fp.Max(v));
                    var by = new Vector3d(Shift(p => p.X), Shift(p => p.Y), 0);
                    if (!fp.All(p => RoomGeometry.Contains(boundary, p + by))) { lost.Add(c.Family); continue; }
                    c.Position += by;
                    ComponentStore.Save(tr, db, c);
                    ComponentBuilder.Draw(tr, db, c);
                    moved.Add(c.Family);
                }
                notes.Add($"room {label} re-traced to the walls ({room.Area / 1e6:0.00} m2)" +
                          (moved.Count > 0 ? "; re-placed inside it: " + string.Join(", ", moved) : "") +
                          (lost.Count > 0 ? "; these pieces no longer fit inside it: " + string.Join(", ", lost) : ""));
            }
            return notes;
        }

        /// <summary>The point lies within a wall's reach of the boundary.</summary>
        private static bool Near(List<Point3d> boundary, Point3d p)
        {
            var closed = boundary.Concat(new[] { boundary[0] }).ToList();
            WallBuilder.ClosestAlong(closed, p, out _, out double d);
            return d <= 1000;
        }

        /// <summary>The same corners, within a millimetre, in any order.</summary>
        private static bool Same(List<Point3d> a, List<Point3d> b) =>
            a.Count == b.Count && a.All(p => b.Any(q => q.DistanceTo(p) < 1)) && b.All(q => a.Any(p => p.DistanceTo(q) < 1));
    }
}

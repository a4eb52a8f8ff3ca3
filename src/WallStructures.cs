using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// What stands on the walls and has to follow them when a wall is moved or reshaped (edit_wall):
    /// the rooms traced from the walls are traced again, and a furnished room is furnished again from
    /// its template, so its furniture follows the new walls. The heal redraws the walls themselves.
    /// </summary>
    internal static class WallStructures
    {
        /// <summary>
        /// Reflows the rooms near the dirty points (every room when null) and returns a note for each room
        /// that changed, naming the furniture that no longer fits and the rooms the walls no longer close.
        /// </summary>
        internal static List<string> ReflowAll(Transaction tr, Database db, List<Point3d> dirtyPoints)
        {
            var notes = new List<string>();
            foreach (var room in RoomStore.LoadAll(tr, db))
            {
                if (room.Boundary.Count < 3) continue;
                if (dirtyPoints != null && !dirtyPoints.Any(p => Near(room.Boundary, p))) continue;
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

                var furniture = ComponentStore.LoadAll(tr, db).Where(c => c.RoomId == room.Id).ToList();
                string traced = $"room {label} re-traced to the walls ({room.Area / 1e6:0.00} m2)";
                if (furniture.Count == 0) { notes.Add(traced); continue; }
                if (FurnishingTemplates.Has(room.Type))
                {
                    // The same request and commit as CCFURNISH, on the new boundary.
                    var tmpl = FurnishingTemplates.For(room.Type);
                    var res = FurnishingSolver.Solve(FurnishCommands.BuildRequest(tr, db, room, tmpl, new List<string>()), 0);
                    FurnishCommands.Commit(tr, db, room, tmpl, res);
                    notes.Add(traced + $"; its furniture followed ({res.Placed.Count} piece(s))" +
                              (res.Skipped.Count > 0 ? "; could not fit: " + string.Join(", ", res.Skipped) : ""));
                }
                else
                {
                    // No template to furnish it again: the pieces stay, and those now outside are named.
                    var outside = furniture.Where(c => !RoomGeometry.Contains(boundary, c.Position)).Select(c => c.TypeKey).ToList();
                    notes.Add(traced + (outside.Count > 0 ? "; these pieces no longer fit inside it: " + string.Join(", ", outside) : ""));
                }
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

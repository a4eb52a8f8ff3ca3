using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    // Spatial autodetect: enclosed wall loops that don't already contain a
    // room record become rooms (named/typed by a corridor aspect heuristic).
    // Backs the detect_rooms tool.
    internal static class RoomDetect
    {
        /// <summary>
        /// The same 25 mm both drops centerline segments no longer than this and is passed as the
        /// node tolerance to CenterlineNet.Build.
        /// </summary>
        const double SnapMm = 25.0;
        const double MinRoomAreaMm2 = 1.5e6;   // 1.5 m² — smaller pockets (toilets,
                                               // service shafts) are not made into
                                               // rooms; create_room covers those
        const double InsetClampMm = 1200.0;

        // A loop 700–2000mm wide with an aspect of at least 2.5 is
        // geometrically a corridor, so it is typed 'corridor' up front.
        // The >=700 minimum keeps real small rooms as rooms.
        static bool CorridorShaped(IList<Point3d> boundary)
        {
            // This is an axis-aligned bounding box, so a corridor drawn at an angle gets a wider
            // box and may not qualify.
            double minX = boundary.Min(p => p.X), maxX = boundary.Max(p => p.X);
            double minY = boundary.Min(p => p.Y), maxY = boundary.Max(p => p.Y);
            double narrow = Math.Min(maxX - minX, maxY - minY);
            double longer = Math.Max(maxX - minX, maxY - minY);
            // Example: a 1500 x 6000 box gives narrow 1500 and a ratio of 4, so it counts as a
            // corridor. A 600 x 6000 box fails the 700 minimum, and 2500 x 9000 exceeds 2000.
            return narrow >= 700 && narrow <= 2000 && longer / Math.Max(1, narrow) >= 2.5;
        }
        // Loops below this (0.4 m²) are never picked as a room by point.
        internal const double MinPointedLoopMm2 = 400000;

        // Loops come from the centerline network's own face walk. Each face
        // above the area minimum is inset edge by edge by its wall's half
        // width (75 mm where an edge has no owning wall); when the inset
        // degenerates the centerline loop is used instead.
        internal static List<List<Point3d>> LoopBoundaries(
            Transaction tr, Database db, double minAreaMm2 = MinRoomAreaMm2)
        {
            return LoopsWithAreas(tr, db, minAreaMm2).Select(l => l.poly).ToList();
        }

        internal static List<(List<Point3d> poly, double areaMm2)> LoopsWithAreas(
            Transaction tr, Database db, double minAreaMm2)
        {
            var outList = new List<(List<Point3d> poly, double areaMm2)>();
            var masters = WallBuilder.EnumerateMasters(tr, db);
            // With no walls there is no network to build, so the result is empty.
            if (masters.Count == 0) return outList;

            var segs = new List<CenterlineNet.Seg>();
            // Owner holds the index into masters, which lets a face edge be mapped back to its
            // wall's width.
            for (int m = 0; m < masters.Count; m++)
            {
                var pts = masters[m].Centerline;
                for (int i = 0; i + 1 < pts.Count; i++)
                    if (pts[i].DistanceTo(pts[i + 1]) > SnapMm)
                        segs.Add(new CenterlineNet.Seg { A = pts[i], B = pts[i + 1], Owner = m });
            }
            var net = CenterlineNet.Build(segs, SnapMm);
            CenterlineNet.WalkFaces(net);

            // Only faces with a positive signed area above the minimum are used. The area returned
            // is this centerline-face area, not the area of the inset boundary.
            foreach (var f in net.Faces.Where(x => x.Signed > minAreaMm2))
            {
                CenterlineNet.FacePolygon(net, f,
                    ei => net.Edges[ei].Owner >= 0 ? masters[net.Edges[ei].Owner].Width / 2.0 : 75,
                    out var poly, out var halfWidths);
                // A face polygon with fewer than 3 points cannot bound a room and is skipped.
                if (poly.Count < 3) continue;
                var simple = CenterlineNet.InsetLoop(poly, halfWidths, InsetClampMm);
                // When the inset drops below 3 points, the centerline polygon is kept so the loop
                // is not lost.
                outList.Add((simple.Count >= 3 ? simple : poly, f.Signed));
            }
            return outList;
        }

        // Button/create path: the boundary of the enclosed loop containing pt,
        // else null (point outside, between walls, or inside a junction gap).
        internal static List<Point3d> FaceAt(Transaction tr, Database db, Point3d pt)
            => LoopBoundaries(tr, db, minAreaMm2: MinPointedLoopMm2)
                   .FirstOrDefault(b => RoomGeometry.Contains(b, pt));

        // Creates a room for every enclosed loop of room size that no existing
        // room covers; smaller loops are only reported.
        internal static string Run(Transaction tr, Database db)
        {
            if (WallBuilder.EnumerateMasters(tr, db).Count == 0)
                return "error: no CC walls in this drawing — draw the wall layout " +
                       "first (draw_wall), then detect_rooms turns its enclosed loops " +
                       "into rooms";
            var rooms = RoomStore.LoadAll(tr, db);
            var created = 0;
            // An existing room whose boundary holds the loop's centroid, or
            // whose own centroid lies inside the loop, covers the loop.
            var tinyLoops = new List<string>();
            int alreadyCovered = 0;                      // re-detect: idempotent no-op
            int corridors = 0;
            var createdLines = new List<string>();
            // Loops are fetched down to 0.4 m² so that pockets between 0.4 and 1.5 m² can be
            // reported. Larger ones become rooms.
            var loops = LoopsWithAreas(tr, db, MinPointedLoopMm2);
            foreach (var (boundary, loopArea) in loops)
            {
                var cen = RoomGeometry.Centroid(boundary);
                // Coverage is tested both ways: the loop centroid inside a room, or a room
                // centroid inside the loop. Stored rooms with fewer than 3 points are ignored. The
                // covered test runs before the size test, so a covered small loop counts in
                // alreadyCovered. Rooms created earlier in this run are not in the list.
                if (rooms.Any(x => x.Boundary.Count >= 3
                    && (RoomGeometry.Contains(x.Boundary, cen)
                        || RoomGeometry.Contains(boundary, RoomGeometry.Centroid(x.Boundary)))))
                { alreadyCovered++; continue; }
                // The threshold uses the centerline area, but the report prints the inset
                // boundary's area, which is smaller.
                if (loopArea < MinRoomAreaMm2)
                { tinyLoops.Add($"{RoomGeometry.Area(boundary) / 1e6:0.0} m2 at ({cen.X:0},{cen.Y:0})"); continue; }
                bool corridor = CorridorShaped(boundary);
                if (corridor) corridors++;
                var r = new RoomRecord
                {
                    Id = Guid.NewGuid(),
                    Name = corridor ? $"Corridor {corridors}" : $"Room {rooms.Count + created + 1}",
                    Type = corridor ? "corridor" : "",   // unknown stays blank
                    Seed = cen,
                    Boundary = boundary,
                    TagLoc = cen,
                    HasTag = false,
                };
                // Doors are collected before Save so the stored record already lists them.
                r.Doors = RoomBuilder.FindBoundaryDoors(tr, db, boundary);
                RoomStore.Save(tr, db, r);
                RoomBuilder.Draw(tr, db, r);
                created++;
                createdLines.Add("  '" + r.Name + "'" + (corridor ? " (corridor-shaped — retype if wrong)" : "")
                    + $": {r.Area / 1e6:0.0} m2, {r.Doors.Count} door(s), centre ({cen.X:0},{cen.Y:0})");
            }
            string tiny = tinyLoops.Count == 0 ? "" : $"\n{tinyLoops.Count} enclosed loop(s) " +
                $"under 1.5 m2 were NOT made into rooms (WC/shaft-sized pockets): " +
                string.Join("; ", tinyLoops) + " — for each that IS a room (a small toilet), " +
                "call create_room with x,y at its centre.";
            // When nothing was created, the message separates a re-run where every loop is covered
            // from a layout that encloses no room-sized loop.
            if (created == 0)
                return (alreadyCovered > 0
                        ? $"nothing to do: all {alreadyCovered} enclosed loop(s) of room size " +
                          "already have rooms — detect_rooms is idempotent. To reshape a room, " +
                          "delete it (delete_objects kind=room) and re-detect."
                        : "error: the walls enclose no loop of at least 1.5 m2 — the layout " +
                          "is not closed. Check the wall endpoints meet (read_drawing lists " +
                          "the centerlines), close the gaps with draw_wall/edit_wall, then " +
                          "re-run detect_rooms.")
                    + tiny;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{created} room(s) created from the walls' enclosed loops" +
                          (alreadyCovered > 0 ? $" ({alreadyCovered} loop(s) already had rooms)" : "") + ":");
            foreach (var l in createdLines) sb.AppendLine(l);
            sb.Append("Names/types are defaults — set real ones per room with create_room " +
                      "(same corners, name/room_type) or ask the user; corridor typing " +
                      "feeds the circulation checks. Next: add_door for missing doors, " +
                      "then analyze_circulation to verify reachability." + tiny);
            return sb.ToString();
        }
    }

    public class RoomDetectCommands
    {
        [CommandMethod("CCDETECTROOMS")]
        public void CcDetectRooms()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string msg = Txn.Run((tr, db) => RoomDetect.Run(tr, db));
            ed.WriteMessage("\n" + msg + "\n");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Copies a window of a plan, as records, onto another spot or another floor's drawing: the
    /// walls whose whole centreline lies in the window, their doors and windows, the rooms inside
    /// it (records and tags) and the furniture standing in it. The paste rebuilds everything
    /// through the engines (new walls, healed, openings hosted on them, rooms drawn, furniture
    /// drawn and tied to the copied rooms), so nothing is copied as raw geometry. Columns and
    /// stairs are only counted: they are re-placed at the destination by their own tools.
    /// </summary>
    public static class PlanCopy
    {
        /// <summary>What a capture found in the window, in the source drawing's coordinates.</summary>
        public sealed class Snippet
        {
            public List<WallMaster> Walls = new List<WallMaster>();
            public List<OpeningRecord> Openings = new List<OpeningRecord>();
            public List<RoomRecord> Rooms = new List<RoomRecord>();
            public List<ComponentRecord> Components = new List<ComponentRecord>();
            public int Columns, Stairs;

            /// <summary>Nothing the paste could rebuild (columns and stairs are not copied).</summary>
            public bool IsEmpty => Walls.Count == 0 && Rooms.Count == 0 && Components.Count == 0;
        }

        public static Snippet Capture(Transaction tr, Database db, Point3d min, Point3d max)
        {
            bool In(Point3d p) => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;
            var s = new Snippet();
            s.Walls = WallBuilder.EnumerateMasters(tr, db).Where(w => w.Centerline.Count > 1 && w.Centerline.All(In)).ToList();
            var walls = new HashSet<Guid>(s.Walls.Select(w => w.Id));
            s.Openings = OpeningStore.LoadAll(tr, db).Where(o => walls.Contains(o.HostId)).ToList();
            s.Rooms = RoomStore.LoadAll(tr, db).Where(r => r.Boundary.Count > 2 && r.Boundary.All(In)).ToList();
            s.Components = ComponentStore.LoadAll(tr, db).Where(c => In(c.Position)).ToList();

            // Columns and stairs by their drawn entities: a stair's blocks share its id.
            var stairs = new HashSet<Guid>();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                string marker = WallXData.Marker(e);
                if (marker != WallXData.ColMarker && marker != WallXData.StairMarker) continue;
                Point3d c;
                try { var x = e.GeometricExtents; c = x.MinPoint + (x.MaxPoint - x.MinPoint) / 2; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (!In(new Point3d(c.X, c.Y, 0))) continue;
                if (marker == WallXData.ColMarker) s.Columns++;
                else if (WallXData.TryReadId(e, WallXData.StairMarker, out Guid sid)) stairs.Add(sid);
            }
            s.Stairs = stairs.Count;
            return s;
        }

        /// <summary>Rebuilds the snippet moved by <paramref name="delta"/>; returns what was built.</summary>
        public static string Paste(Transaction tr, Database db, Snippet snippet, Vector3d delta)
        {
            // New ids throughout, so the copy never shares an identity with its source.
            var wallIds = new Dictionary<Guid, Guid>();
            var touched = new List<Point3d>();
            foreach (var w in snippet.Walls)
            {
                var path = w.Centerline.Select(p => p + delta).ToList();
                // Not fused: a copied wall stays its own wall, with its own openings.
                wallIds[w.Id] = WallBuilder.CreateAxis(tr, db, path, w.Width, w.Role, false, w.Fill);
                touched.AddRange(path);
            }
            int openings = 0;
            foreach (var o in snippet.Openings)
            {
                if (!wallIds.TryGetValue(o.HostId, out Guid host)) continue;
                // The position runs along the centreline, which moved as a whole.
                OpeningStore.Save(tr, db, new OpeningRecord { Id = Guid.NewGuid(), Family = o.Family, TypeKey = o.TypeKey, HostId = host, PosDist = o.PosDist, Width = o.Width, Hand = o.Hand });
                openings++;
            }
            // Healed before the rooms look for the doors on their boundaries.
            if (touched.Count > 0) WallHealer.HealAll(tr, db, touched);

            var roomIds = new Dictionary<Guid, Guid>();
            foreach (var r in snippet.Rooms)
            {
                var room = new RoomRecord
                {
                    Id = Guid.NewGuid(), Name = r.Name, Building = r.Building, Type = r.Type,
                    Seed = r.Seed + delta, HasTag = r.HasTag, TagLoc = r.TagLoc + delta,
                };
                room.Boundary.AddRange(r.Boundary.Select(p => p + delta));
                room.Doors = RoomBuilder.FindBoundaryDoors(tr, db, room.Boundary);
                RoomStore.Save(tr, db, room);
                RoomBuilder.Draw(tr, db, room);
                roomIds[r.Id] = room.Id;
            }
            foreach (var c in snippet.Components)
            {
                var comp = new ComponentRecord
                {
                    Id = Guid.NewGuid(), Family = c.Family, TypeKey = c.TypeKey, Position = c.Position + delta,
                    Rotation = c.Rotation, Scale = c.Scale, Layer = c.Layer,
                    // A piece whose room stayed behind belongs to no room here.
                    RoomId = roomIds.TryGetValue(c.RoomId, out Guid rid) ? rid : Guid.Empty,
                };
                ComponentStore.Save(tr, db, comp);
                ComponentBuilder.Draw(tr, db, comp);
            }

            string built = $"{snippet.Walls.Count} wall(s), {openings} door/window(s), {snippet.Rooms.Count} room(s), {snippet.Components.Count} furniture piece(s)";
            if (snippet.Columns + snippet.Stairs > 0)
                built += $"; not copied: {snippet.Columns} column(s), {snippet.Stairs} stair(s) — re-place them at the destination";
            return built;
        }
    }
}

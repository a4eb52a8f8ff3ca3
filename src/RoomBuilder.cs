using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// A room's drawing, derived from its RoomRecord: the boundary on the A-AREA layer (ROOM
    /// marker) and, once tagged, the area tag (ROOMTAG marker). Drawing again replaces what
    /// was drawn for the same room.
    /// </summary>
    public static class RoomBuilder
    {
        public const string AreaLayer = "A-AREA";

        public static void Draw(Transaction tr, Database db, RoomRecord room)
        {
            WallXData.EnsureRegApp(tr, db);
            LayerStandards.EnsureLayer(tr, db, AreaLayer);
            LayerStandards.EnsureLayer(tr, db, "A-ANNO");
            // A-AREA is locked between operations; open it only for this write. The reactor would
            // take the old boundary's erase for the room's deletion.
            LayerStandards.SetLocked(tr, db, AreaLayer, false);
            WallReactor.Suspend();
            try
            {
                Erase(tr, db, room.Id);
                if (room.Boundary.Count < 3) return;
                var pl = new Polyline { Layer = AreaLayer, Closed = true };
                for (int i = 0; i < room.Boundary.Count; i++)
                    pl.AddVertexAt(i, new Point2d(room.Boundary[i].X, room.Boundary[i].Y), 0, 0, 0);
                pl.XData = WallXData.IdXData(WallXData.RoomMarker, room.Id);
                Txn.AppendToModelSpace(tr, db, pl);
                if (!room.HasTag) return;
                string name = !string.IsNullOrWhiteSpace(room.Name) ? room.Name
                    : !string.IsNullOrWhiteSpace(room.Type) ? RoomTypes.Display(room.Type) : "Room";
                // The title is the name alone; beneath it L x W for a rectangle, else the area, in
                // plain ASCII and the drafting style (2.5 mm on paper at the annotation scale).
                var b = room.Boundary;
                bool rect = b.Count == 4 && Enumerable.Range(0, 4).All(i =>
                    Math.Abs((b[(i + 1) % 4] - b[i]).GetNormal().DotProduct((b[(i + 2) % 4] - b[(i + 1) % 4]).GetNormal())) < 1e-6);
                string size = rect ? $"{b[0].DistanceTo(b[1]) / 1000:0.00} x {b[1].DistanceTo(b[2]) / 1000:0.00} m" : $"{room.Area / 1e6:0.00} sq.m";
                double h = 2.5 * Config.AnnotationScale;
                foreach (var (text, dy) in new[] { (name, 0.8 * h), (size, -0.8 * h) })
                {
                    var at = room.TagLoc + new Vector3d(0, dy, 0);
                    var tag = new DBText { TextString = text, Height = h, TextStyleId = LayerStandards.EnsureAnnoStyle(tr, db), Layer = "A-ANNO",
                        HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid, Position = at, AlignmentPoint = at };
                    tag.XData = WallXData.IdXData(WallXData.RoomTagMarker, room.Id);
                    Txn.AppendToModelSpace(tr, db, tag);
                }
            }
            finally { WallReactor.Resume(); LayerStandards.SetLocked(tr, db, AreaLayer, true); }
        }

        /// <summary>
        /// The room boundary around a picked point: the wall loop that encloses it, inset to the
        /// walls' inner faces (RoomDetect's face walk). A point over a floor xref is looked up in
        /// that floor's file and the loop comes back in this drawing's coordinates. Null when the
        /// walls enclose no loop there.
        /// </summary>
        public static List<Point3d> Detect(Editor ed, Point3d seed)
        {
            List<Point3d> loop = Txn.Run((tr, db) => RoomDetect.FaceAt(tr, db, seed));
            if (loop != null) return loop;
            ProjectEdit.FloorHit hit = Txn.Run((tr, db) => ProjectEdit.HitTest(tr, db, seed));
            if (hit == null) return null;
            ProjectEdit.ReadFloor(hit.AbsPath, (t, d) => loop = RoomDetect.FaceAt(t, d, seed - hit.Offset));
            return loop?.Select(p => p + hit.Offset).ToList();
        }

        /// <summary>
        /// The boundary made to run straight across its doorways and windows: a corner that dips
        /// into an opening's hole (between its jambs, inside the wall's thickness) is dropped, and so
        /// is a corner left standing in a straight line.
        /// </summary>
        public static List<Point3d> RectifyAtOpenings(Transaction tr, Database db, List<Point3d> boundary)
        {
            var holes = Openings(tr, db).Select(o => Hole(o.center, o.dir, o.rec.Width, o.wall)).ToList();
            var pts = boundary.Where(p => !holes.Any(h => RoomGeometry.Contains(h, p))).ToList();
            for (int i = 0; pts.Count > 3 && i < pts.Count;)
            {
                Point3d a = pts[(i - 1 + pts.Count) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                Vector3d u = b - a, v = c - b;
                bool straight = u.Length < 1 || v.Length < 1 || Math.Abs(u.X * v.Y - u.Y * v.X) < 1e-6 * u.Length * v.Length;
                if (straight) pts.RemoveAt(i); else i++;
            }
            return pts.Count >= 3 ? pts : boundary;
        }

        /// <summary>The doors whose opening sits on the boundary (within its wall's half thickness).</summary>
        public static List<Guid> FindBoundaryDoors(Transaction tr, Database db, List<Point3d> boundary)
        {
            return Openings(tr, db)
                .Where(o => string.Equals(o.rec.Family, "door", StringComparison.OrdinalIgnoreCase)
                            && RoomGeometry.DistanceToEdges(boundary, o.center) <= o.wall / 2.0 + 50.0)
                .Select(o => o.rec.Id).ToList();
        }

        /// <summary>Every opening with its centre, its wall's direction there and the wall's width.</summary>
        private static List<(OpeningRecord rec, Point3d center, Vector3d dir, double wall)> Openings(Transaction tr, Database db)
        {
            var masters = WallBuilder.EnumerateMasters(tr, db);
            var list = new List<(OpeningRecord, Point3d, Vector3d, double)>();
            foreach (var o in OpeningStore.LoadAll(tr, db))
            {
                var m = masters.FirstOrDefault(x => x.Id == o.HostId);
                if (m != null && WallBuilder.PointAtDist(m.Centerline, o.PosDist, out Point3d c, out Vector3d dir))
                    list.Add((o, c, dir, m.Width));
            }
            return list;
        }

        private static List<Point3d> Hole(Point3d c, Vector3d dir, double width, double wall)
        {
            var n = new Vector3d(-dir.Y, dir.X, 0);
            double a = width / 2.0, h = wall / 2.0 + 1.0;
            return new List<Point3d> { c - dir * a - n * h, c + dir * a - n * h, c + dir * a + n * h, c - dir * a + n * h };
        }

        /// <summary>Every stored room drawn again, after the walls around them changed.</summary>
        public static void RefreshDb(Transaction tr, Database db)
        {
            foreach (var room in RoomStore.LoadAll(tr, db)) Draw(tr, db, room);
        }

        private static void Erase(Transaction tr, Database db, Guid id)
        {
            FurnishCommands.EraseTagged(tr, db, WallXData.RoomMarker, id);
            FurnishCommands.EraseTagged(tr, db, WallXData.RoomTagMarker, id);
        }
    }
}

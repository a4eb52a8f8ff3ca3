using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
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
            // A-AREA is locked between operations; open it only for this write
            LayerStandards.SetLocked(tr, db, AreaLayer, false);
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
                var tag = new MText
                {
                    Location = room.TagLoc,
                    Contents = name + "\\P" + (room.Area / 1e6).ToString("0.00") + " m²",
                    // 2.5 mm on paper at the annotation scale
                    TextHeight = 2.5 * Config.AnnotationScale,
                    Layer = "A-ANNO",
                };
                tag.XData = WallXData.IdXData(WallXData.RoomTagMarker, room.Id);
                Txn.AppendToModelSpace(tr, db, tag);
            }
            finally { LayerStandards.SetLocked(tr, db, AreaLayer, true); }
        }

        /// <summary>Every stored room drawn again, after the walls around them changed.</summary>
        public static void RefreshDb(Transaction tr, Database db)
        {
            foreach (var room in RoomStore.LoadAll(tr, db)) Draw(tr, db, room);
        }

        private static void Erase(Transaction tr, Database db, Guid id)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId oid in ms.Cast<ObjectId>().ToList())
            {
                var e = (Entity)tr.GetObject(oid, OpenMode.ForRead);
                if ((WallXData.TryReadId(e, WallXData.RoomMarker, out Guid rid) ||
                     WallXData.TryReadId(e, WallXData.RoomTagMarker, out rid)) && rid == id)
                {
                    e.UpgradeOpen();
                    e.Erase();
                }
            }
        }
    }
}

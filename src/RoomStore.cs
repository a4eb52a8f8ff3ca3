/*
 * Keeps each room as one Xrecord in a dictionary under the drawing's named objects dictionary,
 * keyed by the room's Guid in "N" hex. Save writes values in a fixed sequence and Parse reads them
 * back purely by position, so the two must change together. LoadAll walks the dictionary, parses
 * each entry and silently drops any that fail. Save creates the dictionary on first use, while
 * LoadAll and Remove only look it up, so a drawing without rooms loads as an empty list.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    // Persists the logical room entity: the boundary loop plus identity,
    // tag and door records.
    //
    // Storage shape (DWG-readable, survives save/reopen):
    //   NOD
    //     └─ MELBELIX_ROOMS        (DBDictionary)
    //          └─ <room id hex>  (Xrecord: group 1 = id, name, type,
    //                             group 10 = seed, group 70 = has tag,
    //                             group 10 = tag location, group 90 = vertex
    //                             count + boundary vertices at group 10, then
    //                             group 90 = door count + door guid hexes at
    //                             group 1, then group 1 = building key
    //                             ("" = standalone))
    public static class RoomStore
    {
        /// <summary>
        /// Records are found only under this key, so renaming it hides every room already saved in
        /// existing drawings.
        /// </summary>
        public const string DictName = "MELBELIX_ROOMS";

        /// <summary>
        /// With create false this returns null when the dictionary is absent. An existing
        /// dictionary is always opened for write, which lets Remove delete entries without
        /// upgrading it.
        /// </summary>
        static DBDictionary GetDict(Transaction tr, Database db, bool create)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            if (!create) return null;
            // The named objects dictionary was opened for read above, and SetAt needs it writable.
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        public static void Save(Transaction tr, Database db, RoomRecord r)
        {
            // The boundary loop is the room's whole existence. A degenerate
            // boundary = an invisible room; refuse below 3 points instead of
            // persisting a record nothing can render.
            if (r.Boundary == null || r.Boundary.Count < 3)
                throw new System.InvalidOperationException(
                    $"room '{r.Name ?? ""}' has a degenerate boundary ({r.Boundary?.Count ?? 0} " +
                    "point(s)) — refusing to save an invisible room record; supply the loop polygon");
            var dict = GetDict(tr, db, true);
            // Positions 0–6 form the header Parse requires; seed and tag location share the
            // XCoordinate code, so only their order tells them apart.
            var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, r.Id.ToString("N")),
                new TypedValue((int)DxfCode.Text, r.Name ?? ""),
                new TypedValue((int)DxfCode.Text, r.Type ?? ""),
                new TypedValue((int)DxfCode.XCoordinate, r.Seed),
                new TypedValue((int)DxfCode.Int16, r.HasTag ? (short)1 : (short)0),
                new TypedValue((int)DxfCode.XCoordinate, r.TagLoc),
                new TypedValue((int)DxfCode.Int32, r.Boundary.Count));
            foreach (var p in r.Boundary)
                rb.Add(new TypedValue((int)DxfCode.XCoordinate, p));
            // The door count follows the vertices. For 4 vertices and 2 doors: indices 7–10 are
            // vertices, 11 holds 2, 12–13 are door hexes, and 14 is the building key.
            rb.Add(new TypedValue((int)DxfCode.Int32, r.Doors.Count));
            foreach (var dg in r.Doors)
                rb.Add(new TypedValue((int)DxfCode.Text, dg.ToString("N")));
            rb.Add(new TypedValue((int)DxfCode.Text, r.Building ?? ""));
            var xr = new Xrecord { Data = rb };
            // The entry key is the same "N" hex as the Id value, which is how Remove finds a room
            // from its Guid.
            dict.SetAt(r.Id.ToString("N"), xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static void Remove(Transaction tr, Database db, Guid id)
        {
            // Passing false avoids creating an empty dictionary just to remove nothing.
            var dict = GetDict(tr, db, false);
            if (dict != null && dict.Contains(id.ToString("N")))
                dict.Remove(id.ToString("N"));
        }

        public static List<RoomRecord> LoadAll(Transaction tr, Database db)
        {
            var list = new List<RoomRecord>();
            var dict = GetDict(tr, db, false);
            if (dict == null) return list;
            foreach (DBDictionaryEntry e in dict)
            {
                // Entries that are not Xrecords are skipped rather than failing the load.
                var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null) continue;
                var rec = Parse(xr.Data);
                if (rec != null) list.Add(rec);
            }
            return list;
        }

        static RoomRecord Parse(ResultBuffer rb)
        {
            if (rb == null) return null;
            try
            {
                var v = rb.AsArray();
                if (v.Length < 7) return null;
                var r = new RoomRecord
                {
                    Id = Guid.ParseExact(Convert.ToString(v[0].Value), "N"),
                    Name = Convert.ToString(v[1].Value),
                    Type = Convert.ToString(v[2].Value),
                    Seed = (Point3d)v[3].Value,
                    HasTag = Convert.ToInt16(v[4].Value) != 0,
                    TagLoc = (Point3d)v[5].Value,
                };
                int n = Convert.ToInt32(v[6].Value);
                int i = 7;
                // Bounded by both the stored count and the values left, so a short buffer yields
                // fewer vertices instead of an index error.
                for (int k = 0; k < n && i < v.Length; k++, i++)
                    r.Boundary.Add((Point3d)v[i].Value);
                // After the boundary loop, i points at the door count if one exists.
                if (i < v.Length) // doors (older records lack them)
                {
                    int dn = Convert.ToInt32(v[i].Value);
                    i++;
                    for (int k = 0; k < dn && i < v.Length; k++, i++)
                        r.Doors.Add(Guid.ParseExact(Convert.ToString(v[i].Value), "N"));
                }
                if (i < v.Length) // building (older records lack it = standalone)
                    r.Building = Convert.ToString(v[i].Value);
                return r;
            }
            catch { return null; }
        }
    }
}

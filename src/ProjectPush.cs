using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The masterplan push: what was drawn in the host over a floor's spot belongs to that floor, so
    /// it is moved into the floor's file (in the file's own coordinates) and erased from the host. The
    /// reloaded xref then shows it where it was drawn. Nothing over a floor means nothing to do.
    /// </summary>
    internal static class ProjectPush
    {
        /// <summary>True when some floor of the last PushAll could not be written (its objects stay in the host).</summary>
        public static bool LastRunHadFailures { get; private set; }

        /// <summary>Moves every host model-space object that lies wholly on one floor into that floor's
        /// file; returns how many were moved.</summary>
        public static int PushAll(Document host)
        {
            LastRunHadFailures = false;
            if (host == null) return 0;
            var db = host.Database;
            var groups = new Dictionary<string, (ProjectEdit.FloorHit hit, List<ObjectId> ids)>(StringComparer.OrdinalIgnoreCase);
            int moved = 0;
            using (host.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var floors = ProjectEdit.Floors(tr, db);
                    if (floors.Count > 0)
                    {
                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        {
                            if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                            // The floor xrefs themselves stay; objects on locked layers can't be erased here.
                            if (e is BlockReference br && ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).IsFromExternalReference) continue;
                            if (lt.Has(e.Layer) && ((LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead)).IsLocked) continue;
                            Extents3d ext;
                            try { ext = e.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                            // Only what lies wholly on one floor is that floor's; anything across floors stays in the host.
                            var a = ProjectEdit.At(floors, ext.MinPoint);
                            if (a == null || a != ProjectEdit.At(floors, ext.MaxPoint)) continue;
                            if (!groups.TryGetValue(a.AbsPath, out var g)) groups[a.AbsPath] = g = (a, new List<ObjectId>());
                            g.ids.Add(id);
                        }
                    }
                    tr.Commit();
                }

                foreach (var (hit, ids) in groups.Values)
                {
                    var src = new ObjectIdCollection(ids.ToArray());
                    bool ok = ProjectEdit.EditFloor(hit.AbsPath, (t, fdb) =>
                    {
                        var map = new IdMapping();
                        var fbt = (BlockTable)t.GetObject(fdb.BlockTableId, OpenMode.ForRead);
                        db.WblockCloneObjects(src, fbt[BlockTableRecord.ModelSpace], map, DuplicateRecordCloning.Ignore, false);
                        var back = Matrix3d.Displacement(-hit.Offset);
                        foreach (IdPair p in map)
                            if (p.IsCloned && src.Contains(p.Key)) ((Entity)t.GetObject(p.Value, OpenMode.ForWrite)).TransformBy(back);
                    });
                    // A floor that could not be written keeps its objects in the host, so nothing is lost.
                    if (!ok) { LastRunHadFailures = true; continue; }
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ids) tr.GetObject(id, OpenMode.ForWrite).Erase();
                        tr.Commit();
                    }
                    moved += ids.Count;
                    host.Editor.WriteMessage($"\n[project] {ids.Count} object(s) drawn over {hit.File} moved into that file.");
                }
            }
            return moved;
        }
    }
}

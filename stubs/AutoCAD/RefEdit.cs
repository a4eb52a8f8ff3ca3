// Part of the AutoCAD stand-in (not AutoCAD API): what AutoCAD's REFEDIT and REFCLOSE commands do to an
// xref, for the host program's command line. The xref's contents are copied into the host as the working
// set (new objects drawn meanwhile join it); REFCLOSE Save writes the set back into the xref's file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcStub
{
    /// <summary>
    /// Begin takes the first unerased, resolved block reference in model space whose extents hold
    /// the pick point in X and Y. It copies the xref's contents in through the insert's transform
    /// and keeps them, with the handle seed, as the document's one session. Close takes that set
    /// plus every entity with a handle at or above the seed. Save replaces the file's model space
    /// with them, mapped back by the inverse transform, and then both erase them from the host.
    /// </summary>
    public static class RefEdit
    {
        sealed class Open { public string Path, Name; public Matrix3d ToHost; public long Seed; public List<ObjectId> Set; }
        static readonly Dictionary<Document, Open> sessions = new Dictionary<Document, Open>();

        /// <summary>Starts editing the xref inserted under the point; returns what the command says.</summary>
        public static string Begin(Document doc, Point3d pick)
        {
            if (sessions.ContainsKey(doc)) return "\n** A reference is already being edited.";
            var db = doc.Database;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            BlockReference br = null;
            foreach (var id in ms.ents.Where(i => !i.IsErased))
            {
                if (!(id.Target is BlockReference r) || !(r.BlockTableRecord.Target is BlockTableRecord b) || !b.IsResolved) continue;
                try
                {
                    var x = r.GeometricExtents;
                    if (pick.X >= x.MinPoint.X && pick.X <= x.MaxPoint.X && pick.Y >= x.MinPoint.Y && pick.Y <= x.MaxPoint.Y) { br = r; break; }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            if (br == null) return "\nNo reference selected.";
            if (!Core.DocumentManager.LockModeChange(doc, "REFEDIT")) return "\n*Cancel*";
            var btr = (BlockTableRecord)br.BlockTableRecord.Target;
            var s = new Open { Path = Xrefs.Resolve(btr).Filename, Name = btr.Name, ToHost = br.BlockTransform, Set = new List<ObjectId>() };
            foreach (var nid in CopyInto(Xrefs.Contents(btr), ms))
            {
                ((Entity)nid.Target).TransformBy(s.ToHost);
                s.Set.Add(nid);
            }
            s.Seed = db.HandSeed;
            sessions[doc] = s;
            Core.SetSystemVariable("REFEDITNAME", s.Name);
            return "\nEditing " + s.Name + " in place: " + s.Set.Count + " object(s) in the working set.";
        }

        /// <summary>Copies entities of another drawing into the block, returning the copies' ids.</summary>
        static List<ObjectId> CopyInto(List<ObjectId> ids, BlockTableRecord owner)
        {
            var map = new IdMapping();
            if (ids.Count > 0) ids[0].Database.WblockCloneObjects(new ObjectIdCollection(ids.ToArray()), owner.ObjectId, map, DuplicateRecordCloning.Ignore, false);
            var pairs = map.Cast<IdPair>().ToDictionary(p => p.Key, p => p.Value);
            return ids.Where(pairs.ContainsKey).Select(i => pairs[i]).ToList();
        }

        /// <summary>Ends the edit; Save writes the working set back into the file and reloads it.</summary>
        public static string Close(Document doc, bool save)
        {
            if (!sessions.TryGetValue(doc, out var s)) return "\n** No reference is being edited.";
            var db = doc.Database;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            var members = s.Set.Concat(ms.ents.Where(i => i.Handle.Value >= s.Seed)).Where(i => !i.IsErased && i.Target is Entity).Distinct().ToList();
            if (save)
            {
                var file = new Database(false, true);
                file.ReadDwgFile(s.Path, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
                var fms = (BlockTableRecord)((BlockTable)file.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
                using (var tr = file.TransactionManager.StartTransaction())
                {
                    foreach (var id in fms.ents.Where(i => !i.IsErased).ToList()) tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                    tr.Commit();
                }
                var toFile = s.ToHost.Inverse();
                foreach (var id in CopyInto(members, fms)) ((Entity)id.Target).TransformBy(toFile);
                file.SaveAs(s.Path, DwgVersion.Current);
                Xrefs.Forget(s.Path);
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in members) tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                tr.Commit();
            }
            sessions.Remove(doc);
            Core.SetSystemVariable("REFEDITNAME", "");
            return save ? "\n" + members.Count + " object(s) saved back into " + Path.GetFileName(s.Path) + "." : "\nReference changes discarded.";
        }
    }
}

// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): copying objects from another
// database (Database.Insert, Database.WblockCloneObjects, Database.Wblock). Each object is copied with the stand-in's own
// encoding (Persist.cs) and every id it holds is translated through the IdMapping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>The source drawing's model space becomes the block definition blockName (an existing one of
        /// that name gets the new contents). The blocks, layers, linetypes and styles it uses come along; those
        /// already here by name are kept, as AutoCAD's INSERT does. The source database is left as it was.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            if (dataBase == null || dataBase == this || string.IsNullOrEmpty(blockName) || dataBase.BlockTableId.IsNull)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Insert needs a block name and another database");
            var ms = ((BlockTable)dataBase.BlockTableId.Target)[BlockTableRecord.ModelSpace];
            var mapping = new IdMapping();
            new Cloner(dataBase, this, mapping, DuplicateRecordCloning.Replace).Run(new[] { ms }, blockTable, blockName);
            return mapping.map[ms];
        }

        /// <summary>A new database holding a copy of this whole drawing (WBLOCK *), handles included.</summary>
        public Database Wblock()
        {
            var copy = new Database(false, true);
            Persist.Load(copy, Persist.Save(this));
            return copy;
        }

        /// <summary>Copies objects of one database under owner id in another (a table for records, a block for
        /// entities, a dictionary for the entries of a dictionary, under their keys there), with what they own; the records they use come along (same-named ones there are kept).
        /// cloning decides what happens to a listed record whose name is taken. Ids are always translated.
        /// The ids name the source and the owner the destination, so it may be called on either database.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            if (identifiers == null || identifiers.Count == 0) return;
            var src = identifiers[0].Database;
            var dst = id.Database;
            if (src != this || dst == null || src == dst || id.Target == null)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "WblockCloneObjects copies from this database to an owner in another");
            new Cloner(src, dst, mapping ?? new IdMapping(), cloning).Run(identifiers.Cast<ObjectId>(), id, null);
        }
    }

    internal sealed class Cloner
    {
        sealed class Job { public DBObject From, To; public ObjectId Owner; public string Name, Key; public List<ObjectId> Old; }

        readonly Database src, dst; readonly IdMapping map; readonly DuplicateRecordCloning drc;
        readonly List<Job> jobs = new List<Job>();

        public Cloner(Database src, Database dst, IdMapping map, DuplicateRecordCloning drc) { this.src = src; this.dst = dst; this.map = map; this.drc = drc; }

        void Map(ObjectId from, ObjectId to, bool cloned) { map.map[from] = to; if (cloned) map.kept.Remove(from); else map.kept.Add(from); }
        ObjectId Translate(ObjectId id) => map.map.TryGetValue(id, out var d) ? d : ObjectId.Null;

        public void Run(IEnumerable<ObjectId> primaries, ObjectId owner, string rename)
        {
            // The tables and the named objects dictionary correspond; they are never copied.
            Map(src.BlockTableId, dst.BlockTableId, false); Map(src.LayerTableId, dst.LayerTableId, false);
            Map(src.LinetypeTableId, dst.LinetypeTableId, false); Map(src.TextStyleTableId, dst.TextStyleTableId, false);
            Map(src.RegAppTableId, dst.RegAppTableId, false); Map(src.DimStyleTableId, dst.DimStyleTableId, false);
            Map(src.NamedObjectsDictionaryId, dst.NamedObjectsDictionaryId, false);
            foreach (var p in primaries) Primary(p, owner, rename);
            // Jobs grow while their references are followed.
            for (int k = 0; k < jobs.Count; k++) Follow(jobs[k].From);
            foreach (var j in jobs) Fill(j);
            foreach (var j in jobs) if (j.Old == null) dst.RaiseAppended(j.To);
        }

        void Primary(ObjectId id, ObjectId owner, string rename)
        {
            var p = id.Target;
            if (p == null || p.IsErased || map.map.ContainsKey(id)) return;
            if (owner.Target is DBDictionary into && p.OwnerId.Target is DBDictionary from)
            {
                // A dictionary entry keeps its key; a taken key is kept or replaced as cloning says.
                int i = from.values.IndexOf(id);
                string key = i >= 0 ? from.keys[i] : "*A" + id.Handle;
                if (into.Contains(key))
                {
                    if (drc != DuplicateRecordCloning.Replace) { Map(id, into.GetAt(key), false); return; }
                    var old = into.GetAt(key).Target;
                    into.Remove(key);
                    old?.Erase();
                }
                New(p, owner, null);
                jobs[jobs.Count - 1].Key = key;
                return;
            }
            if (!(p is SymbolTableRecord r) || !(owner.Target is SymbolTable table)) { New(p, owner, null); return; }
            string given = rename ?? r.Name, name = given;
            // Mangling renames every incoming record: $0$name, or $1$name when that is taken, and so on.
            if (drc == DuplicateRecordCloning.MangleName || drc == DuplicateRecordCloning.XrefMangleName)
                name = Free(table, n => "$" + n + "$" + given);
            if (!table.Has(name)) { New(p, owner, name); return; }
            var existing = table[name];
            if (drc != DuplicateRecordCloning.Replace) { Map(id, existing, false); return; }
            // Replace: the existing record (and so every reference to it) takes the source's contents.
            var to = existing.Target;
            dst.TransactionManager.TopTransaction?.NoteWrite(to);
            Map(id, existing, true);
            jobs.Add(new Job { From = p, To = to, Owner = owner, Name = ((SymbolTableRecord)to).Name, Old = (to as BlockTableRecord)?.ents.ToList() ?? new List<ObjectId>() });
        }

        /// <summary>A record that cloned objects use: the destination's of the same name, else a copy.</summary>
        void Dependency(ObjectId id)
        {
            if (map.map.ContainsKey(id) || !(id.Target is SymbolTableRecord r) || r.IsErased) return;
            var table = (SymbolTable)Translate(r.OwnerId).Target;
            if (table == null) return;
            if (r is BlockTableRecord b && b.IsAnonymous) New(r, table.ObjectId, Free(table, n => "*U" + n));
            else if (table.Has(r.Name)) Map(id, table[r.Name], false);
            else New(r, table.ObjectId, r.Name);
        }

        static string Free(SymbolTable t, Func<int, string> name) { int n = 0; while (t.Has(name(n))) n++; return name(n); }

        void New(DBObject from, ObjectId owner, string name)
        {
            var to = (DBObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(from.GetType());
            Map(from.ObjectId, dst.Reserve(to), true);
            jobs.Add(new Job { From = from, To = to, Owner = owner, Name = name });
        }

        /// <summary>What an object owns is copied with it; the records it names or points at come along.</summary>
        void Follow(DBObject o)
        {
            var ids = new List<ObjectId>();
            foreach (var f in Persist.FieldsOf(o.GetType())) Ids(f.GetValue(o), ids);
            foreach (var id in ids)
            {
                if (id.IsNull || id == o.OwnerId || id.Database != src || map.map.ContainsKey(id)) continue;
                var t = id.Target;
                if (t == null || t.IsErased || t is SymbolTable) continue;
                if (t.OwnerId == o.ObjectId) New(t, ObjectId.Null, null);
                else if (t is SymbolTableRecord) Dependency(id);
            }
            if (o is Entity e)
            {
                Named(src.LayerTableId, e.Layer);
                if (!e.Linetype.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) Named(src.LinetypeTableId, e.Linetype);
            }
            if (o.xdata != null)
                foreach (var tv in o.xdata.items) if (tv.TypeCode == 1001) Named(src.RegAppTableId, tv.Value as string);
        }

        void Named(ObjectId table, string name)
        {
            var t = (SymbolTable)table.Target;
            if (!string.IsNullOrEmpty(name) && t.Has(name)) Dependency(t[name]);
        }

        static void Ids(object v, List<ObjectId> acc)
        {
            switch (v)
            {
                case null: case string _: return;
                case ObjectId id: acc.Add(id); return;
                case IDictionary d: foreach (DictionaryEntry kv in d) { Ids(kv.Key, acc); Ids(kv.Value, acc); } return;
                case IEnumerable l when !(v is DBObject): foreach (var x in l) Ids(x, acc); return;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.Assembly != typeof(Persist).Assembly) return;
            foreach (var f in Persist.FieldsOf(t)) Ids(f.GetValue(v), acc);
        }

        void Fill(Job j)
        {
            new Persist.Reader(Persist.Snapshot(j.From), src, Translate).ReadFields(j.To);
            j.To.erased = false;
            if (j.Name != null) ((SymbolTableRecord)j.To).name = j.Name;
            if (j.To is BlockTableRecord b) b.ents.RemoveAll(x => x.IsNull);
            if (j.Owner.IsNull) return;
            j.To.ownerId = j.Owner;
            if (j.Old != null) { foreach (var x in j.Old) if (x.Target is DBObject o && !o.IsErased) o.Erase(); return; }
            var owner = j.Owner.Target;
            dst.TransactionManager.TopTransaction?.NoteWrite(owner);
            if (owner is SymbolTable t) t.entries.Add(j.To.ObjectId);
            else if (owner is BlockTableRecord ob && j.To is Entity) ob.ents.Add(j.To.ObjectId);
            else if (owner is DBDictionary od && j.Key != null) { od.keys.Add(j.Key); od.values.Add(j.To.ObjectId); }
        }
    }
}

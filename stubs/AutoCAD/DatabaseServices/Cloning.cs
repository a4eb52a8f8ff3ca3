// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): what Database.WblockCloneObjects does when
// it copies entities into another drawing: the copy gets the other drawing's records for the layer, block and style
// it names, and those records are copied along when the other drawing lacks them.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class Cloning
    {
        /// <summary>Appends a copy of the entity to owner (a block of another drawing) and returns its id.</summary>
        internal static ObjectId EntityInto(Entity e, BlockTableRecord owner)
        {
            var dest = owner.Database;
            var c = (Entity)e.Clone();
            Translate(c, dest);
            // The layer is kept by name: the other drawing needs a record of that name.
            if (e.Database != null && ((LayerTable)e.Database.LayerTableId.Target).Has(e.Layer))
                Record(((LayerTable)e.Database.LayerTableId.Target)[e.Layer], dest);
            // XData may only name registered applications.
            var apps = (RegAppTable)dest.RegAppTableId.Target;
            if (c.xdata != null)
                foreach (var tv in c.xdata.AsArray())
                    if (tv.TypeCode == 1001 && !apps.Has((string)tv.Value)) apps.Add(new RegAppTableRecord { Name = (string)tv.Value });
            var id = owner.AppendEntity(c);
            var ext = e.ExtensionDictionary;
            if (!ext.IsNull && ext.Target != null) c.extDict = Tree(ext.Target, id, dest);
            return id;
        }

        /// <summary>Every id the copy holds, turned into the other drawing's record of the same name (copied there when missing).</summary>
        static void Translate(DBObject c, Database dest)
        {
            foreach (var f in Persist.FieldsOf(c.GetType()))
                if (f.FieldType == typeof(ObjectId)) f.SetValue(c, Record((ObjectId)f.GetValue(c), dest));
        }

        static ObjectId Record(ObjectId id, Database dest)
        {
            if (id.IsNull || id.Database == dest) return id;
            if (!(id.Target is SymbolTableRecord r)) return ObjectId.Null;
            var table = (SymbolTable)TableOf(r, dest).Target;
            if (table.Has(r.Name)) return table[r.Name];
            var c = (SymbolTableRecord)r.Clone();
            if (c is BlockTableRecord cb) { cb.ents = new List<ObjectId>(); cb.layoutId = ObjectId.Null; }
            Translate(c, dest);
            var nid = table.Add(c);
            if (r is BlockTableRecord b && !b.IsFromExternalReference)
                foreach (var eid in b.ents.Where(x => x.Target is Entity && !x.IsErased).ToList())
                    EntityInto((Entity)eid.Target, (BlockTableRecord)c);
            return nid;
        }

        static ObjectId TableOf(SymbolTableRecord r, Database d) =>
            r is BlockTableRecord ? d.BlockTableId : r is LayerTableRecord ? d.LayerTableId : r is LinetypeTableRecord ? d.LinetypeTableId
            : r is TextStyleTableRecord ? d.TextStyleTableId : r is RegAppTableRecord ? d.RegAppTableId : d.DimStyleTableId;

        /// <summary>An extension dictionary with its dictionaries and xrecords.</summary>
        static ObjectId Tree(DBObject src, ObjectId owner, Database dest)
        {
            var c = (DBObject)src.Clone();
            c.ownerId = owner;
            var id = dest.Register(c);
            if (c is DBDictionary d)
                for (int i = 0; i < d.values.Count; i++)
                    d.values[i] = d.values[i].Target is DBObject child ? Tree(child, id, dest) : ObjectId.Null;
            return id;
        }
    }
}

// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): symbol tables, dictionaries,
// xrecords and result buffers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> entries = new List<ObjectId>();

        IEnumerable<SymbolTableRecord> Records => entries.Select(e => e.Target as SymbolTableRecord).Where(r => r != null && !r.IsErased);
        SymbolTableRecord Lookup(string key) => Records.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Lookup(key) != null;
        public bool Has(ObjectId id) => entries.Contains(id) && !id.IsErased;
        public ObjectId this[string key] => Lookup(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no record named " + key);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "record has no name");
            // an anonymous block ("*U") gets the next free *Un name, as AutoCAD gives it
            if (value is BlockTableRecord && value.Name.Equals("*U", StringComparison.OrdinalIgnoreCase))
                for (int n = 1; ; n++) if (!Has("*U" + n)) { value.name = "*U" + n; break; }
            if (!string.IsNullOrEmpty(value.Name) && Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "duplicate record name " + value.Name);
            db.TransactionManager.TopTransaction?.NoteWrite(this);
            return AddRecord(value);
        }

        internal ObjectId AddRecord(SymbolTableRecord r)
        {
            r.ownerId = ObjectId;
            var id = db.Register(r);
            entries.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name
        {
            get => name;
            set
            {
                if (db != null && value != name && OwnerId.Target is SymbolTable t && t.Has(value)) throw new Runtime.Exception(ErrorStatus.DuplicateKey);
                name = value;
            }
        }
        public bool IsDependent => name.Contains("|");
    }

    /// <summary>A named view; the editor's current view is one too (its centre and size in model space).</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Geometry.Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public Color Color { get => color; set => color = value; }
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsPlottable { get; set; } = true;
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public double TextSize { get; set; }
    }

    public class RegAppTableRecord : SymbolTableRecord { }
    public class DimStyleTableRecord : SymbolTableRecord { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";
        internal List<ObjectId> ents = new List<ObjectId>();
        internal ObjectId layoutId;
        internal string pathName = "";
        Geometry.Point3d origin;

        public bool IsLayout => !layoutId.IsNull;
        public ObjectId LayoutId => layoutId;
        public bool IsAnonymous => name.StartsWith("*U", StringComparison.OrdinalIgnoreCase);
        /// <summary>An xref block: its contents are those of the drawing file at PathName.</summary>
        public bool IsFromExternalReference => pathName.Length > 0;
        public bool IsResolved => IsFromExternalReference && AcStub.Xrefs.Resolve(this) != null;
        public string PathName { get => pathName; set => pathName = value ?? ""; }
        public Geometry.Point3d Origin { get => origin; set => origin = value; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            db.TransactionManager.TopTransaction?.NoteWrite(this);
            // An entity that already belongs to a database is simply given this block as its owner
            // here, whereas AutoCAD refuses such an entity and throws eAlreadyInDb.
            if (entity.db == null) { entity.ownerId = ObjectId; db.Register(entity); }
            else entity.ownerId = ObjectId;
            ents.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        /// <summary>The entity ids, erased ones left out; an xref block lists the file's model space.</summary>
        public IEnumerator GetEnumerator()
        {
            if (IsFromExternalReference) return AcStub.Xrefs.Contents(this).GetEnumerator();
            return ents.Where(e => e.Target != null && !e.IsErased).ToList().GetEnumerator();
        }

        /// <summary>
        /// Both flags are ignored here. The result lists every unerased block reference to this
        /// block, found by scanning the whole database. In AutoCAD, a false directOnly also returns
        /// references nested inside other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var c = new ObjectIdCollection();
            if (db == null) return c;
            foreach (var o in db.AllObjects()) if (o is BlockReference br && !br.IsErased && br.BlockTableRecord == ObjectId) c.Add(br.ObjectId);
            return c;
        }
    }

    public class Layout : DBObject
    {
        internal ObjectId blockTableRecordId;
        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId => blockTableRecordId;
        public int TabOrder { get; set; }
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<string> keys = new List<string>();
        internal List<ObjectId> values = new List<ObjectId>();

        int IndexOf(string key) => keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        public int Count => keys.Count;
        public bool Contains(string entryName) => IndexOf(entryName) >= 0;
        public bool Contains(ObjectId id) => values.Contains(id);
        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no dictionary entry " + entryName);
            return values[i];
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            db.TransactionManager.TopTransaction?.NoteWrite(this);
            newValue.ownerId = ObjectId;
            var id = db.Register(newValue);
            int i = IndexOf(searchKey);
            if (i >= 0) { var old = values[i].Target; if (old != null && old != newValue) old.Erase(); values[i] = id; }
            else { keys.Add(searchKey); values.Add(id); }
            return id;
        }

        public ObjectId Remove(string key)
        {
            int i = IndexOf(key);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no dictionary entry " + key);
            db?.TransactionManager.TopTransaction?.NoteWrite(this);
            var id = values[i];
            keys.RemoveAt(i); values.RemoveAt(i);
            var o = id.Target; if (o != null) o.ownerId = ObjectId.Null;
            return id;
        }
        public void Remove(ObjectId id) { int i = values.IndexOf(id); if (i >= 0) Remove(keys[i]); }

        public IEnumerator GetEnumerator()
        {
            var list = new List<DBDictionaryEntry>();
            for (int i = 0; i < keys.Count; i++) if (!values[i].IsErased) list.Add(new DBDictionaryEntry(keys[i], values[i]));
            return list.GetEnumerator();
        }
    }

    public class Xrecord : DBObject
    {
        internal ResultBuffer data;
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data.AsArray());
            set => data = value == null ? null : new ResultBuffer(value.AsArray());
        }
    }

    /// <summary>
    /// Only some of AutoCAD's DxfCode members are declared here. Codes the real enum names but this
    /// one lacks, such as Color (62) or Subclass (100), must be written as cast numbers.
    /// </summary>
    public enum DxfCode
    {
        Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2, Start = 0,
        XCoordinate = 10, YCoordinate = 20, ZCoordinate = 30, Real = 40, TxtSize = 40, Int16 = 70, Int32 = 90, Int64 = 160,
        Handle = 5, SoftPointerId = 330, HardPointerId = 340, LayerName = 8, Bool = 290,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011, ExtendedDataReal = 1040,
        ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) { TypeCode = (short)typeCode; Value = null; }
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object o) => o is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal List<TypedValue> items = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { items.AddRange(values); }
        public void Add(TypedValue value) => items.Add(value);
        public TypedValue[] AsArray() => items.ToArray();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { ids.AddRange(values); }
        public int Count => ids.Count;
        public ObjectId this[int index] { get => ids[index]; set => ids[index] = value; }
        public int Add(ObjectId value) { ids.Add(value); return ids.Count - 1; }
        public bool Contains(ObjectId value) => ids.Contains(value);
        public void Remove(ObjectId value) => ids.Remove(value);
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        readonly List<DBObject> items = new List<DBObject>();
        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public sealed class IntegerCollection : IEnumerable
    {
        readonly List<int> items = new List<int>();
        public IntegerCollection() { }
        public IntegerCollection(int[] values) { items.AddRange(values); }
        public int Count => items.Count;
        public int Add(int value) { items.Add(value); return items.Count - 1; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class IdMapping : DisposableWrapper, IEnumerable
    {
        internal readonly Dictionary<ObjectId, ObjectId> map = new Dictionary<ObjectId, ObjectId>();
        /// <summary>Sources mapped to a record the destination already had (not cloned).</summary>
        internal readonly HashSet<ObjectId> kept = new HashSet<ObjectId>();
        public IEnumerator GetEnumerator() => map.Select(kv => new IdPair(kv.Key, kv.Value, !kept.Contains(kv.Key))).ToList().GetEnumerator();
    }

    public struct IdPair
    {
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
    }

    public sealed class HostApplicationServices
    {
        /// <summary>The database that commands work on: the active drawing's unless a caller sets another.</summary>
        public static Database WorkingDatabase { get; set; }
    }
}

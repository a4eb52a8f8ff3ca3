// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): database-resident objects and
// transactions. Abort (or Dispose without Commit) rolls every object the transaction touched back.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class DBObject : GraphicsInterface.Drawable
    {
        [NonSerialized] internal Database db;
        [NonSerialized] internal long handle;
        [NonSerialized] internal bool writeEnabled;
        internal ObjectId ownerId;
        internal bool erased;
        internal ResultBuffer xdata;
        internal ObjectId extDict;

        public Database Database => db;
        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(db, handle);
        public override ObjectId Id => ObjectId;
        public Handle Handle => new Handle(handle);
        public ObjectId OwnerId => ownerId;
        public bool IsErased => erased;
        /// <summary>
        /// In this stub the object stops being new once it has a database. In AutoCAD, IsNewObject
        /// stays true for a newly created object until it is first closed, for example when its
        /// transaction commits.
        /// </summary>
        public bool IsNewObject => db == null;
        public bool IsWriteEnabled => writeEnabled || db == null;
        public ObjectId ExtensionDictionary => extDict;

        public void UpgradeOpen() { writeEnabled = true; db?.TransactionManager.TopTransaction?.NoteWrite(this); }
        public void DowngradeOpen() { writeEnabled = false; }

        public void Erase() => Erase(true);
        /// <summary>
        /// There is no write-open check here. AutoCAD throws when Erase is called on an object
        /// opened only for read.
        /// </summary>
        public void Erase(bool erasing)
        {
            if (erased == erasing) return;
            db?.TransactionManager.TopTransaction?.NoteWrite(this);
            erased = erasing;
            db?.RaiseErased(this, erasing);
        }

        /// <summary>
        /// There is no write-open check here. AutoCAD requires the object to be open for write
        /// before it creates an extension dictionary.
        /// </summary>
        public void CreateExtensionDictionary()
        {
            if (!extDict.IsNull) return;
            if (db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var d = new DBDictionary { ownerId = ObjectId };
            extDict = db.Register(d);
        }

        /// <summary>XData of every application ((1001 app) followed by its values).</summary>
        public ResultBuffer XData
        {
            get => xdata == null ? null : new ResultBuffer(xdata.AsArray());
            set
            {
                // Setting XData replaces only the applications the buffer names, as AutoCAD does.
                var incoming = Split(value);
                var current = Split(xdata);
                foreach (var kv in incoming)
                {
                    if (db != null && kv.Key.Length > 0 && !((RegAppTable)db.RegAppTableId.Target).Has(kv.Key))
                        throw new Runtime.Exception(ErrorStatus.InvalidInput, "RegApp not registered: " + kv.Key);
                    current[kv.Key] = kv.Value;
                }
                var all = current.Where(kv => kv.Value.Count > 1).SelectMany(kv => kv.Value).ToArray();
                xdata = all.Length == 0 ? null : new ResultBuffer(all);
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var parts = Split(xdata);
            foreach (var kv in parts)
                if (kv.Key.Equals(applicationName, StringComparison.OrdinalIgnoreCase)) return new ResultBuffer(kv.Value.ToArray());
            return null;
        }

        static Dictionary<string, List<TypedValue>> Split(ResultBuffer rb)
        {
            var d = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
            if (rb == null) return d;
            List<TypedValue> cur = null;
            foreach (var tv in rb.AsArray())
            {
                if (tv.TypeCode == 1001) { cur = new List<TypedValue> { tv }; d[(string)tv.Value] = cur; }
                else cur?.Add(tv);
            }
            return d;
        }

        /// <summary>A copy with the same values, not yet in any database.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(GetType());
            new Persist.Reader(Persist.Snapshot(this), db).ReadFields(c);
            c.ownerId = ObjectId.Null; c.extDict = ObjectId.Null; c.erased = false;
            return c;
        }

        internal virtual void OnLoaded() { }
    }

    public class Transaction : RXObject
    {
        readonly TransactionManager tm;
        internal readonly Transaction Outer;
        readonly Dictionary<DBObject, string> snapshots = new Dictionary<DBObject, string>();
        readonly HashSet<DBObject> written = new HashSet<DBObject>();
        readonly List<DBObject> created = new List<DBObject>();
        bool done;

        internal Transaction(TransactionManager tm, Transaction outer) { this.tm = tm; Outer = outer; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (done) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var o = id.Target ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "object not in the database");
            if (o.erased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            Keep(o);
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && o is Entity e && e.OnLockedLayer())
                    throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
                o.writeEnabled = true; written.Add(o);
            }
            else o.writeEnabled = false;
            return o;
        }

        void Keep(DBObject o)
        {
            if (!snapshots.ContainsKey(o) && !created.Contains(o)) snapshots[o] = Persist.Snapshot(o);
        }
        internal void NoteWrite(DBObject o) { if (done) return; Keep(o); written.Add(o); }
        internal void NoteCreated(DBObject o) { created.Add(o); }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) return;
            if (obj.db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "add the object to the database first");
            if (!created.Contains(obj)) created.Add(obj);
            obj.writeEnabled = true;
        }

        public void Commit()
        {
            if (done) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
            done = true;
            tm.Pop(this);
            if (Outer != null)
            {
                foreach (var kv in snapshots) if (!Outer.snapshots.ContainsKey(kv.Key) && !Outer.created.Contains(kv.Key)) Outer.snapshots[kv.Key] = kv.Value;
                foreach (var o in written) Outer.written.Add(o);
                Outer.created.AddRange(created);
                return;
            }
            foreach (var o in written) { o.writeEnabled = false; if (!created.Contains(o) && o.db != null) o.db.RaiseModified(o); }
            // DBMOD: the drawing now differs from its file
            foreach (var o in written.Concat(created)) if (o.db != null) o.db.Modified = true;
        }

        public void Abort()
        {
            if (done) return;
            done = true;
            tm.Pop(this);
            foreach (var kv in snapshots)
            {
                if (kv.Key.db == null) continue;
                new Persist.Reader(kv.Value, kv.Key.db).ReadFields(kv.Key);
                kv.Key.writeEnabled = false;
            }
            foreach (var o in created) if (o.db != null) o.db.Detach(o);
        }

        protected override void DeleteUnmanagedObject() => Abort();
    }

    public class TransactionManager : RXObject
    {
        readonly Database db;
        readonly Stack<Transaction> stack = new Stack<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }
        public virtual Transaction StartTransaction() { var t = new Transaction(this, TopTransaction); stack.Push(t); return t; }
        /// <summary>
        /// In this stub this is an ordinary nested transaction on the manager's stack, so it
        /// becomes TopTransaction and takes part in nesting. AutoCAD's OpenCloseTransaction is kept
        /// off the transaction manager's stack and does not show as TopTransaction.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public Transaction TopTransaction => stack.Count == 0 ? null : stack.Peek();
        public int NumberOfActiveTransactions => stack.Count;
        public DBObject GetObject(ObjectId id, OpenMode mode) => (TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions)).GetObject(id, mode);
        internal void Pop(Transaction t)
        {
            if (!stack.Contains(t)) return;
            // An outer transaction that ends first ends the inner ones with it.
            while (stack.Peek() != t) stack.Peek().Abort();
            stack.Pop();
        }
    }
}

// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database, its ids,
// objects and transactions, working in memory; files are in the stand-in's own text format (Persist.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle : IEquatable<Handle>
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public bool Equals(Handle o) => Value == o.Value;
        public override bool Equals(object o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly Database db; readonly long h;
        internal ObjectId(Database db, long handle) { this.db = db; h = handle; }
        public static ObjectId Null => default;
        public bool IsNull => db == null || h == 0;
        public bool IsValid => !IsNull && db.Find(h) != null;
        public bool IsErased { get { var o = IsNull ? null : db.Find(h); return o == null || o.IsErased; } }
        public Handle Handle => new Handle(h);
        public Database Database => db;
        public RXClass ObjectClass { get { var o = IsNull ? null : db.Find(h); return o == null ? null : RXObject.GetClass(o.GetType()); } }
        internal DBObject Target => IsNull ? null : db.Find(h);
        public bool Equals(ObjectId o) => (IsNull && o.IsNull) || (db == o.db && h == o.h);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => IsNull ? 0 : h.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + h + ")";
    }

    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 33, AC1032 = 33, Newest = 33 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public sealed class SecurityParameters { }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
    public class ObjectEventArgs : EventArgs
    {
        public DBObject DBObject { get; }
        public ObjectEventArgs(DBObject o) { DBObject = o; }
    }
    public class ObjectErasedEventArgs : EventArgs
    {
        public DBObject DBObject { get; }
        public bool Erased { get; }
        public ObjectErasedEventArgs(DBObject o, bool erased) { DBObject = o; Erased = erased; }
    }

    public sealed partial class Database : RXObject
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        internal long HandSeed { get; set; } = 1;
        internal Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ObjectId blockTable, layerTable, linetypeTable, textStyleTable, regAppTable, dimStyleTable, nod, layoutDict;
        internal ObjectId continuous, byLayer, byBlock, layer0, dimStandard;

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        /// <summary>Changed since it was read or saved (the DBMOD system variable).</summary>
        internal bool Modified;
        public string OriginalFileName => Filename;

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefault();
        }

        void BuildDefault()
        {
            var bt = new BlockTable(); blockTable = Register(bt);
            var lt = new LayerTable(); layerTable = Register(lt);
            var ltt = new LinetypeTable(); linetypeTable = Register(ltt);
            var ts = new TextStyleTable(); textStyleTable = Register(ts);
            var ra = new RegAppTable(); regAppTable = Register(ra);
            var ds = new DimStyleTable(); dimStyleTable = Register(ds);
            var n = new DBDictionary(); nod = Register(n);
            byBlock = ltt.AddRecord(new LinetypeTableRecord { Name = "ByBlock" });
            byLayer = ltt.AddRecord(new LinetypeTableRecord { Name = "ByLayer" });
            continuous = ltt.AddRecord(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            layer0 = lt.AddRecord(new LayerTableRecord { Name = "0", LinetypeObjectId = continuous });
            ts.AddRecord(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            ra.AddRecord(new RegAppTableRecord { Name = "ACAD" });
            dimStandard = ds.AddRecord(new DimStyleTableRecord { Name = "Standard" });
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.AddRecord(ms); bt.AddRecord(ps);
            var layouts = new DBDictionary(); layoutDict = n.SetAt("ACAD_LAYOUT", layouts);
            var model = new Layout { LayoutName = "Model" }; model.blockTableRecordId = ms.ObjectId; ms.layoutId = layouts.SetAt("Model", model);
            var l1 = new Layout { LayoutName = "Layout1" }; l1.blockTableRecordId = ps.ObjectId; ps.layoutId = layouts.SetAt("Layout1", l1);
            Vars["INSUNITS"] = 4; Vars["MEASUREMENT"] = 1; Vars["LTSCALE"] = 1.0; Vars["CLAYER"] = "0"; Vars["TEXTSIZE"] = 2.5;
        }

        // AutoCAD goes down when the working database is disposed under it; here the dispose is refused.
        protected override void DeleteUnmanagedObject()
        {
            if (HostApplicationServices.WorkingDatabase == this)
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "the working database was disposed");
        }

        // ---- object registry ----
        internal ObjectId Register(DBObject o)
        {
            if (o.db == this && !o.ObjectId.IsNull) return o.ObjectId;
            if (o.db != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "object is already in a database");
            long h = HandSeed++;
            Attach(o, h);
            TransactionManager.TopTransaction?.NoteCreated(o);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
            return o.ObjectId;
        }
        /// <summary>Gives an object that is still being filled its handle; ObjectAppended is raised once it is.</summary>
        internal ObjectId Reserve(DBObject o) { Attach(o, HandSeed); TransactionManager.TopTransaction?.NoteCreated(o); return o.ObjectId; }
        internal void RaiseAppended(DBObject o) => ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        internal void Attach(DBObject o, long h) { o.db = this; o.handle = h; objects[h] = o; if (h >= HandSeed) HandSeed = h + 1; }
        internal void Detach(DBObject o) { objects.Remove(o.handle); o.db = null; o.handle = 0; }
        internal DBObject Find(long h) => objects.TryGetValue(h, out var o) ? o : null;
        internal IEnumerable<DBObject> AllObjects() => objects.Values.OrderBy(o => o.handle).ToList();
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int reserved) => Find(objHandle.Value) == null ? ObjectId.Null : new ObjectId(this, objHandle.Value);
        public bool TryGetObjectId(Handle objHandle, out ObjectId id) { id = GetObjectId(false, objHandle, 0); return !id.IsNull; }

        // ---- well-known objects ----
        public ObjectId BlockTableId => blockTable;
        public ObjectId LayerTableId => layerTable;
        public ObjectId LinetypeTableId => linetypeTable;
        public ObjectId TextStyleTableId => textStyleTable;
        public ObjectId RegAppTableId => regAppTable;
        public ObjectId DimStyleTableId => dimStyleTable;
        public ObjectId NamedObjectsDictionaryId => nod;
        public ObjectId LayoutDictionaryId => layoutDict;
        public ObjectId ContinuousLinetype => continuous;
        public ObjectId ByLayerLinetype => byLayer;
        public ObjectId ByBlockLinetype => byBlock;
        public ObjectId LayerZero => layer0;
        public ObjectId Dimstyle { get => dimStandard; set => dimStandard = value; }
        /// <summary>
        /// This always returns model space, unlike AutoCAD, which returns the paper space block
        /// when a layout is the current space.
        /// </summary>
        public ObjectId CurrentSpaceId => ((BlockTable)blockTable.Target)[BlockTableRecord.ModelSpace];
        public ObjectId Clayer
        {
            get { var lt = (LayerTable)layerTable.Target; var n = Vars["CLAYER"] as string; return n != null && lt.Has(n) ? lt[n] : layer0; }
            set { Vars["CLAYER"] = ((LayerTableRecord)value.Target).Name; }
        }
        public UnitsValue Insunits { get => (UnitsValue)Convert.ToInt32(Vars["INSUNITS"]); set => Vars["INSUNITS"] = (int)value; }
        public double Ltscale { get => Convert.ToDouble(Vars["LTSCALE"]); set => Vars["LTSCALE"] = value; }
        /// <summary>
        /// This is always null here, so no password or signing settings ever reach SaveAs.
        /// </summary>
        public SecurityParameters SecurityParameters => null;

        // ---- files ----
        internal void ClearForLoad() { foreach (var o in objects.Values.ToList()) Detach(o); HandSeed = 1; }
        internal void AfterLoad()
        {
            var n = nod;
            foreach (var o in objects.Values)
            {
                if (o is BlockTable) blockTable = o.ObjectId; else if (o is LayerTable) layerTable = o.ObjectId;
                else if (o is LinetypeTable) linetypeTable = o.ObjectId; else if (o is TextStyleTable) textStyleTable = o.ObjectId;
                else if (o is RegAppTable) regAppTable = o.ObjectId; else if (o is DimStyleTable) dimStyleTable = o.ObjectId;
            }
            nod = objects.Values.OfType<DBDictionary>().First(d => d.OwnerId.IsNull).ObjectId;
            var ltt = (LinetypeTable)linetypeTable.Target;
            continuous = ltt["Continuous"]; byLayer = ltt["ByLayer"]; byBlock = ltt["ByBlock"];
            layer0 = ((LayerTable)layerTable.Target)["0"];
            layoutDict = ((DBDictionary)nod.Target).GetAt("ACAD_LAYOUT");
            dimStandard = ((DimStyleTable)dimStyleTable.Target)["Standard"];
        }

        /// <summary>
        /// The open mode, allowCPConversion and password are ignored here, and the whole file is
        /// read into memory without holding it open or locked, unlike AutoCAD, which opens the
        /// drawing with the share mode it is given and uses the password for a protected drawing.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName);
        public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string password) => ReadDwgFile(fileName);
        void ReadDwgFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "file not found: " + fileName);
            Persist.Load(this, File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
            Modified = false;
        }
        public void CloseInput(bool closeFile) { }
        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, null);
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
        {
            var full = Path.GetFullPath(fileName);
            if (bBakAndRename && File.Exists(full)) File.Copy(full, Path.ChangeExtension(full, ".bak"), true);
            File.WriteAllText(full, Persist.Save(this));
            Filename = full;
            Modified = false;
        }

        // ---- xrefs and copies between drawings ----
        /// <summary>Adds an xref block named blockName for the drawing file; a relative path is found next to this drawing.
        /// Its contents are the file's model space, read when first shown (AcStub.Xrefs).</summary>
        public ObjectId AttachXref(string fileName, string blockName)
        {
            var bt = (BlockTable)blockTable.Target;
            return bt.Add(new BlockTableRecord { Name = blockName, PathName = fileName });
        }

        /// <summary>Reads the xrefs' files again, so their blocks show what the files hold now.</summary>
        public void ReloadXrefs(ObjectIdCollection xrefBlockIds)
        {
            foreach (ObjectId id in xrefBlockIds)
                if (id.Target is BlockTableRecord b && b.IsFromExternalReference) AcStub.Xrefs.Forget(b);
        }

        /// <summary>Loads a linetype definition by name from the host's linetype file (acad.lin holds the standard ones).</summary>
        public void LoadLineTypeFile(string ltName, string filename)
        {
            var defs = AcStub.LinFile.Read(filename);
            var ltt = (LinetypeTable)linetypeTable.Target;
            bool any = false;
            foreach (var d in defs)
            {
                if (ltName != "*" && !d.Key.Equals(ltName, StringComparison.OrdinalIgnoreCase)) continue;
                if (ltt.Has(d.Key)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "linetype already loaded: " + d.Key);
                var rec = new LinetypeTableRecord { Name = d.Key, AsciiDescription = d.Value };
                ltt.AddRecord(rec);
                any = true;
            }
            if (!any) throw new Runtime.Exception(ErrorStatus.InvalidInput, "linetype not found in " + filename + ": " + ltName);
        }
    }
}

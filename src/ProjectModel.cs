using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

// The tests drive ProjectScaffold.Run and the other internal engines directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("FentaLix.Tests")]

namespace FentaLix
{
    /// <summary>An xref of the host: its file, its block and where it is inserted.</summary>
    public class XrefInfo
    {
        public string FullPath { get; set; }
        public ObjectId BtrId { get; set; }
        public List<Point3d> Inserts { get; } = new List<Point3d>();
    }

    /// <summary>
    /// A project is a saved host DWG plus floor DWGs in its folder, attached to it as xrefs. The
    /// manifest lists them; it is kept twice: as a JSON sidecar next to the host (readable without
    /// opening any DWG) and as a copy in the host's named-object dictionary (travels with the DWG).
    /// </summary>
    internal static class ProjectModel
    {
        public const string NodKey = "MELBELIX_PROJECT";

        /// <summary>The host's folder, or null while the drawing has never been saved as a .dwg
        /// (it then still carries its template's name, or none).</summary>
        public static string ProjectDir(Database db)
        {
            string f = db?.Filename;
            if (string.IsNullOrEmpty(f) || !Path.IsPathRooted(f)) return null;
            if (!string.Equals(Path.GetExtension(f), ".dwg", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.GetDirectoryName(Path.GetFullPath(f));
        }

        /// <summary>True when the drawing is a .dwg that exists on disk.</summary>
        public static bool IsSavedDwg(Database db) => ProjectDir(db) != null && File.Exists(db.Filename);

        /// <summary>The absolute path of a project file name (relative to the project folder); null when
        /// the name is empty or the host has no folder yet.</summary>
        public static string Resolve(Database db, string file)
        {
            if (string.IsNullOrWhiteSpace(file)) return null;
            try
            {
                if (Path.IsPathRooted(file)) return Path.GetFullPath(file);
                string dir = ProjectDir(db);
                return dir == null ? null : Path.GetFullPath(Path.Combine(dir, file));
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>The path relative to the project folder, or null when it lies outside it.</summary>
        public static string RelativeToProject(Database db, string abs)
        {
            string dir = ProjectDir(db);
            if (dir == null || string.IsNullOrEmpty(abs)) return null;
            string full = Path.GetFullPath(abs), prefix = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full.Substring(prefix.Length) : null;
        }

        /// <summary>The JSON sidecar: "&lt;host name&gt;.ccproject.json" next to the host.</summary>
        public static string ManifestPath(Database db)
        {
            string dir = ProjectDir(db);
            return dir == null ? null : Path.Combine(dir, Path.GetFileNameWithoutExtension(db.Filename) + ".ccproject.json");
        }

        /// <summary>The manifest: the sidecar when it reads, else the host's NOD copy; null when neither exists.</summary>
        public static ProjectManifest Load(Transaction tr, Database db)
        {
            string path = ManifestPath(db);
            if (path != null && File.Exists(path))
            {
                try { var m = ManifestJson.Parse(File.ReadAllText(path)); if (m != null) return m; }
                catch (Exception) { /* a broken sidecar falls back to the NOD copy */ }
            }
            return LoadNod(tr, db);
        }

        /// <summary>The manifest copy in the host's named-object dictionary, or null.</summary>
        public static ProjectManifest LoadNod(Transaction tr, Database db)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(NodKey) || !(tr.GetObject(nod.GetAt(NodKey), OpenMode.ForRead) is Xrecord xr) || xr.Data == null)
                return null;
            var sb = new StringBuilder();
            foreach (TypedValue tv in xr.Data) if (tv.TypeCode == 1) sb.Append((string)tv.Value);
            try { return ManifestJson.Parse(sb.ToString()); }
            catch (Exception) { return null; }
        }

        /// <summary>Writes the manifest into the host's NOD and, when the host is saved, the sidecar,
        /// then has the project watcher take the host's members on afresh.
        /// A failed file write throws, so the caller's transaction drops the NOD copy too.</summary>
        public static void Save(Transaction tr, Database db, ProjectManifest m)
        {
            string json = ManifestJson.Write(m);
            // Xrecord strings are kept short: the text goes in as 250-character pieces.
            var data = new ResultBuffer();
            for (int i = 0; i < json.Length; i += 250) data.Add(new TypedValue(1, json.Substring(i, Math.Min(250, json.Length - i))));
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(NodKey))
                ((Xrecord)tr.GetObject(nod.GetAt(NodKey), OpenMode.ForWrite)).Data = data;
            else
            {
                nod.UpgradeOpen();
                var xr = new Xrecord { Data = data };
                nod.SetAt(NodKey, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            string path = ManifestPath(db);
            if (path != null) File.WriteAllText(path, json);
            ProjectWatcher.NotifyManifestChanged();
        }

        /// <summary>Every xref block of the drawing whose file path can be worked out, with its inserts.
        /// filter, when given, keeps only the xrefs of that file name.</summary>
        public static List<XrefInfo> ListXrefs(Transaction tr, Database db, string filter)
        {
            var list = new List<XrefInfo>();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!btr.IsFromExternalReference) continue;
                string full = Resolve(db, btr.PathName);
                if (full == null) continue;
                if (filter != null && !string.Equals(Path.GetFileName(full), Path.GetFileName(filter), StringComparison.OrdinalIgnoreCase)) continue;
                var x = new XrefInfo { FullPath = full, BtrId = id };
                foreach (ObjectId rid in btr.GetBlockReferenceIds(true, false))
                    x.Inserts.Add(((BlockReference)tr.GetObject(rid, OpenMode.ForRead)).Position);
                list.Add(x);
            }
            return list;
        }

        /// <summary>Where the project file is inserted in the drawing (its first insert), if it is.</summary>
        public static bool XrefOffset(Transaction tr, Database db, string file, out Vector3d offset)
        {
            string abs = Resolve(db, file);
            var x = ListXrefs(tr, db, null).FirstOrDefault(v => v.Inserts.Count > 0 && string.Equals(v.FullPath, abs, StringComparison.OrdinalIgnoreCase));
            offset = x != null ? x.Inserts[0].GetAsVector() : new Vector3d();
            return x != null;
        }

        /// <summary>Attaches the file as an xref and inserts it at the point in model space.</summary>
        public static void AttachIntoHost(Transaction tr, Database db, string abs, Point3d insert)
        {
            // The path is stored relative to the host when it can be, so the project folder can move.
            string path = RelativeToProject(db, abs) ?? abs;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string baseName = Path.GetFileNameWithoutExtension(abs), name = baseName;
            for (int n = 2; bt.Has(name); n++) name = baseName + "-" + n;
            ObjectId xid = db.AttachXref(path, name);
            Txn.AppendToModelSpace(tr, db, new BlockReference(insert, xid));
        }

        /// <summary>Writes a new empty drawing (millimetres, like the plug-in's drafting) to the path.</summary>
        public static void CreateEmptyDwg(string abs)
        {
            using (var db = new Database(true, true))
            {
                db.Insunits = UnitsValue.Millimeters;
                db.SaveAs(abs, DwgVersion.Current);
            }
        }

        /// <summary>
        /// The levels with PlanOrigin in host coordinates: a floor file's level is shifted by its xref's
        /// insert. Manifest floors that have no level record are added from their entries.
        /// </summary>
        public static List<Level> EffectiveLevels(Transaction tr, Database db, List<Level> levels)
        {
            var xrefs = ListXrefs(tr, db, null);
            Vector3d? Shift(string file)
            {
                string abs = Resolve(db, file);
                var x = abs == null ? null : xrefs.FirstOrDefault(v => v.Inserts.Count > 0 && string.Equals(v.FullPath, abs, StringComparison.OrdinalIgnoreCase));
                return x?.Inserts[0].GetAsVector();
            }
            var result = new List<Level>();
            foreach (var l in levels)
            {
                var c = l.Copy();
                var s = Shift(l.SourceFile);
                if (s.HasValue) c.PlanOrigin = l.PlanOrigin + s.Value;
                result.Add(c);
            }
            ProjectManifest m = null;
            try { m = Load(tr, db); } catch (Exception) { }
            if (m != null)
                foreach (var f in m.Floors.Where(f => result.All(l => l.Index != f.Level)))
                    result.Add(new Level
                    {
                        Index = f.Level, Name = f.Name, FFL = f.FFL, Height = f.Height, SourceFile = f.File,
                        PlanOrigin = Point3d.Origin + (Shift(f.File) ?? f.Insert.GetAsVector()),
                    });
            return result.OrderBy(l => l.Index).ToList();
        }

        /// <summary>Visits the host (shift 0) and then each xref'd file once, read from its own drawing,
        /// with the shift that takes its coordinates into the host's.</summary>
        public static void ForEachSource(Transaction tr, Database db, Action<Transaction, Database, Vector3d> visit)
        {
            visit(tr, db, new Vector3d());
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in ListXrefs(tr, db, null))
            {
                if (x.Inserts.Count == 0 || !File.Exists(x.FullPath) || !seen.Add(x.FullPath)) continue;
                var shift = x.Inserts[0].GetAsVector();
                ProjectEdit.ReadFloor(x.FullPath, (t, d) => visit(t, d, shift));
            }
        }
    }
}

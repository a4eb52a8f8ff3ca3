using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// Edits that land in a floor's own file rather than in the host: which floor a host point is on,
    /// and running a body against the floor file's database (then saving it and reloading its xref).
    /// </summary>
    internal static class ProjectEdit
    {
        /// <summary>A floor xref under a host point: its file, its key and the host→file shift.</summary>
        public sealed class FloorHit
        {
            public string AbsPath { get; internal set; }
            /// <summary>The file as the project names it (relative to the project folder).</summary>
            public string File { get; internal set; }
            /// <summary>"L&lt;level&gt;" for a registered level, else the file name without extension.</summary>
            public string FloorKey { get; internal set; }
            /// <summary>Where the file's origin sits in the host: host point - Offset = file point.</summary>
            public Vector3d Offset { get; internal set; }
            internal int Level = -1;
            internal string Name = "";
            internal Point3d Min, Max;
        }

        // A floor file with nothing drawn yet has no extents; until it has, it claims this square
        // (24 m, centred on its insert) so the first walls drawn over its spot go into it.
        const double EmptyFloorSize = 24000;

        /// <summary>The floor whose area holds the host point (the floor file's extents shifted by its
        /// insert), or null when the point is on no floor.</summary>
        public static FloorHit HitTest(Transaction tr, Database db, Point3d pick) => At(Floors(tr, db), pick);

        /// <summary>The same test as HitTest, under the name the agent tools use.</summary>
        public static FloorHit FloorAtWorld(Transaction tr, Database db, Point3d pick) => HitTest(tr, db, pick);

        internal static FloorHit At(List<FloorHit> floors, Point3d p) =>
            floors.FirstOrDefault(f => p.X >= f.Min.X && p.X <= f.Max.X && p.Y >= f.Min.Y && p.Y <= f.Max.Y);

        /// <summary>The floor of the active drawing named by key: "L2" or "2" (level), else its name or file
        /// name, whole or a part of it. Null unless exactly one floor matches.</summary>
        public static FloorHit FindFloor(Transaction tr, string key)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return null;
            var floors = Floors(tr, Txn.ActiveDb);
            string num = key.StartsWith("L", StringComparison.OrdinalIgnoreCase) ? key.Substring(1) : key;
            List<FloorHit> hits;
            if (int.TryParse(num, out int level)) hits = floors.Where(f => f.Level == level).ToList();
            else
            {
                hits = floors.Where(f => key.Equals(f.Name, StringComparison.OrdinalIgnoreCase) || key.Equals(f.FloorKey, StringComparison.OrdinalIgnoreCase)
                                         || key.Equals(f.File, StringComparison.OrdinalIgnoreCase)).ToList();
                if (hits.Count == 0)
                    hits = floors.Where(f => f.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                                             || f.File.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            return hits.Count == 1 ? hits[0] : null;
        }

        /// <summary>
        /// The project's floors that are inserted in the host: the files of the stored levels and of the
        /// manifest, each with its area in host coordinates.
        /// </summary>
        internal static List<FloorHit> Floors(Transaction tr, Database db)
        {
            var named = new List<(int level, string name, string abs)>();
            foreach (var l in BuildingModel.Load(tr, db))
            {
                string abs = ProjectModel.Resolve(db, l.SourceFile);
                if (abs != null) named.Add((l.Index, l.Name, abs));
            }
            ProjectManifest m = null;
            try { m = ProjectModel.Load(tr, db); } catch (Exception) { }
            if (m != null)
                foreach (var f in m.Floors)
                {
                    string abs = ProjectModel.Resolve(db, f.File);
                    if (abs != null && !named.Any(n => string.Equals(n.abs, abs, StringComparison.OrdinalIgnoreCase)))
                        named.Add((f.Level, f.Name, abs));
                }

            var floors = new List<FloorHit>();
            if (named.Count == 0) return floors;
            foreach (var x in ProjectModel.ListXrefs(tr, db, null))
            {
                var n = named.FirstOrDefault(v => string.Equals(v.abs, x.FullPath, StringComparison.OrdinalIgnoreCase));
                if (n.abs == null || x.Inserts.Count == 0 || !System.IO.File.Exists(x.FullPath)) continue;
                var hit = new FloorHit
                {
                    AbsPath = x.FullPath, Offset = x.Inserts[0].GetAsVector(), Level = n.level, Name = n.name ?? "",
                    File = ProjectModel.RelativeToProject(db, x.FullPath) ?? Path.GetFileName(x.FullPath),
                    FloorKey = n.level >= 0 ? "L" + n.level : Path.GetFileNameWithoutExtension(x.FullPath),
                };
                // The xref block lists the file's model space; its extents are the floor's area.
                Extents3d? box = null;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(x.BtrId, OpenMode.ForRead))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    try { var ext = e.GeometricExtents; if (box == null) box = ext; else { var b = box.Value; b.AddExtents(ext); box = b; } }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { /* entities without extents don't count */ }
                }
                Point3d at = x.Inserts[0];
                var half = new Vector3d(EmptyFloorSize / 2, EmptyFloorSize / 2, 0);
                hit.Min = box != null ? box.Value.MinPoint + hit.Offset : at - half;
                hit.Max = box != null ? box.Value.MaxPoint + hit.Offset : at + half;
                floors.Add(hit);
            }
            return floors;
        }

        /// <summary>
        /// Runs the body on the floor file's database in one transaction and saves the file: the open
        /// document when the file is open in this session, else the file read as a side database. The
        /// host's xref of the file is then reloaded. False (with a message) when anything fails; the
        /// file is then left as it was.
        /// </summary>
        public static bool EditFloor(string absPath, Action<Transaction, Database> edit)
        {
            var host = App.DocumentManager.MdiActiveDocument;
            string name = Path.GetFileName(absPath ?? "");
            try
            {
                // A REFEDIT session saves its working set back into the file when it closes, which
                // would overwrite what is written here.
                if (InRefEdit()) throw new InvalidOperationException("an in-place reference edit is open — close it (REFCLOSE) first");
                var doc = OpenDocument(absPath);
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        Run(doc.Database, edit);
                        doc.Database.SaveAs(doc.Database.Filename, true, DwgVersion.Current, doc.Database.SecurityParameters);
                    }
                }
                else
                {
                    using (var db = new Database(false, true))
                    {
                        db.ReadDwgFile(absPath, FileShare.ReadWrite, false, null);
                        // The file must be let go before it can be saved over.
                        db.CloseInput(true);
                        Run(db, edit);
                        db.SaveAs(absPath, DwgVersion.Current);
                    }
                }
                Reload(host, absPath);
                return true;
            }
            catch (Exception ex)
            {
                host?.Editor.WriteMessage("\n[project] could not write into " + name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Runs the body on the floor file's database, read-only (nothing is saved).</summary>
        public static void ReadFloor(string absPath, Action<Transaction, Database> read)
        {
            try
            {
                var doc = OpenDocument(absPath);
                if (doc != null) { Run(doc.Database, read); return; }
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(absPath, FileOpenMode.OpenForReadAndAllShare, false, null);
                    Run(db, read);
                }
            }
            catch (Exception ex)
            {
                App.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[project] could not read " + Path.GetFileName(absPath ?? "") + ": " + ex.Message);
            }
        }

        /// <summary>True while an in-place reference edit (REFEDIT) is open.</summary>
        public static bool InRefEdit()
        {
            try { return !string.IsNullOrEmpty(App.GetSystemVariable("REFEDITNAME") as string); }
            catch (Exception) { return false; }
        }

        static void Run(Database db, Action<Transaction, Database> body)
        {
            // Entities made in the body take their defaults (layer, styles) from the working
            // database, so it is the floor's while the body runs.
            var prev = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = db;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    body(tr, db);
                    tr.Commit();
                }
            }
            finally { HostApplicationServices.WorkingDatabase = prev; }
        }

        static Document OpenDocument(string absPath)
        {
            foreach (Document d in App.DocumentManager)
            {
                string f = d.Database.Filename;
                if (!string.IsNullOrEmpty(f) && string.Equals(Path.GetFullPath(f), Path.GetFullPath(absPath), StringComparison.OrdinalIgnoreCase))
                    return d;
            }
            return null;
        }

        /// <summary>Reloads the host's xrefs of the file so the host shows what was just saved.</summary>
        static void Reload(Document host, string absPath)
        {
            if (host == null) return;
            var ids = new ObjectIdCollection();
            using (host.LockDocument())
            {
                using (var tr = host.Database.TransactionManager.StartTransaction())
                {
                    foreach (var x in ProjectModel.ListXrefs(tr, host.Database, null))
                        if (string.Equals(x.FullPath, Path.GetFullPath(absPath), StringComparison.OrdinalIgnoreCase)) ids.Add(x.BtrId);
                    tr.Commit();
                }
                if (ids.Count > 0) host.Database.ReloadXrefs(ids);
            }
        }
    }
}

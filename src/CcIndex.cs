/*
 * Registers two AutoCAD commands over the project index held by BuildingIndex. CCINDEX runs an
 * update, a full rebuild or a status report inside Txn.Run, and CCINDEXQ parses a query line into
 * an IndexFilter and prints the matching entries. IndexTracker listens to database events on open
 * documents and marks the file and object handle dirty in the index when an object is appended,
 * modified or erased; the status report reads those marks back through DirtyReport. Tracking only
 * happens between Start and Stop. The Layout* classes are plain data holders with non-null default
 * lists and strings that describe the walls, openings, rooms, furniture and notes of a layout
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

// FentaLix — CCINDEX: the project-wide index. CCINDEX maintains the persisted semantic index
// of the whole project — host building + every referenced DWG.
//
//   CCINDEX            → mode prompt: Update / Rebuild / Status  (Enter = Update)
//   CCINDEXQ <query>   → query the index: level=1 type=stair | free text | (empty = all)

namespace FentaLix
{
    // ─────────────────────────────────────────────────────────────── CCINDEX
    public class IndexCommands
    {
        /// <summary>
        /// Resolved on every access, so each command acts on whichever drawing is active when it is
        /// invoked.
        /// </summary>
        static Document Doc => Core.Application.DocumentManager.MdiActiveDocument;

        [CommandMethod("CCINDEX")]
        public void CcIndex()
        {
            var ed = Doc.Editor;
            var opt = new PromptKeywordOptions("\nBuilding index [Update/Rebuild/Status] <Update>: ");
            opt.Keywords.Add("Update");
            opt.Keywords.Add("Rebuild");
            opt.Keywords.Add("Status");
            opt.Keywords.Default = "Update";
            // With AllowNone, pressing Enter returns PromptStatus.None instead of a keyword, and
            // that case is treated as Update below.
            opt.AllowNone = true;
            var pr = ed.GetKeywords(opt);
            // Escape, or any status other than OK or None, ends the command silently.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None)
            {
                return;
            }

            // For example, a bare Enter gives status None, so mode becomes "Update"; typing "R"
            // gives OK with "Rebuild".
            string mode = pr.Status == PromptStatus.OK ? pr.StringResult : "Update";
            if (mode == "Status")
            {
                Status(ed);
                return;
            }

            var sw = Stopwatch.StartNew();
            // Build returns the indexed object count and the number of files it scanned; the
            // rebuild flag is true only for the Rebuild keyword, so both Update and the Enter
            // default pass false.
            var (count, scanned) = Txn.Run(
                (tr, db) => BuildingIndex.Build(tr, db, /*rebuild*/ mode == "Rebuild"));
            sw.Stop();

            // No scanned files means nothing was rescanned, so the shorter message skips the
            // timing and persistence note.
            if (scanned == 0)
            {
                ed.WriteMessage($"\nCCINDEX: up to date — {count} object(s) indexed.");
            }
            else
            {
                ed.WriteMessage($"\nCCINDEX: {count} object(s) across the project — " +
                                $"{scanned} file(s) scanned " +
                                $"in {sw.ElapsedMilliseconds} ms. Persisted next to the host DWG (.ccindex.json).");
            }

            // Breakdown by type.
            foreach (var grp in BuildingIndex.ByType().OrderByDescending(g => g.Count()))
            {
                // Groups come from BuildingIndex.ByType, largest first, with the type key
                // left-aligned and padded to 10 characters.
                ed.WriteMessage($"\n  {grp.Key,-10} {grp.Count()}");
            }
        }

        /// <summary>
        /// Reports the index size, then lists each stale file with a reason: the number of touched
        /// handles if the tracker recorded the file, otherwise a generic change-on-disk note.
        /// </summary>
        static void Status(Editor ed)
        {
            Txn.Run((tr, db) =>
            {
                // Make sure the on-disk snapshot is in memory before diffing.
                BuildingIndex.EnsureLoaded(db);
                ed.WriteMessage($"\nCCINDEX status: {BuildingIndex.Count} object(s) in the index.");

                List<string> stale = BuildingIndex.StaleFiles(tr, db);
                if (stale.Count == 0)
                {
                    ed.WriteMessage("\n  All project files fresh — nothing to rescan.");
                    return;
                }

                ed.WriteMessage($"\n  {stale.Count} file(s) STALE (Update rescans them):");
                var report = BuildingIndex.DirtyReport();
                foreach (string f in stale)
                {
                    string name = Path.GetFileName(f);
                    // Lookup uses the path exactly as StaleFiles returns it, while the tracker
                    // records paths normalized with Path.GetFullPath, so a file appears with a
                    // handle count only when both sides agree on the form.
                    string why = report.TryGetValue(f, out var handles)
                        ? $"{handles.Count} object(s) touched"
                        : "changed on disk / not yet scanned";
                    ed.WriteMessage($"\n    {name} — {why}");
                }
            });
        }

        // ───────────────────────────────────────────────────── CCINDEXQ

        [CommandMethod("CCINDEXQ")]
        public void CcIndexQ()
        {
            var ed = Doc.Editor;
            var pso = new PromptStringOptions("\nQuery (e.g. level=1 type=stair, or free text): ")
            { AllowSpaces = true };
            var pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK)
            {
                return;
            }

            var filter = new IndexFilter();
            var words = new List<string>();
            // Splits on spaces only, so a value cannot contain a space. A token without '=', or
            // one starting with '=', goes to free text. For example, "level=1 type=stair lobby"
            // gives Level 1, Type "stair" and Text "lobby".
            foreach (string tok in (pr.StringResult ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = tok.IndexOf('=');
                if (eq <= 0)
                {
                    words.Add(tok);
                    continue;
                }

                // Keys are case-insensitive but values keep their case; when a key repeats, the
                // later token overwrites the earlier one.
                string key = tok.Substring(0, eq).ToLowerInvariant();
                string val = tok.Substring(eq + 1);
                switch (key)
                {
                    case "level":
                        // An unparsable level such as "level=a" is dropped entirely: it neither
                        // filters nor becomes free text. The same holds for "top" below.
                        if (int.TryParse(val, out int lv))
                        {
                            filter.Level = lv;
                        }
                        break;
                    case "type":
                        filter.Type = val;
                        break;
                    case "file":
                        filter.File = val;
                        break;
                    case "layer":
                        filter.Layer = val;
                        break;
                    case "room":
                        filter.Room = val;
                        break;
                    case "top":
                        if (int.TryParse(val, out int lim))
                        {
                            filter.Limit = lim;
                        }
                        break;
                    default:
                        // An unknown key such as "color=red" is kept whole, equals sign included,
                        // as a free-text word.
                        words.Add(tok);
                        break;
                }
            }

            if (words.Count > 0)
            {
                filter.Text = string.Join(" ", words);   // the rest funnels into the same free-text filter
            }

            // Query receives only the database and the filter; the transaction argument is not
            // passed on.
            var hits = Txn.Run(
                (tr, db) => BuildingIndex.Query(db, filter));

            if (hits.Count == 0)
            {
                // Separates "nothing matched" from "nothing indexed", using the index count to
                // point the user at CCINDEX.
                ed.WriteMessage("\nCCINDEXQ: no matches" +
                                (BuildingIndex.Count == 0
                                    ? " — the index is empty; run CCINDEX first."
                                    : "."));
                return;
            }

            ed.WriteMessage($"\nCCINDEXQ: {hits.Count} match(es):");
            foreach (var h in hits)
            {
                // Empty parts are omitted: no Sub drops the "/sub" suffix, no Handle drops "
                // #handle", and an empty File is printed as "host".
                string sub = h.Sub.Length > 0 ? "/" + h.Sub : "";
                string where = h.File.Length == 0 ? "host" : h.File;
                string hand = h.Handle.Length > 0 ? " #" + h.Handle : "";
                ed.WriteMessage($"\n  [{h.Type}{sub}] L{h.Level} {where}{hand} — {h.Desc}");
            }
        }
    }

    // ─────────────────────────────────────────── AutoCAD-flow tracker

    /// <summary>
    /// Subscribes to each opened database's ObjectAppended/ObjectModified/ObjectErased and marks
    /// any Melbelix-authored object (one carrying the Melbelix marker xdata) as dirty in the index.
    /// Erased objects are marked regardless of the marker. Never authors, never interferes.
    /// </summary>
    internal static class IndexTracker
    {
        /// <summary>
        /// Keyed by Database so that a document which is activated repeatedly, or created and then
        /// activated, is subscribed only once.
        /// </summary>
        static readonly HashSet<Database> hooked = new HashSet<Database>();

        /// <summary>
        /// The started flag makes repeated calls harmless. Documents already open are hooked now,
        /// and later ones are hooked as they are created or activated.
        /// </summary>
        public static void Start()
        {
            if (started)
            {
                return;
            }
            started = true;
            var dm = Core.Application.DocumentManager;
            dm.DocumentCreated += OnDocEvent;
            dm.DocumentActivated += OnDocEvent;
            foreach (Document d in dm)
            {
                Hook(d);
            }
        }

        static bool started;

        /// <summary>
        /// Failures while detaching the document-manager handlers are swallowed, so every hooked
        /// database is still unhooked. Clearing the set lets a later Start hook them again.
        /// </summary>
        public static void Stop()
        {
            if (!started)
            {
                return;
            }
            started = false;
            try
            {
                var dm = Core.Application.DocumentManager;
                dm.DocumentCreated -= OnDocEvent;
                dm.DocumentActivated -= OnDocEvent;
            }
            catch { }
            foreach (var db in hooked)
            {
                Unhook(db);
            }
            hooked.Clear();
        }

        /// <summary>
        /// Every event handler swallows exceptions, so a failure here never propagates into
        /// AutoCAD's event dispatch.
        /// </summary>
        static void OnDocEvent(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Hook(e?.Document);
            }
            catch { }
        }

        static void Hook(Document doc)
        {
            Database db = doc?.Database;
            if (db == null || hooked.Contains(db))
            {
                return;
            }
            db.ObjectAppended += OnObjectTouched;
            db.ObjectModified += OnObjectTouched;
            db.ObjectErased += OnObjectErased;
            hooked.Add(db);
        }

        static void Unhook(Database db)
        {
            try
            {
                db.ObjectAppended -= OnObjectTouched;
                db.ObjectModified -= OnObjectTouched;
                db.ObjectErased -= OnObjectErased;
            }
            catch { }
        }

        /// <summary>
        /// Appends and modifications count only for entities that carry the marker.
        /// </summary>
        static void OnObjectTouched(object sender, ObjectEventArgs e)
        {
            try
            {
                Mark(sender as Database, e?.DBObject, requireMarker: true);
            }
            catch { }
        }

        /// <summary>
        /// Erasures are marked even without a marker, so erasing an unmarked entity still dirties
        /// its file.
        /// </summary>
        static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try
            {
                Mark(sender as Database, e?.DBObject, requireMarker: false);
            }
            catch { }
        }

        /// <summary>
        /// Non-entities and databases without a usable saved filename are ignored. A marker read
        /// that throws counts as no marker. If the handle cannot be read, the file is still marked
        /// dirty with an empty handle. For example, modifying an unmarked line does nothing, but
        /// erasing it records its file and handle.
        /// </summary>
        static void Mark(Database db, DBObject obj, bool requireMarker)
        {
            if (db == null || !(obj is Entity ent))
            {
                return;
            }
            string marker = null;
            try
            {
                marker = WallXData.Marker(ent);
            }
            catch { }
            if (marker == null && requireMarker)
            {
                return;                      // append/modify of a non-Melbelix object: ignore
            }

            string dbFull;
            try
            {
                // Normalizing to a full path keeps dirty entries for the same drawing under one
                // key, whatever relative form Filename holds.
                dbFull = string.IsNullOrEmpty(db.Filename) ? null : Path.GetFullPath(db.Filename);
            }
            catch
            {
                dbFull = null;
            }
            if (dbFull == null)
            {
                return;                      // unsaved drawing: attribution unclear; skip
            }

            string handle = "";
            try
            {
                handle = ent.Handle.ToString();
            }
            catch { }

            BuildingIndex.MarkDirty(dbFull, handle);
        }
    }

    // ─────────────────────────────────────────────────────────────── payloads

    /// <summary>Wall evidence of a layout plan (empty Path = no walls).</summary>
    internal sealed class LayoutWall
    {
        /// <summary>
        /// Points of the wall run in order; an empty list means the plan has no wall evidence.
        /// </summary>
        public List<Point3d> Path = new List<Point3d>();
        public double WidthMm;
        public string Role = "";
    }

    /// <summary>A door/window to author, with optional swing and hinge hints.</summary>
    internal sealed class LayoutOpening
    {
        public Point3d Center;
        public double WidthMm;
        public string Family = "";
        public string TypeKey = "";
        /// <summary>
        /// Null means no hint was given, because both hints are optional.
        /// </summary>
        public Point3d? SwingHint;
        public Point3d? HingeHint;
        public string FromRoom = "";
        public string ToRoom = "";
        public int HostWall = -1;
        public string Note = "";
    }

    /// <summary>A room to author (name + optional type + boundary polygon).</summary>
    internal sealed class LayoutRoom
    {
        public string Name = "";
        public string Type = "";
        public List<Point3d> Boundary = new List<Point3d>();
        public string Note = "";
    }

    /// <summary>A furniture item to author.</summary>
    internal sealed class LayoutFurniture
    {
        public Point3d Center;
        public double Rotation = 0.0;
        public string Role = "";
        public string Room = "";
    }

    /// <summary>A layout plan: walls, openings, rooms, furniture and notes.</summary>
    internal sealed class LayoutPlan
    {
        /// <summary>
        /// All collections start empty rather than null, so consumers can iterate them without null
        /// checks.
        /// </summary>
        public List<LayoutWall> Walls = new List<LayoutWall>();
        public List<LayoutOpening> Openings = new List<LayoutOpening>();
        public List<LayoutRoom> Rooms = new List<LayoutRoom>();
        public List<LayoutFurniture> Furniture = new List<LayoutFurniture>();
        public List<string> Notes = new List<string>();
    }
}

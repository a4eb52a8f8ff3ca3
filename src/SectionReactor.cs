using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace FentaLix
{
    /// <summary>
    /// Keeps authored sections up to date: you edit the plan, the section follows. An
    /// append/modify/erase against our geometry marks the session dirty, and the next idle
    /// (or a save command) checks the content hash once: hash changed → every authored
    /// section on this drawing whose stored hash differs is rebuilt from its own parameters;
    /// hash unchanged → nothing is touched.
    /// </summary>
    public static class SectionReactor
    {
        /// <summary>
        /// Only one document is watched at a time; activation rebinds these handlers to the newly
        /// active document.
        /// </summary>
        private static Document boundDoc;
        private static Database boundDb;
        private static bool started;
        private static bool idleHooked;
        private static bool dirty;
        /// <summary>
        /// Set at command start and cleared when any command ends, cancels or fails, so a failed
        /// undo cannot leave events ignored.
        /// </summary>
        private static bool inUndoRedo;

        // Explicit gate: while held, object events do not mark the session dirty.
        // Depth-counted because operations could nest.
        private static int suspendDepth;

        /// <summary>True while an authored-section operation holds a temporary suspend.</summary>
        public static bool Suspended { get { return suspendDepth > 0; } }
        public static void Suspend() { suspendDepth++; }
        public static void Resume()
        {
            // Clamped at zero so an unmatched Resume cannot push the depth negative and swallow a
            // later Suspend.
            if (suspendDepth > 0) suspendDepth--;
        }

        public static void Start()
        {
            // Repeated Start calls would otherwise add the document-manager handlers twice and
            // double every event.
            if (started) return;
            started = true;
            var dm = Application.DocumentManager;
            dm.DocumentActivated += OnDocumentActivated;
            dm.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            Enable(dm.MdiActiveDocument);
        }

        public static void Stop()
        {
            try
            {
                var dm = Application.DocumentManager;
                dm.DocumentActivated -= OnDocumentActivated;
                dm.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }
            catch { }
            // Unbinding comes before the idle unhook so no further object event can re-add the
            // idle handler after it is removed.
            Disable();
            if (idleHooked)
            {
                try { Application.Idle -= OnIdle; } catch { }
                idleHooked = false;
            }
            started = false;
        }

        private static void Enable(Document doc)
        {
            // Reactivating the bound document is a no-op; any other document first has its
            // predecessor unbound.
            if (doc == null || doc == boundDoc) return;
            Disable();
            boundDoc = doc;
            boundDb = doc.Database;
            boundDb.ObjectAppended += OnObjectEvent;
            boundDb.ObjectModified += OnObjectEvent;
            boundDb.ObjectErased += OnObjectErased;
            boundDoc.CommandWillStart += OnCommandWillStart;
            boundDoc.CommandEnded += OnCommandEnded;
            boundDoc.CommandCancelled += OnCommandEnded;
            boundDoc.CommandFailed += OnCommandEnded;
        }

        private static void Disable()
        {
            if (boundDb != null)
            {
                try
                {
                    boundDb.ObjectAppended -= OnObjectEvent;
                    boundDb.ObjectModified -= OnObjectEvent;
                    boundDb.ObjectErased -= OnObjectErased;
                }
                catch { }
            }
            if (boundDoc != null)
            {
                try
                {
                    boundDoc.CommandWillStart -= OnCommandWillStart;
                    boundDoc.CommandEnded -= OnCommandEnded;
                    boundDoc.CommandCancelled -= OnCommandEnded;
                    boundDoc.CommandFailed -= OnCommandEnded;
                }
                catch { }
            }
            boundDb = null;
            boundDoc = null;
            // A command interrupted by a document switch never reaches CommandEnded here, so the
            // undo flag is reset with the binding.
            inUndoRedo = false;
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (e?.Document != null) Enable(e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Unbinds only when the destroyed document is the bound one; the next activation
            // binds again.
            if (e?.Document == boundDoc) Disable();
        }

        // Undo/Redo fire many object events for a single user step; those are ignored
        // instead of marking the session dirty.
        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            inUndoRedo = IsUndoRedo(e?.GlobalCommandName);
            // Save commands get a synchronous flush so the saved file holds the current
            // section. The hash check makes this a no-op when nothing changed.
            if (IsSave(e?.GlobalCommandName)) FlushPending();
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            inUndoRedo = false;
        }

        private static bool IsSave(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Prefixes such as "_.QSAVE" or "-SAVE" reduce to the bare name, so every spelling of
            // the command matches.
            var n = name.TrimStart('_', '.', '-', '*').ToUpperInvariant();
            return n == "QSAVE" || n == "SAVE" || n == "SAVEAS" || n == "SAVEALL";
        }

        /// <summary>
        /// Settle the session's sections in place: if edits marked the session dirty,
        /// rebuild the sections now instead of waiting for the idle sweep.
        /// </summary>
        public static void FlushPending()
        {
            if (!dirty) return;
            // Cleared before the rebuild so edits made during it are not lost, and a failing
            // rebuild is not retried in a loop.
            dirty = false;
            try { Regenerate(false); } catch { }
        }

        private static bool IsUndoRedo(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.TrimStart('_', '.', '-', '*').ToUpperInvariant();
            return n == "U" || n == "UNDO" || n == "REDO" || n == "MREDO";
        }

        private static bool Relevant(DBObject o)
        {
            var e = o as Entity;
            // Section geometry carries our data too; without excluding it, every rebuild would
            // mark the session dirty again.
            return e != null && WallXData.IsOurs(e) && WallXData.Marker(e) != "SECTION";
        }

        private static void OnObjectEvent(object sender, ObjectEventArgs e)
        {
            if (suspendDepth > 0 || inUndoRedo) return;
            try
            {
                if (Relevant(e.DBObject)) Mark();
            }
            catch { }
        }

        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (suspendDepth > 0 || inUndoRedo) return;
            try
            {
                // Unerase also raises this event with Erased false; only a real erase counts.
                if (e.Erased && Relevant(e.DBObject)) Mark();
            }
            catch { }
        }

        private static void Mark()
        {
            dirty = true;
            // The idle handler is attached once per dirty period however many events arrive.
            if (idleHooked) return;
            idleHooked = true;
            try { Application.Idle += OnIdle; }
            catch { idleHooked = false; }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Detached on every run, so idle work happens once per marked batch rather than on
            // every idle tick.
            try { Application.Idle -= OnIdle; } catch { }
            idleHooked = false;
            // Not while an in-place reference edit is open: what is drawn then joins its working
            // set and would be saved into the xref's file. The next mark (the edit closing) runs it.
            if (ProjectEdit.InRefEdit()) return;
            if (!dirty) return;
            dirty = false;
            try { Regenerate(false); } catch { }
        }

        /// <summary>
        /// Rebuild every authored section whose source geometry changed since its last
        /// build. `force` rebuilds all of them regardless. Returns the number rebuilt.
        /// </summary>
        public static int Regenerate(bool force)
        {
            int rebuilt = 0;
            // Both reactors are suspended so the generator's own appends and erases do not mark
            // the plan dirty or trigger wall handling.
            Suspend();
            WallReactor.Suspend();
            try
            {
                Txn.Run((tr, db) =>
                {
                    var views = SectionStore.LoadAll(tr, db);
                    // With no stored sections the layers are never unlocked, so the early return
                    // needs no relock.
                    if (views.Count == 0) return;
                    // Our own structural layers are locked between operations, so the
                    // generator's erase/append against them needs an open window.
                    LayerStandards.SetLocked(tr, db, "EXT-WALLS", false);
                    LayerStandards.SetLocked(tr, db, "INT-WALLS", false);
                    LayerStandards.SetLocked(tr, db, "A-AREA", false);
                    try
                    {
                        // One hash for the whole drawing is compared against every view; a view is
                        // rebuilt when its stored hash differs, e.g. 0 on a never-built view.
                        long hash = SectionStore.ContentHash(tr, db);
                        foreach (var v in views)
                        {
                            if (!force && v.Hash == hash) continue;
                            SectionGenerator.Build(tr, db, v);
                            // Saved after a successful build only; if Build throws, the stored
                            // hash stays stale and the next pass retries.
                            v.Hash = hash;
                            SectionStore.Save(tr, db, v);
                            rebuilt++;
                        }
                    }
                    finally
                    {
                        // Relocked in finally so a failed build does not leave the structural
                        // layers editable.
                        LayerStandards.SetLocked(tr, db, "EXT-WALLS", true);
                        LayerStandards.SetLocked(tr, db, "INT-WALLS", true);
                        LayerStandards.SetLocked(tr, db, "A-AREA", true);
                    }
                });
            }
            finally
            {
                WallReactor.Resume();
                Resume();
            }
            return rebuilt;
        }
    }
}

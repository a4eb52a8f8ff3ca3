using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// WALL REACTOR
    /// One observer for every heal the drawing asks for.
    /// A user direct-edits one of our entities (grip, properties, stretch…) or
    /// erases one, and the walls around it go stale.  Commands build, they do
    /// not react, so the reactor does the tending at idle.  Commands suspend it
    /// while they write: their own passes already agree.
    /// </summary>
    public static class WallReactor
    {
        /// <summary>Markers whose appended copies may be duplicates that need removing.</summary>
        private static bool NeedsDedup(string marker)
        {
            return marker == "AXIS" || marker == "COL" || marker == "OPSYM";
        }

        /// <summary>Markers the heal DERIVES: editing one of these does not trigger a heal,
        /// since the heal would discard the edit.</summary>
        private static bool IsDerived(string marker)
        {
            return marker == "COMP" || marker == "ROOM" || marker == "ROOMTAG"
                || marker == "FURNISH" || marker == "BEAM" || marker == "SLAB"
                || marker == "PLINTH" || marker == "PARAPET" || marker == "SECTION"
                || marker == "SCHED";
        }

        private static Document boundDoc;
        private static Database boundDb;
        private static bool started;

        // Source IDs whose entity was erased; their satellites are removed
        // at the next pass.
        private static readonly HashSet<Guid> pendingDeletes = new HashSet<Guid>();
        private static readonly HashSet<Guid> pendingStairDeletes = new HashSet<Guid>();
        private static readonly HashSet<Guid> pendingComponentDeletes = new HashSet<Guid>();
        private static readonly HashSet<Guid> pendingRoomDeletes = new HashSet<Guid>();
        private static readonly List<Point3d> dirtyPoints = new List<Point3d>();
        private static bool idleHooked;
        private static bool dirty;

        /// <summary>UNDO/REDO are replaying the database state of an EARLIER
        /// moment; letting the reactor answer that replay with a heal writes a
        /// new change into the middle of the very rewind the user asked for.</summary>
        private static bool inUndoRedo;

        /// <summary>Nesting depth of Suspend/Resume.</summary>
        private static int suspendDepth;

        /// <summary>When set, the next pass heals the whole drawing instead of
        /// only the noted points.</summary>
        private static bool globalDirty;

        /// <summary>
        /// Suspend and Resume nest, and the reactor listens again only when every Suspend has been
        /// matched by a Resume.
        /// </summary>
        public static bool Suspended { get { return suspendDepth > 0; } }
        public static void Suspend() { suspendDepth++; }
        /// <summary>
        /// Resume never drops below zero, so an extra Resume cannot cancel a later Suspend.
        /// </summary>
        public static void Resume() { if (suspendDepth > 0) suspendDepth--; }

        /// <summary>Subscribe once; rebind on activate.</summary>
        public static void Start()
        {
            // Start is idempotent; a second call would attach the document-manager handlers twice.
            if (started)
                return;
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

            Disable();
            if (idleHooked)
            {
                // Queued removals and points are not cleared here, so they wait until a later
                // Start or FlushPending.
                try { Application.Idle -= OnIdle; } catch { }
                idleHooked = false;
            }
            started = false;
        }

        /// <summary>Bind to a document's database and command stream.</summary>
        public static void Enable(Document doc)
        {
            // Rebinding to the same document would subscribe every handler twice, so it is
            // skipped; a different document first unbinds the old one.
            if (doc == null || doc == boundDoc)
                return;
            // Disable also clears inUndoRedo, so an undo flag from the previous document never
            // carries over.
            Disable();

            boundDoc = doc;
            boundDb = doc.Database;
            boundDb.ObjectModified += OnObjectModified;
            boundDb.ObjectErased += OnObjectErased;
            boundDb.ObjectAppended += OnObjectAppended;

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
                    boundDb.ObjectModified -= OnObjectModified;
                    boundDb.ObjectErased -= OnObjectErased;
                    boundDb.ObjectAppended -= OnObjectAppended;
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
            // The pending sets, points and dirty flags survive a rebind, so the next pass runs
            // against whichever database Txn.Run uses at that point.
            inUndoRedo = false;
        }

        /// <summary>
        /// Run any pending removals and heal now instead of waiting for idle.
        /// </summary>
        public static void FlushPending()
        {
            // Process swallows its own failures, so a save or a command is never interrupted by a
            // failed heal.
            try { Process(); }
            catch { }
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (e?.Document != null)
                Enable(e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Only the destruction of the bound document unbinds it; the next
            // activation binds again. Queued IDs and points are not cleared here.
            if (e?.Document == null || e.Document == boundDoc)
                Disable();
        }

        // The command's global name tells whether an undo/redo is replaying.
        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            // This flag is set per command and cleared when the command ends, is cancelled or
            // fails, so one interrupted undo cannot keep the reactor muted.
            inUndoRedo = IsUndoRedo(e?.GlobalCommandName);
            // Settle pending heals before a save writes the drawing.
            if (IsSave(e?.GlobalCommandName)) FlushPending();
        }

        /// <summary>True for the save commands.</summary>
        private static bool IsSave(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Leading '_', '.', '-' and '*' are stripped and the name is upper-cased, so "_qsave"
            // and "-SAVEAS" both match.
            string c = name.TrimStart('_', '.', '-', '*').ToUpperInvariant();
            return c == "QSAVE" || c == "SAVE" || c == "SAVEAS" || c == "SAVEALL";
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            inUndoRedo = false;
        }

        private static bool IsUndoRedo(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            string core = name.TrimStart('_', '.', '-', '*').ToUpperInvariant();
            return core == "U" || core == "UNDO" || core == "REDO" || core == "MREDO";
        }

        private static void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            // Every database handler drops its event while suspended or during undo/redo, so those
            // changes are never queued or healed afterwards.
            if (suspendDepth > 0 || inUndoRedo) return;
            try
            {
                // An appended duplicate has no source of its own to ask, so
                // dedup needs the whole drawing as it now stands.
                Entity ent = e.DBObject as Entity;
                // Only appended dedup markers trigger a heal, and that heal always covers the
                // whole drawing; other appends are ignored.
                if (ent != null && WallXData.IsOurs(ent) && NeedsDedup(WallXData.Marker(ent)))
                    RequestHeal();
            }
            catch { }
        }

        private static void OnObjectModified(object sender, ObjectEventArgs e)
        {
            if (suspendDepth > 0 || inUndoRedo)
                return;
            try
            {
                Entity ent = e.DBObject as Entity;
                // Edits to derived markers are ignored, since a heal would regenerate those
                // entities and discard the user's change.
                if (ent != null && WallXData.IsOurs(ent) && !IsDerived(WallXData.Marker(ent)))
                {
                    NotePoint(ent);
                    Mark();
                }
            }
            catch { }
        }

        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (suspendDepth > 0 || inUndoRedo) return;
            try
            {
                // The erased event also fires when an erase is reversed; only a true erase queues
                // satellite removals.
                if (!e.Erased)
                    return;
                Entity ent = e.DBObject as Entity;
                if (ent == null || !WallXData.IsOurs(ent))
                    return;

                // A schedule is an OUTPUT of the drawing, not one of its facts;
                // its erase is not healed over.
                if (WallXData.Marker(ent) == "SCHED")
                    return;

                Guid symbolId;
                // Remember the erased source's ID so its satellites are removed
                // at the next pass.
                if (WallXData.TryReadSymbolId(ent, out symbolId))
                {
                    pendingDeletes.Add(symbolId);
                }
                else
                {
                    Guid stairId;
                    if (WallXData.TryReadId(ent, "STAIR", out stairId))
                    {
                        pendingStairDeletes.Add(stairId);
                    }
                    else
                    {
                        Guid componentId;
                        if (WallXData.TryReadId(ent, "COMP", out componentId))
                        {
                            pendingComponentDeletes.Add(componentId);
                        }
                        else
                        {
                            Guid roomId;
                            if (WallXData.TryReadId(ent, "ROOM", out roomId))
                                pendingRoomDeletes.Add(roomId);
                        }
                    }
                }

                // The erased entity's position is noted as well, so the walls around it are healed
                // even when no ID matched.
                NotePoint(ent);
                Mark();
            }
            catch { }
        }

        /// <summary>
        /// Ask for a heal of the whole drawing at the next idle.
        /// </summary>
        public static void RequestHeal()
        {
            globalDirty = true;
            Mark();
        }

        private static void NotePoint(Entity e)
        {
            try
            {
                // The midpoint of the extents is projected to Z = 0. For example, extents (0,0,0)
                // to (4,2,3) give the point (2,1,0).
                Extents3d ex = e.GeometricExtents;
                var mid = new Point3d(
                    (ex.MinPoint.X + ex.MaxPoint.X) / 2,
                    (ex.MinPoint.Y + ex.MaxPoint.Y) / 2,
                    0);
                dirtyPoints.Add(mid);
            }
            catch
            {
                // An entity with no geometry cannot be localized; fall back to full.
                globalDirty = true;
            }
        }

        /// <summary>Coalesce many modified events into one scoped pass at idle.</summary>
        private static void Mark()
        {
            dirty = true;
            // While a pass is already hooked, further events only set dirty, so a burst of
            // modifications collapses into one idle pass.
            if (idleHooked)
                return;
            idleHooked = true;
            // If hooking fails the flag is reset so a later Mark tries again; the dirty state and
            // queued IDs are kept meanwhile.
            try { Application.Idle += OnIdle; }
            catch { idleHooked = false; }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unhooking first makes each Mark schedule exactly one pass; an edit raised during
            // Process hooks a fresh idle instead of being lost.
            try { Application.Idle -= OnIdle; }
            catch { }
            idleHooked = false;
            Process();
        }

        private static void Process()
        {
            // An in-place reference edit's walls keep their opening records in the xref's own
            // file, so a heal here would close their gaps and drop their doors; the pass waits
            // until the edit is closed.
            if (ProjectEdit.InRefEdit()) return;
            // Pending removals run even when no edit marked the reactor dirty.
            bool remove = pendingDeletes.Count > 0 || pendingStairDeletes.Count > 0 ||
                pendingComponentDeletes.Count > 0 || pendingRoomDeletes.Count > 0;
            // Returns early only when nothing was marked and nothing is queued; an idle with
            // neither does no transaction and no heal.
            if (!dirty && !remove)
                return;
            dirty = false;

            if (remove)
            {
                // The sets are copied and cleared before the transaction, so an ID that fails to
                // remove is dropped rather than retried on every idle.
                List<Guid> ops = new List<Guid>(pendingDeletes);
                List<Guid> stairs = new List<Guid>(pendingStairDeletes);
                List<Guid> comps = new List<Guid>(pendingComponentDeletes);
                List<Guid> rooms = new List<Guid>(pendingRoomDeletes);
                pendingDeletes.Clear();
                pendingStairDeletes.Clear();
                pendingComponentDeletes.Clear();
                pendingRoomDeletes.Clear();
                try
                {
                    Txn.Run((tr, db) =>
                    {
                        foreach (Guid id in ops)
                            OpeningStore.Remove(tr, db, id);
                        foreach (Guid id in stairs)
                            StairStore.Remove(tr, db, id);
                        foreach (Guid id in comps)
                            ComponentStore.Remove(tr, db, id);
                        foreach (Guid id in rooms)
                            RoomStore.Remove(tr, db, id);
                    });
                }
                catch { }
            }

            // A null point list means heal the whole drawing; a copy is taken so clearing
            // dirtyPoints does not empty what the healer receives.
            List<Point3d> points = globalDirty ? null : new List<Point3d>(dirtyPoints);
            dirtyPoints.Clear();
            globalDirty = false;

            try { WallHealer.Heal(points); }
            catch { }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
namespace FentaLix
{
    /// <summary>
    /// <para>The project's keep-things-current behaviour. Per project host that carries a
    /// manifest, while ON: switching AWAY from an edited project drawing saves it at once,
    /// project files that change on disk get their xrefs reloaded in the active host, stale
    /// section views are regenerated, and finished edit commands schedule one masterplan push.
    /// It never autosaves a drawing that has no changes.</para>
    /// </summary>
    public static class ProjectWatcher
    {
        /// <summary>
        /// Per-host watch state: project folder, directory watcher, the resolved member files and
        /// the last write time seen for each.
        /// </summary>
        sealed class HostState
        {
            public string Dir;
            public FileSystemWatcher Fsw;
            public bool CmdHooked;
            public readonly System.Collections.Generic.Dictionary<string, long> LastSeen =
                new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public readonly System.Collections.Generic.HashSet<string> Members =
                new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Keyed by Document; entries are removed when the document is destroyed or loses its
        /// manifest.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Document, HostState> hosts =
            new System.Collections.Generic.Dictionary<Document, HostState>();
        static bool enabled = true;
        static bool started;
        /// <summary>
        /// The flags are set from FileSystemWatcher threads and read on the idle handler, so they
        /// are volatile.
        /// </summary>
        static volatile bool pinged;        // a project file changed since the last reconcile
        static volatile bool manifestDirty; // the manifest changed — refresh membership
        // A host that changed locally since its last push needs one masterplan push.
        // pushPending is raised by local edits and host switches; a FAIL outcome sets
        // pushBlocked so a persistent failure does not retry in a loop — it retries once
        // per deliberate host switch instead.
        static volatile bool pushPending;
        static volatile bool pushBlocked;
        static bool InRefEdit() => ProjectEdit.InRefEdit();
        public static bool Enabled => enabled;
        public static void SetEnabled(bool on)
        {
            enabled = on;
            // Turning on forces one reconcile, so changes made while it was off are picked up.
            if (on) pinged = true;
        }
        public static void NotifyManifestChanged()
        {
            manifestDirty = true;
            pinged = true;
        }
        public static void Start()
        {
            // Guards against subscribing the handlers twice.
            if (started) return;
            started = true;
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentActivated += OnDocumentActivated;
            dm.DocumentToBeDeactivated += OnDocumentToBeDeactivated;
            dm.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            RegisterOrRefresh(dm.MdiActiveDocument);
        }
        public static void Stop()
        {
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                dm.DocumentActivated -= OnDocumentActivated;
                dm.DocumentToBeDeactivated -= OnDocumentToBeDeactivated;
                dm.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }
            catch { }
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; } catch { }
            foreach (System.Collections.Generic.KeyValuePair<Document, HostState> kv in hosts)
            {
                if (kv.Value.CmdHooked) try { kv.Key.CommandEnded -= OnHostCommandEnded; } catch { }
                DisposeFsw(kv.Value);
            }
            hosts.Clear();
            started = false;
        }
        public static void Report(Editor ed)
        {
            ed.WriteMessage("\nProject watcher: " + (enabled ? "ON" : "OFF") +
                " — auto-save on tab switch, auto-reload changed xrefs, auto-regen stale sections.");
            // An empty host list means no open drawing has a readable manifest.
            if (hosts.Count == 0) { ed.WriteMessage("\n  No project host registered (open a drawing that has a CCPROJECT manifest)."); return; }
            foreach (System.Collections.Generic.KeyValuePair<Document, HostState> kv in hosts)
                ed.WriteMessage($"\n  host {Path.GetFileName(SafePath(kv.Key))} — watching {kv.Value.Members.Count} project file(s) in {kv.Value.Dir}");
        }
        static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                RegisterOrRefresh(e?.Document);
                // HOST switch = the user's deliberate point: one push for this host, then
                // one reconcile pass.
                if (enabled && e?.Document != null && hosts.ContainsKey(e.Document))
                { pushPending = true; pushBlocked = false; /* fresh look counts as a retry */ Reconcile(e.Document); }
            }
            catch { }
        }
        static void OnHostCommandEnded(object sender, CommandEventArgs e)
        {
            // A finished COMMAND on this host may have changed its geometry. Navigation,
            // undo and save commands are ignored (the push itself no-ops when nothing changed).
            if (!enabled) return;
            // Leading '_', '.', '-' and '*' are stripped so prefixed forms such as "_.QSAVE" match
            // the same ignore list.
            switch ((e?.GlobalCommandName ?? "").TrimStart('_', '.', '-', '*').ToUpperInvariant())
            {
                case "U": case "UNDO": case "REDO": case "ZOOM": case "SAVE": case "MREDO":
                case "REGEN": case "QSAVE": case "PAN": case "REGENALL": case "SAVEAS":
                // The push command itself is ignored, so a push never schedules another push.
                case "CCPUSH": case "":
                    return;
                default:
                    pushPending = true;
                    return;
            }
        }
        static void OnDocumentToBeDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            if (!enabled) return;
            try
            {
                var doc = e?.Document;
                var path = SafePath(doc);
                // Only files listed in some host's manifest are auto-saved; other drawings are
                // left to the user.
                if (path == null || !IsMember(path)) return;
                short dbmod = 0;
                // If DBMOD cannot be read it stays 0, so a failed read never triggers a save.
                try { dbmod = Convert.ToInt16(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")); }
                catch { }
                if (dbmod == 0) return; // nothing changed on THIS host — never autosave underneath the user
                using (doc.LockDocument())
                    doc.Database.SaveAs(path, true, DwgVersion.Current, doc.Database.SecurityParameters);
                Msg(doc, "[project] auto-saved " + Path.GetFileName(path) + ".");
                pinged = true;
            }
            catch (System.Exception ex) { try { Msg(e?.Document, "[project] auto-save failed: " + ex.Message); } catch { } }
        }
        static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (e?.Document != null && hosts.TryGetValue(e.Document, out var st))
                {
                    // Unhook and dispose before removal, so a destroyed document keeps no handler
                    // or watcher alive.
                    if (st.CmdHooked) try { e.Document.CommandEnded -= OnHostCommandEnded; } catch { }
                    DisposeFsw(st);
                    hosts.Remove(e.Document);
                }
            }
            catch { }
        }
        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                var act = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // membership refresh works even while the watcher is OFF, so toggling it ON
                // later doesn't miss fresh members
                if (manifestDirty)
                {
                    manifestDirty = false;
                    RegisterOrRefresh(act);
                }
                if (!enabled) return;
                // During an in-place reference edit neither push nor reload runs, and pinged stays
                // set so reconcile happens afterwards.
                if (InRefEdit()) return; // in-place edits own the drawing
                // push ahead of reconcile so the reconcile sees the rewritten xrefs
                if (pushPending && !pushBlocked && act != null && hosts.ContainsKey(act) &&
                    string.IsNullOrEmpty(act.CommandInProgress))
                {
                    pushPending = false;
                    int moved = 0; try { moved = ProjectPush.PushAll(act); } catch { }
                    // After any failure further pushes wait for the next host switch instead of
                    // retrying on every idle.
                    if (ProjectPush.LastRunHadFailures) pushBlocked = true;
                    // Only a push that moved something forces a reconcile.
                    if (moved > 0) pinged = true;
                }
                if (!pinged) return;
                pinged = false;
                if (act != null && hosts.ContainsKey(act))
                    Reconcile(act);
            }
            catch { /* idle handler — never let an exception escape into the message pump */ }
        }
        static void RegisterOrRefresh(Document doc)
        {
            if (doc == null) return;
            var manifest = TryLoadManifest(doc);
            // A document whose manifest disappeared is dropped as a host, with its watcher
            // disposed.
            if (manifest == null)
            {
                if (hosts.TryGetValue(doc, out var old)) { DisposeFsw(old); hosts.Remove(doc); }
                return;
            }
            if (!hosts.TryGetValue(doc, out var st)) hosts[doc] = st = new HostState();
            st.Dir = ProjectModel.ProjectDir(doc.Database);
            // every finished command on this host schedules one push
            if (!st.CmdHooked)
            {
                try { doc.CommandEnded += OnHostCommandEnded; st.CmdHooked = true; } catch { }
            }
            // Members are rebuilt from the manifest each time, while LastSeen keeps older
            // snapshots so changes made in between are still detected.
            st.Members.Clear();
            foreach (var f in manifest.Floors)
                AddMember(st, ProjectModel.Resolve(doc.Database, f.File));
            foreach (var c in manifest.Components)
                AddMember(st, ProjectModel.Resolve(doc.Database, c.File));
            // snapshot + dir watcher (recreate if the project moved folders)
            if (st.Fsw == null || !string.Equals(st.Fsw.Path, st.Dir, StringComparison.OrdinalIgnoreCase))
            {
                DisposeFsw(st);
                if (st.Dir != null && Directory.Exists(st.Dir))
                {
                    try
                    {
                        // Only .dwg files directly in the project folder are watched; every event
                        // just raises pinged, and Reconcile compares write times.
                        st.Fsw = new FileSystemWatcher(st.Dir, "*.dwg")
                        {
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                            IncludeSubdirectories = false,
                        };
                        st.Fsw.Changed += (s, a) => pinged = true;
                        st.Fsw.Created += (s, a) => pinged = true;
                        st.Fsw.Renamed += (s, a) => pinged = true;
                        st.Fsw.EnableRaisingEvents = true;
                    }
                    catch { st.Fsw = null; }
                }
            }
        }
        static void AddMember(HostState st, string abs)
        {
            if (abs == null) return;
            st.Members.Add(abs);
            // The first sighting records the current write time as the baseline, so adding a
            // member does not count as a change.
            if (!st.LastSeen.ContainsKey(abs)) st.LastSeen[abs] = SafeTicks(abs);
        }
        static void Reconcile(Document doc)
        {
            if (!hosts.TryGetValue(doc, out var st)) return;
            // A command is in flight on this host: reloading under it would block, so
            // re-check on a later idle.
            if (!String.IsNullOrEmpty(doc.CommandInProgress)) { pinged = true; return; }
            // which members changed on disk since we last looked
            var changed = new System.Collections.Generic.List<string>();
            foreach (var p in st.Members)
            {
                long t = SafeTicks(p);
                // A time of 0 means missing or unreadable; it is neither a change nor a new
                // baseline.
                if (t == 0) continue; // missing (mid-write?) — retry next ping
                if (!st.LastSeen.TryGetValue(p, out long prev)) { st.LastSeen[p] = t; continue; }
                if (t != prev) changed.Add(p);
            }
            if (changed.Count == 0) return;
            var manifest = TryLoadManifest(doc);
            var targets = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in changed)
            {   // a component? reload the floors that use it. else the floor file itself.
                var comp = manifest?.Components.FirstOrDefault(c => string.Equals(
                    ProjectModel.Resolve(doc.Database, c.File), p, StringComparison.OrdinalIgnoreCase));
                // A changed component reloads every floor listed in UsedBy, skipping floors that
                // cannot be resolved; a changed floor reloads only itself.
                if (comp != null) foreach (int li in comp.UsedBy)
                    {
                        var fl = manifest.Floor(li);
                        var fp = fl == null ? null : ProjectModel.Resolve(doc.Database, fl.File);
                        if (fp != null)
                            targets.Add(fp);
                    }
                else
                    targets.Add(p);
            }
            int reloaded = 0;
            try
            {
                using (doc.LockDocument())
                {
                    var ids = new ObjectIdCollection();
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var x in ProjectModel.ListXrefs(tr, doc.Database, null))
                            if (targets.Contains(x.FullPath))
                                ids.Add(x.BtrId);
                        // The transaction only reads xref ids; reloading happens after it has
                        // closed.
                        tr.Commit();
                    }
                    if (ids.Count > 0)
                    {
                        doc.Database.ReloadXrefs(ids);
                        reloaded = ids.Count;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Msg(doc, "[project] xref auto-reload failed: " + ex.Message);
                // On failure LastSeen is left unchanged, so the same files are seen as changed
                // again on the next ping.
                return;
            }
            // Baselines advance only after a successful reload, whether or not any xref matched.
            foreach (var p in changed) st.LastSeen[p] = SafeTicks(p);
            int swept = 0;
            try { swept = SectionReactor.Regenerate(false); } catch { }
            Msg(doc, $"[project] {changed.Count} project file(s) changed — {reloaded} xref(s) reloaded"
                + (swept > 0 ? $", {swept} section/elevation view(s) rebuilt." : "."));
        }
        static bool IsMember(string absPath)
            => hosts.Values.Any(s => s.Members.Contains(absPath));
        static ProjectManifest TryLoadManifest(Document doc)
        {
            try
            {
                var db = doc.Database;
                var path = ProjectModel.ManifestPath(db);
                if (path == null) return null;
                // The sidecar JSON file is preferred; if it is missing, unparseable or parses to
                // null, the manifest is read from the host's named-object dictionary.
                if (File.Exists(path)) // hot path: sidecar straight from disk, no DWG open
                {
                    try { var m = ManifestJson.Parse(File.ReadAllText(path)); if (m != null) return m; }
                    catch { }
                }
                using (doc.LockDocument()) // fallback: rebuild from the host NOD once
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var m = ProjectModel.LoadNod(tr, db);
                    tr.Commit();
                    return m;
                }
            }
            catch { return null; }
        }
        static string SafePath(Document doc)
        {
            try
            {
                var path = doc?.Database?.Filename;
                // Unsaved or relative names give null, so template-backed drawings never count as
                // members or get auto-saved.
                return string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ? null : Path.GetFullPath(path);
            }
            catch { return null; }
        }
        static long SafeTicks(string f)
        {
            // 0 stands for "missing or unreadable" in every comparison above.
            try { return File.Exists(f) ? File.GetLastWriteTimeUtc(f).Ticks : 0; }
            catch { return 0; }
        }
        static void DisposeFsw(HostState st)
        {
            if (st?.Fsw == null)
                return;
            try { st.Fsw.EnableRaisingEvents = false; st.Fsw.Dispose(); } catch { }
            st.Fsw = null;
        }
        static void Msg(Document doc, string s)
        {
            try { doc?.Editor.WriteMessage("\n" + s); } catch { }
        }
    }
}

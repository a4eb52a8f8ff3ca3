/*
 * Turns a double-click on a resolved xref block reference into an in-place REFEDIT session of that
 * file, and ends a session it started by saving back on ESC or on a double-click on empty canvas.
 * The double-click and key handlers only record requests in static fields (pendingPath and
 * pendingPick to enter, pendingClose to leave), and OnIdle drains them once no command is running,
 * issuing the commands through SendStringToExecute. Start must run first to attach the handlers
 * and force XDBLCLKEDIT off, and Stop detaches them and restores the earlier value. CloseNow arms
 * a thread-local hook that answers the save dialog, and Idle sweeps that hook away.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// All state is static and shared by the event handlers, which run on the application's thread.
    /// </summary>
    public static class RefEditFlow
    {
        /// <summary>
        /// Guards Start and Stop so the handlers are attached and detached at most once each.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// True from EnterNow until Idle sees the session gone, so ESC and empty double-clicks only
        /// close sessions started here.
        /// </summary>
        static bool sessionOurs;
        /// <summary>
        /// Non-null means an enter request is waiting for Idle, and also switches on the REFEDIT
        /// veto.
        /// </summary>
        static string pendingPath;
        static Point3d pendingPick;
        static volatile bool pendingClose;
        /// <summary>
        /// Holds the value read before Start; null if the read failed, in which case Stop restores
        /// nothing.
        /// </summary>
        static object prevXdblclkedit;
        /// <summary>
        /// File name used in messages; empty when no session of ours is open.
        /// </summary>
        static string sessionFile = "";

        public static void Start()
        {
            if (hooked) return;
            hooked = true;
            // Read before ForceXdblclkeditOff so Stop can put the user's setting back.
            try { prevXdblclkedit = AcApplication.GetSystemVariable("XDBLCLKEDIT"); } catch { prevXdblclkedit = null; }
            // Keeps the built-in xref double-click edit from starting its own session alongside
            // the one queued here.
            ForceXdblclkeditOff();
            AcApplication.BeginDoubleClick += OnBeginDoubleClick;
            AcApplication.PreTranslateMessage += OnPreTranslateMessage;
            AcApplication.Idle += OnIdle;
            AcApplication.DocumentManager.DocumentLockModeChanged += OnLockModeChanged;
        }

        public static void Stop()
        {
            if (!hooked) return;
            hooked = false;
            try { AcApplication.BeginDoubleClick -= OnBeginDoubleClick; } catch { }
            try { AcApplication.PreTranslateMessage -= OnPreTranslateMessage; } catch { }
            try { AcApplication.Idle -= OnIdle; } catch { }
            try { AcApplication.DocumentManager.DocumentLockModeChanged -= OnLockModeChanged; } catch { }
            // Drops any save-dialog hook still armed, so no callback outlives the handlers.
            AutoDismiss.Disarm();
            // Converted to a short because the read value comes back boxed.
            if (prevXdblclkedit != null)
                try { AcApplication.SetSystemVariable("XDBLCLKEDIT", Convert.ToInt16(prevXdblclkedit)); } catch { }
        }

        // Turn XDBLCLKEDIT off; fall back to an int value if the short is rejected.
        static void ForceXdblclkeditOff()
        {
            // A short is tried first, and the int write runs only if that throws.
            try { AcApplication.SetSystemVariable("XDBLCLKEDIT", (short)0); return; } catch { }
            try { AcApplication.SetSystemVariable("XDBLCLKEDIT", 0); } catch { }
        }

        // Re-asserted on Idle a few times until the value reads back as 0.
        static int xdcRetries = 5;

        // REFEDIT veto is the only on-ACAD-thread interception window (DocumentLockModeChanged
        // fires synchronously on the command thread).
        static void OnLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
        {
            try
            {
                // EnterNow clears pendingPath before sending its own -REFEDIT, so only a REFEDIT
                // started while a request is still queued gets vetoed.
                if (pendingPath == null) return;
                // Strips the prefixes and case, e.g. "_.refedit" becomes "REFEDIT".
                var gcn = (e.GlobalCommandName ?? "").TrimStart('_', '.').ToUpperInvariant();
                if (gcn == "REFEDIT") e.Veto();
            }
            catch { }
        }

        // ---------------- request plumbing ----------------

        public static void Begin(string absPath, Point3d pick)
        {
            // Only records the request, replacing any earlier one that is still pending; OnIdle
            // starts the edit later.
            pendingPath = absPath;
            pendingPick = pick;
        }

        /// <summary>
        /// Same deferred path as ESC, so the close runs on Idle and never inside the caller.
        /// </summary>
        public static void QueueClose() { pendingClose = true; }

        // Xref under a block reference (resolved path), or null if the id isn't a resolved xref.
        public static string ResolveXref(Transaction tr, Database db, ObjectId id)
        {
            var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null) return null;
            var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            // Ordinary blocks are not from an external reference and yield null.
            if (btr == null || !btr.IsFromExternalReference) return null;
            string p = btr.PathName ?? "";
            // A relative stored path is joined to the project folder, e.g. "Sub\A.dwg" under
            // project "Proj" becomes "Proj\Sub\A.dwg"; with no project folder the xref counts as
            // unresolved.
            if (!Path.IsPathRooted(p))
            {
                string proj = ProjectModel.ProjectDir(db);
                if (proj == null) return null;
                p = Path.Combine(proj, p);
            }
            // Normalising here lets EnterNow compare against open drawings' full paths; a
            // malformed path gives null.
            try { return Path.GetFullPath(p); } catch { return null; }
        }

        // ---------------- input classification ----------------

        // Pre-selection gates at choice time. All conservative — vanilla UX wins ties.
        static void OnBeginDoubleClick(object sender, Autodesk.AutoCAD.ApplicationServices.BeginDoubleClickEventArgs e)
        {
            try
            {
                var doc = AcApplication.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var ed = doc.Editor;
                var pre = ed.SelectImplied();
                // Any failed, null or empty pre-selection counts as a click on empty canvas.
                bool emptyClick = pre.Status != PromptStatus.OK || pre.Value == null || pre.Value.Count == 0;

                // While REFEDIT is active, entering is never queued; only closing can be.
                if (ProjectEdit.InRefEdit())
                {
                    // Dbl-click on EMPTY canvas inside the session = close-save-back. A click
                    // on an entity falls through to vanilla.
                    if (emptyClick && sessionOurs) pendingClose = true;            // drain on Idle
                    return;
                }
                // Exactly one pre-selected entity is required; with several, the vanilla behaviour
                // runs.
                if (emptyClick || pre.Value.Count != 1) return;

                string path = null;
                var oid = pre.Value[0].ObjectId;
                // Read-only lookup; the commit just ends the transaction.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    path = ResolveXref(tr, doc.Database, oid);
                    tr.Commit();
                }
                if (path == null) return;

                // Clears the selection so the double-clicked xref is not left selected.
                ed.SetImpliedSelection(new ObjectId[0]);            // no auto-select
                Begin(path, e.Location);
            }
            catch { /* vanilla fallback */ }
        }

        // ESC arriving while our session is active and no prompt running = "exit the session".
        // Defer the close to Idle: close-save-back must not run inside the key handler.
        static void OnPreTranslateMessage(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                if (e.Message.message != 0x0100 /*WM_KEYDOWN*/) return;              // keyboard path only
                if (e.Message.wParam.ToInt64() != 27) return;                         // VK_ESCAPE
                // Also resets sessionOurs when the session was ended by other means before Idle
                // noticed.
                if (!ProjectEdit.InRefEdit()) { sessionOurs = false; return; }        // session ended elsewhere
                if (!sessionOurs) return;                                             // session not started by us
                var doc = AcApplication.DocumentManager.MdiActiveDocument;
                if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress)) return; // ESC belongs to a command
                var pre = doc.Editor.SelectImplied();
                // A non-empty selection means ESC is meant to clear it, not to close the session.
                if (pre.Status == PromptStatus.OK && pre.Value != null && pre.Value.Count > 0) return; // gesture context
                pendingClose = true;                                                  // drained on Idle
            }
            catch { }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Runs on every Idle so the hook is removed once it has fired or after the
                // timeout.
                AutoDismiss.Sweep();                                  // lose the hook even if the dialog never came
                // Up to five Idle passes rewrite XDBLCLKEDIT while it reads non-zero; the first
                // reading of 0 sets the count to 0 and ends the checks.
                if (xdcRetries > 0)
                {
                    try
                    {
                        if (Convert.ToInt32(AcApplication.GetSystemVariable("XDBLCLKEDIT")) != 0) ForceXdblclkeditOff();
                        else xdcRetries = 0;
                    }
                    catch { }
                    if (xdcRetries > 0) xdcRetries--;
                }
                var host = AcApplication.DocumentManager.MdiActiveDocument;
                if (host == null) return;

                // This is where a finished session, closed by us or otherwise, clears the
                // ownership flags.
                if (sessionOurs && !ProjectEdit.InRefEdit())
                {
                    sessionOurs = false;                      // our session actually ended (save-back done)
                    sessionFile = "";
                }

                // The flag is cleared even when the close cannot run now, so a close request seen
                // outside a session or during a command is dropped.
                if (pendingClose)
                {
                    pendingClose = false;
                    if (ProjectEdit.InRefEdit() && string.IsNullOrEmpty(host.CommandInProgress))
                        CloseNow(host);
                    // An enter request waits for a later Idle rather than running in the same pass
                    // as a close.
                    return;
                }
                if (pendingPath != null && !ProjectEdit.InRefEdit() && string.IsNullOrEmpty(host.CommandInProgress))
                {
                    // Cleared before EnterNow so OnLockModeChanged lets the REFEDIT sent here
                    // through.
                    string path = pendingPath; pendingPath = null;
                    EnterNow(host, path, pendingPick);
                }
            }
            catch { }
        }

        static void EnterNow(Autodesk.AutoCAD.ApplicationServices.Document host, string path, Point3d pick)
        {
            try
            {
                // REFEDIT refuses files currently open in another drawing of this session.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in
                         Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().ToList())
                {
                    // Any other open drawing with the same full path is saved and closed first,
                    // because REFEDIT will not edit a file that is open elsewhere.
                    if (d == host) continue;
                    string dp = null;
                    // A drawing whose Filename cannot be resolved keeps dp null and never matches.
                    try { dp = Path.GetFullPath(d.Database.Filename); } catch { }
                    if (string.Equals(dp, path, StringComparison.OrdinalIgnoreCase))
                        Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndSave(d, dp);
                }
                // Invariant culture keeps a dot as the decimal mark; e.g. X 12.345678 and Y 3
                // become "12.3457,3".
                string px = string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.####}", pick.X, pick.Y);
                // The underscore and dot prefixes request the English, non-redefined command; the
                // pick point selects the xref at the clicked spot.
                host.SendStringToExecute("_.-REFEDIT " + px + "\n_O _A _N ", true, false, false);
                // Ownership is claimed as soon as the command is queued, before REFEDIT has
                // actually run.
                sessionOurs = true;
                sessionFile = Path.GetFileName(path);
                host.Editor.WriteMessage("\n[project] editing " + sessionFile + " in place — normal tools and UNDO work; ESC or double-click on empty space saves it back into the file.");
            }
            catch (Exception ex)
            {
                try { host.Editor.WriteMessage("\n[project] in-place edit failed: " + ex.Message); } catch { }
            }
        }

        static void CloseNow(Autodesk.AutoCAD.ApplicationServices.Document host)
        {
            try
            {
                // Answer the "Save changes" dialog automatically so REFCLOSE completes.
                AutoDismiss.Arm();
                host.SendStringToExecute("_.REFCLOSE _S ", true, false, false);
                if (!string.IsNullOrEmpty(sessionFile))
                    host.Editor.WriteMessage("\n[project] saving edits back into " + sessionFile + "…");
            }
            catch (Exception ex)
            {
                try { host.Editor.WriteMessage("\n[project] save-back failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Holds a CBT hook on the current thread that answers the first dialog whose title starts
        /// with AutoCAD, then is removed by Sweep.
        /// </summary>
        static class AutoDismiss
        {
            const int WH_CBT = 5, HCBT_ACTIVATE = 5;
            const uint WM_COMMAND = 0x0111, TDM_CLICK_BUTTON = 0x0466;   // Enter on the dialog's default push button
            const int TimeoutMs = 8000;
            delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
            /// <summary>
            /// The delegate must stay referenced while the native hook exists, or the collector
            /// could free the callback.
            /// </summary>
            static HookProc keepAlive;                                   // GC-anchor the native callback
            static IntPtr hook = IntPtr.Zero;
            static int armedAt;
            static bool fired;
            public static void Arm()
            {
                // Re-arming an existing hook only restarts the timeout and allows one more answer.
                if (hook != IntPtr.Zero) { armedAt = Environment.TickCount; fired = false; return; }
                keepAlive = Proc;
                // A zero module handle with the current thread id gives a hook that sees only this
                // thread's windows.
                hook = SetWindowsHookEx(WH_CBT, keepAlive, IntPtr.Zero, GetCurrentThreadId());
                armedAt = Environment.TickCount; fired = false;
            }
            public static void Disarm()
            {
                if (hook == IntPtr.Zero) return;
                try { UnhookWindowsHookEx(hook); } catch { }
                hook = IntPtr.Zero; keepAlive = null;
            }
            public static void Sweep()
            {
                // Subtracting TickCount values wraps correctly in unchecked int arithmetic, so the
                // 8000 ms timeout holds across the counter rollover.
                if (hook != IntPtr.Zero && (fired || Environment.TickCount - armedAt > TimeoutMs)) Disarm();
            }
            static IntPtr Proc(int nCode, IntPtr wParam, IntPtr lParam)
            {
                // For HCBT_ACTIVATE, wParam is the handle of the window being activated.
                if (nCode == HCBT_ACTIVATE && !fired)
                {
                    try
                    {
                        var cls = new StringBuilder(64); GetClassName(wParam, cls, 64);
                        if (cls.ToString() == "#32770")
                        {
                            var title = new StringBuilder(128); GetWindowText(wParam, title, 128);
                            if (title.ToString().StartsWith("AutoCAD", StringComparison.OrdinalIgnoreCase))
                            {
                                // Set before posting, since the posted messages can cause further
                                // activations that reach this hook again.
                                fired = true;                            // never re-post (re-entrant after our sends)
                                // Both messages are posted rather than sent, so the hook returns
                                // at once and the dialog handles them from its queue.
                                PostMessage(wParam, WM_COMMAND, (IntPtr)1, IntPtr.Zero);
                                PostMessage(wParam, TDM_CLICK_BUTTON, (IntPtr)1, IntPtr.Zero);
                            }
                        }
                    }
                    catch { }
                }
                // The hook is always chained, so other hooks still see every event.
                return CallNextHookEx(hook, nCode, wParam, lParam);
            }
            [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
            [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hhk);
            [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
            [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int n);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int n);
            [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        }
    }
}

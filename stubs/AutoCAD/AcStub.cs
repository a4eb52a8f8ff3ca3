// Part of the AutoCAD stand-in (not AutoCAD API): the seam between the stand-in and its host program
// (stubs/AcadHost): where prompts read their lines, where messages go, and the host events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcStub
{
    public static class CommandLine
    {
        static readonly Queue<string> pending = new Queue<string>();
        /// <summary>The next typed line, or null when input has ended. Set by the host.</summary>
        public static Func<string> Source { get; set; } = Console.In.ReadLine;
        /// <summary>Where prompts and messages go. Set by the host.</summary>
        public static Action<string> Output { get; set; } = s => { Console.Out.Write(s); Console.Out.Flush(); };
        /// <summary>Repeat each line read after its prompt (for scripts and tests, where nobody typed it).</summary>
        public static bool Echo { get; set; }
        /// <summary>Set when *cancel* (Esc) was read; the host clears it as each command starts.</summary>
        public static bool Cancelled { get; set; }

        public static void Write(string s) => Output(s);

        /// <summary>Shows the prompt and reads one line: what the plug-in sent ahead first, then the host's input.</summary>
        public static string ReadLine(string prompt)
        {
            Output(prompt);
            string line;
            bool queued;
            lock (pending) { queued = pending.Count > 0; line = queued ? pending.Dequeue() : null; }
            if (!queued) line = Source?.Invoke();
            if (line != null && line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase)) Cancelled = true;
            if (line != null && (Echo || queued)) Output(line + "\n");
            return line;
        }

        /// <summary>A typed point (`x,y`, `x,y,z` or `@dx,dy`), read as a point prompt reads it.</summary>
        public static bool TryPoint(string s, out Autodesk.AutoCAD.Geometry.Point3d p) =>
            Autodesk.AutoCAD.EditorInput.Editor.TryPoint((s ?? "").Trim(), out p);

        /// <summary>Text sent to the command line as if typed: a newline or a space ends an entry, as in AutoCAD.</summary>
        public static void Send(string text)
        {
            lock (pending)
                foreach (var line in text.Replace("\r", "").Split('\n'))
                {
                    var parts = line.Split(' ');
                    // "CMD " ends with an Enter: the last empty piece is not a further Enter.
                    for (int i = 0; i < parts.Length; i++)
                        if (i < parts.Length - 1 || parts[i].Length > 0) pending.Enqueue(parts[i]);
                }
        }
    }

    /// <summary>What the host program tells the stand-in: commands starting and ending, idle time, the window.</summary>
    public static class Session
    {
        /// <summary>True when the host runs with a window (the full AutoCAD); false in the no-window core console.</summary>
        public static bool HasWindow { get; set; }

        /// <summary>Called with each modal dialog once it is on screen: a script or a test plays the user there.</summary>
        public static Action<System.Windows.Forms.Form> DialogShown;

        public static void CommandWillStart(string name)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.commandInProgress = name;
            doc.Raise(doc.commandWillStart, name);
        }

        public static void CommandEnded(string name, bool cancelled, bool failed)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.commandInProgress = "";
            doc.Raise(failed ? doc.commandFailed : cancelled ? doc.commandCancelled : doc.commandEnded, name);
        }

        public static void Idle() => Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();

        /// <summary>A double-click at the point: what lies there becomes the pick-first selection, then BeginDoubleClick fires.</summary>
        public static void DoubleClick(Autodesk.AutoCAD.Geometry.Point3d p)
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            var id = ed.PickAt(p);
            ed.SetImpliedSelection(id.IsNull ? new ObjectId[0] : new[] { id });
            Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseDoubleClick(p);
        }

        /// <summary>The Esc key pressed outside any prompt (a WM_KEYDOWN of VK_ESCAPE through PreTranslateMessage).</summary>
        public static void Escape() =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.RaisePreTranslate(
                new Autodesk.AutoCAD.Runtime.Interop.MSG { message = 0x0100, wParam = (IntPtr)27 });
    }

    /// <summary>Xrefs: a block whose PathName names a drawing shows that drawing's model space.</summary>
    internal static class Xrefs
    {
        static readonly Dictionary<string, (DateTime stamp, Database db)> cache = new Dictionary<string, (DateTime, Database)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The xref's file: a relative PathName is looked for next to the host drawing, as AutoCAD does.</summary>
        static string FileOf(BlockTableRecord b)
        {
            string path = b.PathName;
            if (!Path.IsPathRooted(path) && b.Database != null && b.Database.Filename.Length > 0)
                path = Path.Combine(Path.GetDirectoryName(b.Database.Filename), path);
            return File.Exists(path) ? Path.GetFullPath(path) : null;
        }

        internal static Database Resolve(BlockTableRecord b)
        {
            string path = FileOf(b);
            if (path == null) return null;
            var stamp = File.GetLastWriteTimeUtc(path);
            if (cache.TryGetValue(path, out var c) && c.stamp == stamp) return c.db;
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
            cache[path] = (stamp, db);
            return db;
        }

        /// <summary>Drops the cached copy, so the block shows the file as it is now on its next use (XREF Reload).</summary>
        internal static void Forget(BlockTableRecord b)
        {
            string path = FileOf(b);
            if (path != null) cache.Remove(path);
        }

        internal static void Forget(string path) => cache.Remove(Path.GetFullPath(path));

        internal static List<ObjectId> Contents(BlockTableRecord b)
        {
            var db = Resolve(b);
            if (db == null) return new List<ObjectId>();
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            return ms.ents.Where(e => !e.IsErased).ToList();
        }
    }
}

// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its open
// drawings (documents), their events and locks. Opening and saving use the stand-in's own text format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);
    public delegate void BeginDoubleClickEventHandler(object sender, BeginDoubleClickEventArgs e);
    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public string GlobalCommandName { get; }
        public CommandEventArgs(string name) { GlobalCommandName = name; }
    }
    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        public DocumentCollectionEventArgs(Document d) { Document = d; }
    }
    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        public Document Document { get; }
        public string GlobalCommandName { get; }
        public bool IsVetoed { get; private set; }
        public DocumentLockModeChangedEventArgs(Document d, string command) { Document = d; GlobalCommandName = command; }
        public void Veto() => IsVetoed = true;
    }
    public class BeginDoubleClickEventArgs : EventArgs
    {
        public Point3d Location { get; }
        public BeginDoubleClickEventArgs(Point3d p) { Location = p; }
    }
    public class PreTranslateMessageEventArgs : EventArgs
    {
        public Runtime.Interop.MSG Message { get; }
        public bool Handled { get; set; }
        public PreTranslateMessageEventArgs(Runtime.Interop.MSG m) { Message = m; }
    }

    public sealed class DocumentLock : IDisposable
    {
        readonly Document doc;
        internal DocumentLock(Document d) { doc = d; d.locks++; }
        public void Dispose() { if (doc.locks > 0) doc.locks--; }
    }

    public sealed class Document : DisposableWrapper
    {
        internal string commandInProgress = "";
        internal int locks;
        internal string name;
        internal CommandEventHandler commandWillStart, commandEnded, commandCancelled, commandFailed;

        internal Document(Database db, string name) { Database = db; this.name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>The drawing's file path, or its default name before it is first saved.</summary>
        public string Name => Database.Filename.Length > 0 ? Database.Filename : name;
        public string CommandInProgress => commandInProgress;
        public bool IsReadOnly { get; internal set; }
        public bool IsActive => Application.DocumentManager.MdiActiveDocument == this;
        public Hashtable UserData { get; } = new Hashtable();

        /// <summary>
        /// Only a lock count is kept here: no mode is taken, nothing is refused and
        /// DocumentLockModeChanged is not raised. AutoCAD locks the document in the given mode and
        /// raises that event.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock(this);
        /// <summary>
        /// The mode, the command names and promptIfFails are ignored, and like the overload above
        /// this never fails.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock(this);

        /// <summary>Queues the text on the command line, as if typed, to run when the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // wrapUpInactiveDoc and echoCommand are ignored in this stub.
            if (activate) Application.DocumentManager.MdiActiveDocument = this;
            AcStub.CommandLine.Send(command);
        }

        public event CommandEventHandler CommandWillStart { add => commandWillStart += value; remove => commandWillStart -= value; }
        public event CommandEventHandler CommandEnded { add => commandEnded += value; remove => commandEnded -= value; }
        public event CommandEventHandler CommandCancelled { add => commandCancelled += value; remove => commandCancelled -= value; }
        public event CommandEventHandler CommandFailed { add => commandFailed += value; remove => commandFailed -= value; }
        internal void Raise(CommandEventHandler h, string cmd) => h?.Invoke(this, new CommandEventArgs(cmd));

        public void CloseAndDiscard() => Application.DocumentManager.Close(this);
    }

    public enum DocumentLockMode { NotLocked = 0, Write = 4, ProtectedAutoWrite = 20, Read = 32, ExclusiveWrite = 64, AutoWrite = 2 }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> docs = new List<Document>();
        Document active;
        int untitled;

        public int Count => docs.Count;
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                if (value == active) return;
                if (active != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(active));
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
        public Document CurrentDocument => active;
        /// <summary>
        /// Fixed to false in this stub. AutoCAD returns true while code runs in the application
        /// context, such as a modeless dialog or a session command.
        /// </summary>
        public bool IsApplicationContext => false;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        internal Document AddDocument(Database db, string name)
        {
            var d = new Document(db, name);
            docs.Add(d);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            MdiActiveDocument = d;
            return d;
        }

        internal Document NewDrawing() => AddDocument(new Database(true, false), "Drawing" + (++untitled) + ".dwg");

        internal Document OpenDrawing(string fileName, bool forReadOnly)
        {
            var full = Path.GetFullPath(fileName);
            var open = docs.FirstOrDefault(d => string.Equals(d.Database.Filename, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { MdiActiveDocument = open; return open; }
            var db = new Database(false, false);
            db.ReadDwgFile(full, FileOpenMode.OpenForReadAndAllShare, false, null);
            var doc = AddDocument(db, Path.GetFileName(full));
            doc.IsReadOnly = forReadOnly;
            return doc;
        }

        internal void Close(Document d)
        {
            if (!docs.Contains(d)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(d));
            docs.Remove(d);
            if (active == d) { active = null; MdiActiveDocument = docs.LastOrDefault(); }
        }

        /// <summary>Asks the listeners whether a command may change the document's lock; false when one vetoes.</summary>
        internal bool LockModeChange(Document d, string command)
        {
            var e = new DocumentLockModeChangedEventArgs(d, command);
            DocumentLockModeChanged?.Invoke(this, e);
            return !e.IsVetoed;
        }

        public Document GetDocument(Database db) => docs.FirstOrDefault(d => d.Database == db);
        public IEnumerator GetEnumerator() => docs.ToList().GetEnumerator();
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>
        /// The template file name is ignored, so each call gives an empty new drawing. AutoCAD
        /// starts the drawing from the named template.
        /// </summary>
        public static Document Add(this DocumentCollection docCol, string templateFileName) => docCol.NewDrawing();
        public static Document Open(this DocumentCollection docCol, string fileName, bool forReadOnly) => docCol.OpenDrawing(fileName, forReadOnly);
        public static Document Open(this DocumentCollection docCol, string fileName) => docCol.OpenDrawing(fileName, false);
        public static void CloseAll(this DocumentCollection docCol) { foreach (Document d in docCol) docCol.Close(d); }
    }

    public static class DocumentExtension
    {
        public static void CloseAndSave(this Document doc, string fileName)
        {
            doc.Database.SaveAs(fileName, DwgVersion.Current);
            Application.DocumentManager.Close(doc);
        }
        public static void CloseAndDiscard(this Document doc) => Application.DocumentManager.Close(doc);
    }

    /// <summary>The full AutoCAD's application object (acmgd); it shares its state with Core.Application.</summary>
    public sealed class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        /// <summary>AutoCAD's main window; null when the host runs without one (the core console).</summary>
        public static Windows.Window MainWindow => AcStub.Session.HasWindow ? window : null;
        static readonly Windows.Window window = new Windows.Window();
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static event BeginDoubleClickEventHandler BeginDoubleClick { add => Core.Application.BeginDoubleClick += value; remove => Core.Application.BeginDoubleClick -= value; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

        /// <summary>Shows a real WinForms dialog and returns how it was closed. The core console has
        /// no user interface, so there it fails as the real one does.</summary>
        public static DialogResult ShowModalDialog(Form formToShow) => ShowModalDialog(null, formToShow, false);
        /// <summary>
        /// persist is ignored here, where AutoCAD uses it to keep the dialog's size and position
        /// between showings. With a null owner, AutoCAD parents the dialog to its main window, but
        /// this stub shows it unowned.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow, bool persist)
        {
            if (!AcStub.Session.HasWindow) throw new InvalidOperationException("no user interface: the core console shows no dialogs");
            formToShow.Shown += (s, e) => AcStub.Session.DialogShown?.Invoke(formToShow);
            return owner == null ? formToShow.ShowDialog() : formToShow.ShowDialog(owner);
        }
        /// <summary>
        /// Shown with no owner, unlike AutoCAD, which parents modeless dialogs to its main window.
        /// </summary>
        public static void ShowModelessDialog(Form formToShow) => formToShow.Show();

        static readonly List<(RXClass cls, Windows.ContextMenuExtension ext)> menus = new List<(RXClass, Windows.ContextMenuExtension)>();
        public static void AddObjectContextMenuExtension(RXClass rxClass, Windows.ContextMenuExtension extension) => menus.Add((rxClass, extension));
        public static void RemoveObjectContextMenuExtension(RXClass rxClass, Windows.ContextMenuExtension extension) => menus.RemoveAll(m => m.cls == rxClass && m.ext == extension);
        /// <summary>The context-menu extensions registered for objects of this class (what a right-click would show).</summary>
        public static IEnumerable<Windows.ContextMenuExtension> ContextMenusFor(Type t) => menus.Where(m => m.cls.Type.IsAssignableFrom(t)).Select(m => m.ext).ToList();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The core application object (accoremgd): documents, system variables and host events.</summary>
    public sealed class Application
    {
        static readonly DocumentCollection docs = new DocumentCollection();
        /// <summary>
        /// Only these session variables and the drawing's own exist here. AutoCAD has many more, so
        /// a name missing from both throws in this stub where AutoCAD would return a value.
        /// </summary>
        static readonly Dictionary<string, object> sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1, ["PICKFIRST"] = (short)1,
            ["DBMOD"] = (short)0, ["XREFCTL"] = (short)0, ["XLOADCTL"] = (short)2, ["REFEDITNAME"] = "",
            ["PICKBOX"] = (short)3, ["OSMODE"] = (short)0, ["ORTHOMODE"] = (short)0, ["XEDIT"] = (short)1,
            ["DWGPREFIX"] = "", ["DWGNAME"] = "", ["UCSORG"] = Point3d.Origin, ["LASTPOINT"] = Point3d.Origin,
        };

        public static DocumentCollection DocumentManager => docs;

        /// <summary>System variables: the drawing's own (INSUNITS, CLAYER…) first, then the session's.</summary>
        public static object GetSystemVariable(string name)
        {
            var doc = docs.MdiActiveDocument;
            if (name.Equals("DWGNAME", StringComparison.OrdinalIgnoreCase)) return doc == null ? "" : Path.GetFileName(doc.Name);
            if (name.Equals("DWGPREFIX", StringComparison.OrdinalIgnoreCase)) return doc == null || doc.Database.Filename.Length == 0 ? Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar : Path.GetDirectoryName(doc.Database.Filename) + Path.DirectorySeparatorChar;
            if (name.Equals("DBMOD", StringComparison.OrdinalIgnoreCase)) return (short)(doc != null && doc.Database.Modified ? 1 : 0);
            if (doc != null && doc.Database.Vars.TryGetValue(name, out var v)) return v;
            if (sysvars.TryGetValue(name, out v)) return v;
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "unknown system variable " + name);
        }

        /// <summary>
        /// Here an unknown name is stored as a new session variable and no value is type-checked.
        /// AutoCAD throws for an unknown name or a value of the wrong type.
        /// </summary>
        public static void SetSystemVariable(string name, object value)
        {
            var doc = docs.MdiActiveDocument;
            if (doc != null && doc.Database.Vars.ContainsKey(name)) doc.Database.Vars[name] = value;
            else sysvars[name] = value;
        }

        public static event EventHandler Idle;
        public static event BeginDoubleClickEventHandler BeginDoubleClick;
        public static event PreTranslateMessageEventHandler PreTranslateMessage;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseDoubleClick(Point3d p) => BeginDoubleClick?.Invoke(null, new BeginDoubleClickEventArgs(p));
        internal static void RaisePreTranslate(Runtime.Interop.MSG m) => PreTranslateMessage?.Invoke(null, new PreTranslateMessageEventArgs(m));
    }
}

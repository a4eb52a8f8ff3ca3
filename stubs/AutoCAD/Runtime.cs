// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): only what FentaLix calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        [NonSerialized] bool disposed;
        public bool IsDisposed => disposed;
        public void Dispose() { if (disposed) return; disposed = true; DeleteUnmanagedObject(); GC.SuppressFinalize(this); }
        /// <summary>
        /// This stub's version is empty, so Dispose only sets the flag. In AutoCAD, this method
        /// deletes the wrapped native object.
        /// </summary>
        protected virtual void DeleteUnmanagedObject() { }
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.For(type);
    }

    public sealed class RXClass : RXObject
    {
        static readonly System.Collections.Generic.Dictionary<Type, RXClass> all = new System.Collections.Generic.Dictionary<Type, RXClass>();
        public Type Type { get; private set; }
        /// <summary>
        /// The name is built from the .NET type name, so it differs wherever AutoCAD's class name
        /// does: DBText gives AcDbDBText here, where AutoCAD says AcDbText.
        /// </summary>
        public string Name => "AcDb" + Type.Name;
        internal static RXClass For(Type t) { lock (all) { if (!all.TryGetValue(t, out var c)) all[t] = c = new RXClass { Type = t }; return c; } }
        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
    }

    public enum ErrorStatus { OK = 0, NotApplicable = 3, InvalidInput = 5, KeyNotFound = 41, DuplicateKey = 42, WasErased = 82, NotOpenForWrite = 84, InvalidKey = 57, FileNotFound = 86, NullObjectId = 44, NotInDatabase = 89, WasOpenForWrite = 80, NoActiveTransactions = 120, FileAccessErr = 91, OnLockedLayer = 160 }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type type) { Type = type; }
    }

    /// <summary>What AutoCAD calls when it loads and unloads the plug-in.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public Type Type { get; }
        public ExtensionApplicationAttribute(Type type) { Type = type; }
    }
}

namespace Autodesk.AutoCAD.Runtime.Interop
{
    public struct MSG
    {
        public IntPtr hwnd;
        public int message;
        public IntPtr wParam;
        public IntPtr lParam;
    }
}

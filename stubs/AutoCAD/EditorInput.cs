// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): every prompt reads the next line of
// the host's command line (AcStub.CommandLine): "x,y[,z]" for a point, a number, a keyword, text, a handle
// or a point for an entity pick, handles (or ALL) for a selection, an empty line for Enter, *cancel* for Esc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; } = "";
        internal PromptResult(PromptStatus s, string str = "") { Status = s; StringResult = str ?? ""; }
        public override string ToString() => Status + " " + StringResult;
    }
    public class PromptPointResult : PromptResult { public Point3d Value { get; internal set; } internal PromptPointResult(PromptStatus s, string str = "") : base(s, str) { } }
    public sealed class PromptDoubleResult : PromptResult { public double Value { get; internal set; } internal PromptDoubleResult(PromptStatus s, string str = "") : base(s, str) { } }
    public sealed class PromptIntegerResult : PromptResult { public int Value { get; internal set; } internal PromptIntegerResult(PromptStatus s, string str = "") : base(s, str) { } }
    public sealed class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal set; }
        public Point3d PickedPoint { get; internal set; }
        internal PromptEntityResult(PromptStatus s, string str = "") : base(s, str) { }
    }
    public sealed class PromptFileNameResult : PromptResult { internal PromptFileNameResult(PromptStatus s, string str = "") : base(s, str) { } }
    public sealed class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
    }

    public class SelectedObject
    {
        public ObjectId ObjectId { get; }
        public SelectedObject(ObjectId id) { ObjectId = id; }
    }

    public abstract class SelectionSet : IEnumerable
    {
        public abstract int Count { get; }
        public abstract SelectedObject this[int index] { get; }
        public abstract ObjectId[] GetObjectIds();
        public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new IdSelection(ids);
    }
    sealed class IdSelection : SelectionSet
    {
        readonly ObjectId[] ids;
        public IdSelection(ObjectId[] ids) { this.ids = ids; }
        public override int Count => ids.Length;
        public override SelectedObject this[int index] => new SelectedObject(ids[index]);
        public override ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public class Keyword
    {
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        internal Keyword(string g, string l, string d) { GlobalName = g; LocalName = l; DisplayName = d; }
    }

    public sealed class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> items = new List<Keyword>();
        public int Count => items.Count;
        public string Default { get; set; }
        public Keyword this[int index] => items[index];
        public void Add(string globalAndLocalName) => Add(globalAndLocalName, globalAndLocalName, globalAndLocalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => items.Add(new Keyword(globalName, localName, displayName));
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public string GetDisplayString(bool showNoDefault) => items.Count == 0 ? "" : "[" + string.Join("/", items.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";

        /// <summary>The keyword the input names: its whole name, its capital letters (AutoCAD's short form), or a unique start.</summary>
        internal Keyword Match(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            var en = items.Where(k => k.Enabled).ToList();
            var exact = en.FirstOrDefault(k => k.LocalName.Equals(input, StringComparison.OrdinalIgnoreCase) || k.GlobalName.Equals(input, StringComparison.OrdinalIgnoreCase) || k.GlobalName.Equals(input.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var caps = en.FirstOrDefault(k => { var c = new string(k.LocalName.Where(char.IsUpper).ToArray()); return c.Length > 0 && c.Length < k.LocalName.Length && c.Equals(input, StringComparison.OrdinalIgnoreCase); });
            if (caps != null) return caps;
            var pre = en.Where(k => k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre[0] : null;
        }
    }

    public class PromptOptions
    {
        public string Message { get; set; } = "";
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        protected PromptOptions(string message) { Message = message ?? ""; }
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            var globals = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int a = messageAndKeywords.IndexOf('['), b = messageAndKeywords.IndexOf(']');
            var locals = a >= 0 && b > a ? messageAndKeywords.Substring(a + 1, b - a - 1).Split('/') : globals;
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], i < locals.Length ? locals[i] : globals[i]);
            AppendKeywordsToMessage = false;
        }
        internal string FullMessage()
        {
            var m = Message;
            if (AppendKeywordsToMessage && Keywords.Count > 0 && !m.Contains("["))
            {
                var t = m.TrimEnd();
                bool colon = t.EndsWith(":");
                m = (colon ? t.Substring(0, t.Length - 1).TrimEnd() : t) + " " + Keywords.GetDisplayString(false) + (Keywords.Default != null ? " <" + Keywords.Default + ">" : "") + ": ";
            }
            return m;
        }
    }
    public class PromptEditorOptions : PromptOptions { protected PromptEditorOptions(string m) : base(m) { } }
    public class PromptCornerOptions : PromptEditorOptions
    {
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
        protected PromptCornerOptions(string message) : base(message) { }
    }
    public class PromptPointOptions : PromptCornerOptions
    {
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public PromptPointOptions(string message) : base(message) { }
    }
    public class PromptNumericalOptions : PromptEditorOptions
    {
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool AllowNone { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
        protected PromptNumericalOptions(string m) : base(m) { }
    }
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public PromptIntegerOptions(string message) : base(message) { }
    }
    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public double DefaultValue { get; set; }
        public PromptDoubleOptions(string message) : base(message) { }
    }
    public class PromptDistanceOptions : PromptNumericalOptions
    {
        public double DefaultValue { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public PromptDistanceOptions(string message) : base(message) { }
    }
    public class PromptAngleOptions : PromptEditorOptions
    {
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDefaultValue { get; set; }
        public double DefaultValue { get; set; }
        public bool AllowNone { get; set; }
        public PromptAngleOptions(string message) : base(message) { }
    }
    public class PromptKeywordOptions : PromptOptions
    {
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base("") { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
    }
    public class PromptStringOptions : PromptEditorOptions
    {
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
        public PromptStringOptions(string message) : base(message) { }
    }
    public class PromptEntityOptions : PromptEditorOptions
    {
        internal readonly List<(Type type, bool exact)> allowed = new List<(Type, bool)>();
        internal string reject = "\nInvalid selection.";
        public bool AllowNone { get; set; }
        /// <summary>
        /// AllowObjectOnLockedLayer is stored but GetEntity never checks layers in this stub, so
        /// entities on locked layers are picked as any other. AutoCAD refuses them unless this flag
        /// is true.
        /// </summary>
        public bool AllowObjectOnLockedLayer { get; set; }
        public PromptEntityOptions(string message) : base(message) { }
        /// <summary>
        /// In this stub AddAllowedClass can be called before SetRejectMessage, and a built-in
        /// reject message is used. AutoCAD throws if no reject message has been set before the
        /// first allowed class is added.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));
        public void SetRejectMessage(string message) => reject = message;
        public void RemoveAllowedClass(Type type) => allowed.RemoveAll(a => a.type == type);
    }
    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public string MessageForRemoval { get; set; } = "\nRemove objects: ";
        public bool SingleOnly { get; set; }
        public bool AllowDuplicates { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }
    public class PromptFileOptions : PromptEditorOptions
    {
        public string Filter { get; set; } = "";
        public string InitialFileName { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public bool PreferCommandLine { get; set; }
        protected PromptFileOptions(string m) : base(m) { }
    }
    public class PromptOpenFileOptions : PromptFileOptions { public PromptOpenFileOptions(string message) : base(message) { } }
    public class PromptSaveFileOptions : PromptFileOptions { public PromptSaveFileOptions(string message) : base(message) { } }

    public sealed class Editor : MarshalByRefObject
    {
        readonly Document doc;
        ObjectId[] implied = new ObjectId[0];
        internal Editor(Document d) { doc = d; }
        public Document Document => doc;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        ViewTableRecord view = new ViewTableRecord();
        /// <summary>The current view, as a copy (changing it does not zoom).</summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord { CenterPoint = view.CenterPoint, Height = view.Height, Width = view.Width };
        /// <summary>Zooms: only the view changes, nothing in the drawing.</summary>
        public void SetCurrentView(ViewTableRecord value) => view = new ViewTableRecord { CenterPoint = value.CenterPoint, Height = value.Height, Width = value.Width };

        public void WriteMessage(string message, params object[] parameter)
            => AcStub.CommandLine.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        static bool IsCancel(string l) => l == null || l.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase);
        string Read(string prompt) => AcStub.CommandLine.ReadLine(prompt);
        void Say(string s) => AcStub.CommandLine.Write(s);

        // ---- points ----
        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options) => PointPrompt(options, options.AllowNone);
        public PromptPointResult GetCorner(PromptCornerOptions options) => PointPrompt(options, false);
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));

        PromptPointResult PointPrompt(PromptOptions o, bool allowNone)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptPointResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0) { if (allowNone) return new PromptPointResult(PromptStatus.None); Say("\nPoint or option keyword required."); continue; }
                if (TryPoint(l, out var p)) { Core.Application.SetSystemVariable("LASTPOINT", p); return new PromptPointResult(PromptStatus.OK, l) { Value = p }; }
                var k = o.Keywords.Match(l);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k.GlobalName);
                Say("\nInvalid point.");
            }
        }

        /// <summary>"x,y" or "x,y,z", or "@dx,dy" from the last point.</summary>
        internal static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            bool rel = s.StartsWith("@");
            var parts = (rel ? s.Substring(1) : s).Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, Inv, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            if (rel) p = (Point3d)Core.Application.GetSystemVariable("LASTPOINT") + p.GetAsVector();
            return true;
        }

        // ---- numbers ----
        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptIntegerResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK) { Value = o.DefaultValue };
                    if (o.AllowNone) return new PromptIntegerResult(PromptStatus.None);
                    continue;
                }
                if (int.TryParse(l, NumberStyles.Integer, Inv, out int v))
                {
                    var why = NumberRefused(o, v);
                    if (why == null && v < o.LowerLimit) why = "\nValue must be at least " + o.LowerLimit + ".";
                    if (why == null && v > o.UpperLimit) why = "\nValue must be at most " + o.UpperLimit + ".";
                    if (why == null) return new PromptIntegerResult(PromptStatus.OK, l) { Value = v };
                    Say(why); continue;
                }
                var k = o.Keywords.Match(l);
                if (k != null) return new PromptIntegerResult(PromptStatus.Keyword, k.GlobalName);
                Say("\nRequires an integer value.");
            }
        }

        static string NumberRefused(PromptNumericalOptions o, double v)
        {
            if (v == 0 && !o.AllowZero) return o.AllowNegative ? "\nValue must be nonzero." : "\nValue must be positive and nonzero.";
            if (v < 0 && !o.AllowNegative) return o.AllowZero ? "\nValue must not be negative." : "\nValue must be positive and nonzero.";
            return null;
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o) => RealPrompt(o, o.UseDefaultValue, o.DefaultValue, "\nRequires numeric value.");
        /// <summary>
        /// No base point or second point is taken in this stub: UseBasePoint and BasePoint are
        /// ignored and a typed point is rejected as invalid, while AutoCAD measures the distance
        /// between two picked points (or from BasePoint) and returns it.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => RealPrompt(o, o.UseDefaultValue, o.DefaultValue, "\nRequires numeric distance or two points.");
        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));

        PromptDoubleResult RealPrompt(PromptNumericalOptions o, bool useDefault, double def, string invalid)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptDoubleResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0)
                {
                    if (useDefault) return new PromptDoubleResult(PromptStatus.OK) { Value = def };
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None);
                    continue;
                }
                if (double.TryParse(l, NumberStyles.Float, Inv, out double v))
                {
                    var why = NumberRefused(o, v);
                    if (why == null) return new PromptDoubleResult(PromptStatus.OK, l) { Value = v };
                    Say(why); continue;
                }
                var k = o.Keywords.Match(l);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, k.GlobalName);
                if (o.AllowArbitraryInput) return new PromptDoubleResult(PromptStatus.Keyword, l);
                Say(invalid);
            }
        }

        /// <summary>An angle typed in degrees (counter-clockwise from east), returned in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions o)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptDoubleResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK) { Value = o.DefaultValue };
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None);
                    continue;
                }
                if (double.TryParse(l, NumberStyles.Float, Inv, out double deg)) return new PromptDoubleResult(PromptStatus.OK, l) { Value = deg * Math.PI / 180.0 };
                if (o.UseBasePoint && TryPoint(l, out var p)) return new PromptDoubleResult(PromptStatus.OK, l) { Value = Math.Atan2(p.Y - o.BasePoint.Y, p.X - o.BasePoint.X) };
                var k = o.Keywords.Match(l);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, k.GlobalName);
                Say("\nRequires valid numeric angle or second point.");
            }
        }

        // ---- keywords and text ----
        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0)
                {
                    if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None);
                    continue;
                }
                var k = o.Keywords.Match(l);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                if (o.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, l);
                Say("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var l = Read(o.FullMessage());
            if (IsCancel(l)) return new PromptResult(PromptStatus.Cancel);
            if (!o.AllowSpaces) { l = l.Trim(); int sp = l.IndexOf(' '); if (sp >= 0) l = l.Substring(0, sp); }
            if (l.Length == 0 && o.UseDefaultValue) l = o.DefaultValue;
            var k = l.Length > 0 ? o.Keywords.Match(l) : null;
            if (k != null) return new PromptResult(PromptStatus.Keyword, k.GlobalName);
            return new PromptResult(PromptStatus.OK, l);
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions o) => FilePrompt(o);
        public PromptFileNameResult GetFileNameForOpen(string message) => FilePrompt(new PromptOpenFileOptions(message));
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions o) => FilePrompt(o);
        /// <summary>
        /// File names are always read from the command line in this stub, and Filter,
        /// InitialFileName and InitialDirectory are ignored. AutoCAD shows a file dialog unless
        /// PreferCommandLine is set or FILEDIA is 0.
        /// </summary>
        PromptFileNameResult FilePrompt(PromptFileOptions o)
        {
            var l = Read(o.FullMessage());
            if (IsCancel(l)) return new PromptFileNameResult(PromptStatus.Cancel);
            l = l.Trim().Trim('"');
            if (l.Length == 0) return new PromptFileNameResult(PromptStatus.None);
            return new PromptFileNameResult(PromptStatus.OK, l);
        }

        // ---- entities and selections ----
        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var l = Read(o.FullMessage());
                if (IsCancel(l)) return new PromptEntityResult(PromptStatus.Cancel);
                l = l.Trim();
                if (l.Length == 0) { if (o.AllowNone) return new PromptEntityResult(PromptStatus.None); continue; }
                ObjectId id; Point3d at;
                if (TryPoint(l, out at)) id = PickAt(at);
                else
                {
                    var k = o.Keywords.Match(l);
                    if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k.GlobalName);
                    id = ByHandle(l);
                    if (!id.IsNull && id.Target is Entity e0) at = Curveish(e0, at);
                }
                if (id.IsNull) { Say("\nNothing selected."); continue; }
                var t = id.Target.GetType();
                if (o.allowed.Count > 0 && !o.allowed.Any(a => a.exact ? a.type == t : a.type.IsAssignableFrom(t))) { Say(o.reject); continue; }
                return new PromptEntityResult(PromptStatus.OK, l) { ObjectId = id, PickedPoint = at };
            }
        }

        static Point3d Curveish(Entity e, Point3d fallback) => e is Curve c ? c.StartPoint : fallback;

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());
        /// <summary>
        /// One line of input makes the whole selection here, and SingleOnly, AllowDuplicates,
        /// MessageForRemoval and Keywords are never read. AutoCAD keeps prompting until Enter,
        /// accepts removal mode and keywords, and ends after one pick when SingleOnly is set.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o)
        {
            var ids = new List<ObjectId>();
            var l = Read(o.MessageForAdding);
            if (IsCancel(l)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            foreach (var tok in l.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (tok.Equals("ALL", StringComparison.OrdinalIgnoreCase)) { ids.AddRange(ModelSpace()); continue; }
                var id = TryPoint(tok, out var p) ? PickAt(p) : ByHandle(tok);
                if (id.IsNull) Say("\n" + tok + ": nothing found.");
                else if (!ids.Contains(id)) ids.Add(id);
            }
            Say("\n" + ids.Count + " found");
            if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new IdSelection(ids.ToArray()));
        }

        public PromptSelectionResult SelectAll() { var ids = ModelSpace().ToArray(); return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, ids.Length > 0 ? new IdSelection(ids) : null); }
        public PromptSelectionResult SelectImplied()
        {
            implied = implied.Where(i => !i.IsErased).ToArray();
            return implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelection(implied));
        }
        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects ?? new ObjectId[0];
        public void SetImpliedSelection(SelectionSet selectionSet) => implied = selectionSet?.GetObjectIds() ?? new ObjectId[0];

        IEnumerable<ObjectId> ModelSpace()
        {
            var db = doc.Database;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
            return ms.ents.Where(e => !e.IsErased);
        }

        ObjectId ByHandle(string tok)
        {
            if (!long.TryParse(tok, NumberStyles.HexNumber, Inv, out long h)) return ObjectId.Null;
            var id = doc.Database.GetObjectId(false, new Handle(h), 0);
            return id.IsNull || id.IsErased || !(id.Target is Entity) ? ObjectId.Null : id;
        }

        /// <summary>The entity nearest the picked point, within a pick box of 1% of the drawing's size (at least one unit).</summary>
        internal ObjectId PickAt(Point3d p)
        {
            var best = ObjectId.Null; double bd = double.MaxValue; var all = new List<Entity>();
            foreach (var id in ModelSpace()) if (id.Target is Entity e) all.Add(e);
            double size = 0;
            try { var ext = Extents3d.Of(all.SelectMany(e => { try { var x = e.GeometricExtents; return new[] { x.MinPoint, x.MaxPoint }; } catch (Runtime.Exception) { return new Point3d[0]; } })); size = ext.MinPoint.DistanceTo(ext.MaxPoint); } catch (Runtime.Exception) { }
            double box = Math.Max(1.0, size * 0.01);
            foreach (var e in all)
            {
                double d;
                if (e is Curve c) d = c.GetClosestPointTo(p, false).DistanceTo(p);
                else
                {
                    try { var x = e.GeometricExtents; d = p.X >= x.MinPoint.X && p.X <= x.MaxPoint.X && p.Y >= x.MinPoint.Y && p.Y <= x.MaxPoint.Y ? 0 : double.MaxValue; }
                    catch (Runtime.Exception) { continue; }
                }
                // on a tie the later entity wins: it lies on top in draw order, as AutoCAD picks
                if (d <= box && d <= bd) { bd = d; best = e.ObjectId; }
            }
            return best;
        }

        // ---- jigs ----
        /// <summary>A jig follows the cursor; here it takes one typed point and lets the jig sample it once.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            var st = jig.Sample(prompts);
            var r = prompts.Last ?? new PromptPointResult(PromptStatus.Cancel);
            if (r.Status == PromptStatus.OK && jig is DrawJig dj) dj.DoWorldDraw(new StubWorldDraw());
            return r;
        }

        internal PromptPointResult AcquirePoint(JigPromptPointOptions o) =>
            PointPrompt(o, (o.UserInputControls & UserInputControls.NullResponseAccepted) != 0);

        /// <summary>
        /// The detectIslands argument is ignored in this stub; the seed point and database are
        /// passed to AcStub.Boundary.Trace alone, whereas AutoCAD uses the flag to decide whether
        /// inner islands become part of the traced boundary.
        /// </summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands) => AcStub.Boundary.Trace(doc.Database, seedPoint);

        /// <summary>
        /// Regen and UpdateScreen have empty bodies in this stub, so nothing is regenerated or
        /// redrawn, unlike AutoCAD, where Regen regenerates the drawing and UpdateScreen refreshes
        /// the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
    }

    [Flags]
    public enum UserInputControls { Accept3dCoordinates = 0x80, NullResponseAccepted = 8, NoZeroResponseAccepted = 2, NoNegativeResponseAccepted = 4, GovernedByOrthoMode = 0x100, AcceptOtherInputString = 0x800 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public class JigPromptOptions : PromptOptions
    {
        public UserInputControls UserInputControls { get; set; }
        protected JigPromptOptions() : base("") { }
    }
    public class JigPromptGeometryOptions : JigPromptOptions
    {
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) { Message = message; }
    }

    public class JigPrompts
    {
        readonly Editor ed;
        internal PromptPointResult Last;
        internal JigPrompts(Editor e) { ed = e; }
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => Last = ed.AcquirePoint(options);
    }

    public abstract class Jig
    {
        internal abstract SamplerStatus Sample(JigPrompts prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        internal bool DoWorldDraw(GraphicsInterface.WorldDraw d) => WorldDraw(d);
    }

    sealed class StubWorldDraw : GraphicsInterface.WorldDraw
    {
        public override GraphicsInterface.WorldGeometry Geometry { get; } = new StubGeometry();
        sealed class StubGeometry : GraphicsInterface.WorldGeometry { }
    }
}

// Stand-in for AutoCAD's drawing file: the stand-in's own plain text format (it cannot read or write real DWG).
// Every DBObject is written as its type and the values of its fields; the same encoding takes the snapshots
// that Transaction.Abort rolls back to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class Persist
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string Header = "ACSTUB-DRAWING 1";

        internal static FieldInfo[] FieldsOf(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                    list.AddRange(c.GetFields(Inst).Where(x => !x.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(x.FieldType)));
                return cache[t] = list.ToArray();
            }
        }

        // ---- writing ----
        internal static string Snapshot(object o)
        {
            var sb = new StringBuilder();
            WriteFields(sb, o);
            return sb.ToString();
        }

        internal static void WriteFields(StringBuilder sb, object o)
        {
            var fs = FieldsOf(o.GetType());
            sb.Append(fs.Length).Append(":\n");
            foreach (var f in fs) { sb.Append("  ").Append(Name(f)).Append(" = "); Write(sb, f.GetValue(o)); sb.Append('\n'); }
        }

        /// <summary>"Class.field", a property's backing field under the property's name.</summary>
        internal static string Name(FieldInfo f)
        {
            string n = f.Name;
            if (n.StartsWith("<")) n = n.Substring(1, n.IndexOf('>') - 1);
            return f.DeclaringType.Name + "." + n;
        }

        static void Str(StringBuilder sb, string s) => sb.Append('S').Append(s.Length).Append(':').Append(s);

        internal static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append('N'); return;
                case string s: Str(sb, s); return;
                case bool b: sb.Append(b ? "B1" : "B0"); return;
                case double d: sb.Append('D').Append(d.ToString("R", Inv)).Append(';'); return;
                case Enum e: sb.Append('I').Append(Convert.ToInt64(e, Inv)).Append(';'); return;
                case int _: case short _: case long _: case byte _:
                    sb.Append('I').Append(Convert.ToInt64(v, Inv)).Append(';'); return;
                case Point3d p: sb.Append('P').Append(p.X.ToString("R", Inv)).Append(',').Append(p.Y.ToString("R", Inv)).Append(',').Append(p.Z.ToString("R", Inv)).Append(';'); return;
                case Vector3d p: sb.Append('V').Append(p.X.ToString("R", Inv)).Append(',').Append(p.Y.ToString("R", Inv)).Append(',').Append(p.Z.ToString("R", Inv)).Append(';'); return;
                case Point2d p: sb.Append('Q').Append(p.X.ToString("R", Inv)).Append(',').Append(p.Y.ToString("R", Inv)).Append(';'); return;
                case ObjectId id: sb.Append('H').Append(id.IsNull ? "0" : id.Handle.Value.ToString("X", Inv)).Append(';'); return;
                case Color c: sb.Append('C').Append(c.ColorIndex).Append(';'); return;
                case IDictionary d:
                    sb.Append('M').Append(d.Count).Append(':');
                    foreach (DictionaryEntry kv in d) { Write(sb, kv.Key); Write(sb, kv.Value); }
                    return;
                case IList l:
                    sb.Append('L').Append(l.Count).Append(':');
                    foreach (var x in l) Write(sb, x);
                    return;
                default:
                    // Any other class or struct of the stand-in's own: its type and its fields.
                    sb.Append('O'); Str(sb, v.GetType().FullName); WriteFields(sb, v);
                    return;
            }
        }

        // ---- reading ----
        internal sealed class Reader
        {
            readonly string s; int i; readonly Database db;
            readonly Func<ObjectId, ObjectId> ids;
            /// <summary>ids, when given, translates each id read (cloning into another database).</summary>
            public Reader(string text, Database db, Func<ObjectId, ObjectId> ids = null) { s = text; this.db = db; this.ids = ids; }
            public bool AtEnd { get { SkipWs(); return i >= s.Length; } }
            void SkipWs() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            char Next() { SkipWs(); return s[i++]; }
            string Until(char c) { int j = s.IndexOf(c, i); var r = s.Substring(i, j - i); i = j + 1; return r; }
            int Count() => int.Parse(Until(':'), Inv);
            public string Word() { SkipWs(); int j = i; while (i < s.Length && !char.IsWhiteSpace(s[i])) i++; return s.Substring(j, i - j); }
            public string Str() { if (Next() != 'S') throw Bad(); int n = Count(); var r = s.Substring(i, n); i += n; return r; }
            Exception Bad() => new FormatException("drawing file: unexpected data at " + i);

            public void ReadFields(object o)
            {
                var fs = FieldsOf(o.GetType()).ToDictionary(Name);
                int n = Count();
                for (int k = 0; k < n; k++)
                {
                    SkipWs();
                    string name = Until('=').Trim();
                    if (fs.TryGetValue(name, out var f)) f.SetValue(o, Read(f.FieldType));
                    else Read(typeof(object));
                }
            }

            public object Read(Type t)
            {
                char c = Next();
                switch (c)
                {
                    case 'N': return null;
                    case 'S': { i--; return Str(); }
                    case 'B': return s[i++] == '1';
                    case 'D': return double.Parse(Until(';'), Inv);
                    case 'I':
                        {
                            long v = long.Parse(Until(';'), Inv);
                            var u = Nullable.GetUnderlyingType(t) ?? t;
                            if (u.IsEnum) return Enum.ToObject(u, v);
                            // Untyped values (a TypedValue's) come back as int, or as long when an int cannot hold them (group 160).
                            if (u == typeof(object)) return v >= int.MinValue && v <= int.MaxValue ? (object)(int)v : v;
                            return Convert.ChangeType(v, u, Inv);
                        }
                    case 'P': { var p = Until(';').Split(','); return new Point3d(D(p[0]), D(p[1]), D(p[2])); }
                    case 'V': { var p = Until(';').Split(','); return new Vector3d(D(p[0]), D(p[1]), D(p[2])); }
                    case 'Q': { var p = Until(';').Split(','); return new Point2d(D(p[0]), D(p[1])); }
                    case 'H':
                        {
                            long h = long.Parse(Until(';'), NumberStyles.HexNumber, Inv);
                            if (h == 0) return ObjectId.Null;
                            return ids == null ? new ObjectId(db, h) : ids(new ObjectId(db, h));
                        }
                    case 'C': return Color.FromColorIndex(ColorMethod.ByAci, short.Parse(Until(';'), Inv));
                    case 'M':
                        {
                            int n = Count();
                            var d = (IDictionary)Activator.CreateInstance(t == typeof(object) ? typeof(Hashtable) : t);
                            var ga = t.IsGenericType ? t.GetGenericArguments() : new[] { typeof(object), typeof(object) };
                            for (int k = 0; k < n; k++) { var key = Read(ga[0]); d[key] = Read(ga[1]); }
                            return d;
                        }
                    case 'L':
                        {
                            int n = Count();
                            if (t.IsArray)
                            {
                                var a = Array.CreateInstance(t.GetElementType(), n);
                                for (int k = 0; k < n; k++) a.SetValue(Read(t.GetElementType()), k);
                                return a;
                            }
                            var l = (IList)Activator.CreateInstance(t == typeof(object) ? typeof(ArrayList) : t);
                            var et = t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                            for (int k = 0; k < n; k++) l.Add(Read(et));
                            return l;
                        }
                    case 'O':
                        {
                            var type = typeof(Persist).Assembly.GetType(Str(), true);
                            var o = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                            ReadFields(o);
                            return o;
                        }
                }
                throw Bad();
            }
            static double D(string x) => double.Parse(x, Inv);
        }

        // ---- whole drawings ----
        internal static string Save(Database db)
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            sb.Append("HANDSEED ").Append(db.HandSeed.ToString("X", Inv)).Append('\n');
            sb.Append("SYSVARS "); Write(sb, db.Vars); sb.Append('\n');
            foreach (var o in db.AllObjects())
            {
                if (o.IsErased) continue;
                sb.Append("OBJ ").Append(o.Handle.Value.ToString("X", Inv)).Append(' ').Append(o.GetType().FullName).Append(' ');
                WriteFields(sb, o);
            }
            return sb.ToString();
        }

        internal static void Load(Database db, string text)
        {
            if (!text.StartsWith(Header, StringComparison.Ordinal))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "not a drawing of the AutoCAD stand-in (it reads only its own text format, not DWG)");
            var r = new Reader(text.Substring(Header.Length), db);
            db.ClearForLoad();
            while (!r.AtEnd)
            {
                string w = r.Word();
                if (w == "HANDSEED") db.HandSeed = long.Parse(r.Word(), NumberStyles.HexNumber, Inv);
                else if (w == "SYSVARS") db.Vars = (Dictionary<string, object>)r.Read(typeof(Dictionary<string, object>));
                else if (w == "OBJ")
                {
                    long h = long.Parse(r.Word(), NumberStyles.HexNumber, Inv);
                    var type = typeof(Persist).Assembly.GetType(r.Word(), true);
                    var o = (DBObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                    r.ReadFields(o);
                    db.Attach(o, h);
                }
                else throw new FormatException("drawing file: unknown record " + w);
            }
            db.AfterLoad();
        }
    }
}

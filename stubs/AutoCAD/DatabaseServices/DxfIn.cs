// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): Database.DxfIn, AutoCAD's reader
// of ASCII DXF files, for what the stand-in has: the linetype, text style and layer tables, block
// definitions, and LINE, CIRCLE, ARC, ELLIPSE, LWPOLYLINE, 2D POLYLINE, TEXT, MTEXT and INSERT entities
// with their layer (8), linetype (6) and colour (62). Other sections and entity kinds are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>Replaces this database's contents with the DXF file's. A drawing of the stand-in's own text
        /// format is read as ReadDwgFile reads it. logFilename, when given, gets what was read and skipped.</summary>
        public void DxfIn(string fileName, string logFilename)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "file not found: " + fileName);
            var text = File.ReadAllText(fileName);
            string log;
            if (text.StartsWith(Persist.Header, StringComparison.Ordinal)) { Persist.Load(this, text); log = "drawing of the AutoCAD stand-in read\n"; }
            else
            {
                // Binary DXF is refused in this stub, while AutoCAD's DxfIn reads binary DXF files
                // as well as ASCII ones.
                if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "binary DXF is not read by the AutoCAD stand-in: " + fileName);
                ClearForLoad(); BuildDefault();
                log = new DxfReader(this).Read(text);
            }
            if (!string.IsNullOrEmpty(logFilename)) File.WriteAllText(logFilename, log);
        }
    }

    internal sealed class DxfReader
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>One DXF object: its type (group 0) and the groups that follow it.</summary>
        sealed class Rec
        {
            public string Type, Section; public List<(int c, string v)> G = new List<(int, string)>();
            public bool Has(int c) => G.Any(g => g.c == c);
            public string S(int c, string d = "") { foreach (var g in G) if (g.c == c) return g.v; return d; }
            public double D(int c, double d = 0) => double.TryParse(S(c, null)?.Trim(), NumberStyles.Float, Inv, out var x) ? x : d;
            public int I(int c, int d = 0) => int.TryParse(S(c, null)?.Trim(), NumberStyles.Integer, Inv, out var x) ? x : d;
            public Point3d P(int c) => new Point3d(D(c), D(c + 10), D(c + 20));
            /// <summary>Extrusion (0,0,-1), as mirrored 2D geometry is written: its X runs the other way.</summary>
            public bool Flip => D(230, 1) < 0;
        }

        readonly Database db; readonly BlockTable bt; readonly LayerTable layers;
        readonly Dictionary<string, int> read = new Dictionary<string, int>(), skipped = new Dictionary<string, int>();

        public DxfReader(Database db) { this.db = db; bt = (BlockTable)db.BlockTableId.Target; layers = (LayerTable)db.LayerTableId.Target; }

        static List<Rec> Parse(string text)
        {
            var lines = text.Split('\n');
            var recs = new List<Rec>(); Rec cur = null; string section = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, Inv, out int code))
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "not an ASCII DXF file: bad group code at line " + (i + 1));
                string v = lines[i + 1].TrimEnd('\r');
                if (code == 0)
                {
                    cur = new Rec { Type = v.Trim().ToUpperInvariant() };
                    if (cur.Type == "ENDSEC") section = null;
                    cur.Section = section;
                    recs.Add(cur);
                }
                else if (cur != null)
                {
                    cur.G.Add((code, v));
                    if (cur.Type == "SECTION" && code == 2) section = v.Trim().ToUpperInvariant();
                }
            }
            return recs;
        }

        public string Read(string text)
        {
            var recs = Parse(text);
            var ltt = (LinetypeTable)db.LinetypeTableId.Target; var tst = (TextStyleTable)db.TextStyleTableId.Target;
            foreach (var r in recs)
            {
                if (r.Type == "SECTION" && r.S(2).Trim().Equals("HEADER", StringComparison.OrdinalIgnoreCase))
                    for (int k = 0; k + 1 < r.G.Count; k++)
                        if (r.G[k].c == 9 && r.G[k].v.Trim() == "$INSUNITS") db.Vars["INSUNITS"] = int.TryParse(r.G[k + 1].v.Trim(), out int u) ? u : 4;
                if (r.Section != "TABLES") continue;
                string name = r.S(2).Trim();
                if (name.Length == 0) continue;
                if (r.Type == "LTYPE" && !ltt.Has(name)) ltt.AddRecord(new LinetypeTableRecord { Name = name, AsciiDescription = r.S(3) });
                else if (r.Type == "STYLE" && !tst.Has(name)) tst.AddRecord(new TextStyleTableRecord { Name = name, FileName = r.S(3), TextSize = r.D(40) });
            }
            foreach (var r in recs.Where(r => r.Section == "TABLES" && r.Type == "LAYER"))
            {
                var l = (LayerTableRecord)Layer(r.S(2).Trim()).Target;
                int color = r.I(62, 7), flags = r.I(70);
                l.Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)Math.Abs(color));
                l.IsOff = color < 0; l.IsFrozen = (flags & 1) != 0; l.IsLocked = (flags & 4) != 0;
                string lt = r.S(6).Trim();
                l.LinetypeObjectId = lt.Length > 0 && ltt.Has(lt) ? ltt[lt] : db.ContinuousLinetype;
            }
            // Every block exists before any entity, so an INSERT may come before its block's definition.
            foreach (var r in recs.Where(r => r.Section == "BLOCKS" && r.Type == "BLOCK"))
            {
                string name = r.S(2).Trim();
                if (Space(name) != null || name.Length == 0 || bt.Has(name)) continue;
                var b = new BlockTableRecord { Name = name, Origin = r.P(10) };
                if ((r.I(70) & 4) != 0) b.PathName = r.S(1).Trim();
                bt.AddRecord(b);
            }

            var ms = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].Target;
            BlockTableRecord into = null, heavyInto = null; Polyline heavy = null; Rec heavyRec = null;
            bool inSeq = false; // inside a POLYLINE's VERTEXes or an INSERT's ATTRIBs, up to SEQEND
            foreach (var r in recs)
            {
                if (r.Section == "BLOCKS")
                {
                    if (r.Type == "BLOCK") { var n = r.S(2).Trim(); var sp = Space(n); into = sp == true ? ms : sp == null && bt.Has(n) ? (BlockTableRecord)bt[n].Target : null; continue; }
                    if (r.Type == "ENDBLK") { into = null; continue; }
                }
                else if (r.Section != "ENTITIES") continue;
                if (inSeq)
                {
                    if (r.Type == "VERTEX" && heavy != null)
                    {
                        var p = r.P(10); bool f = heavyRec.Flip;
                        // Each vertex's start and end widths (groups 40 and 41) are dropped and 0
                        // is passed, where AutoCAD keeps them. The LWPOLYLINE case likewise reads
                        // only the constant width (43).
                        heavy.AddVertexAt(heavy.NumberOfVertices, new Point2d(f ? -p.X : p.X, p.Y), f ? -r.D(42) : r.D(42), 0, 0);
                    }
                    if (r.Type == "VERTEX" || r.Type == "ATTRIB") continue;
                    inSeq = false;
                    if (heavy != null) Add(heavyInto, heavy, heavyRec);
                    heavy = null;
                    if (r.Type == "SEQEND") continue;
                }
                // Entities with group 67 set to 1, and those inside a *PAPER_SPACE block, which
                // gets no target block, are dropped in this stub. AutoCAD's DxfIn puts them in
                // paper space.
                if (r.Section == "ENTITIES") into = r.I(67) == 1 ? null : ms; // 67 = 1: paper space
                if (r.Type == "POLYLINE")
                {
                    // Only 2D polylines: 3D ones, meshes and polyface meshes (flags 8, 16, 64) are skipped.
                    int flags = r.I(70); inSeq = true; heavyRec = r; heavyInto = into;
                    heavy = into != null && (flags & (8 | 16 | 64)) == 0 ? new Polyline { Closed = (flags & 1) != 0, Elevation = r.D(30) } : null;
                    if (into != null && heavy == null) Note(skipped, "POLYLINE (3D or mesh)");
                    continue;
                }
                if (r.Type == "INSERT" && r.I(66) == 1) inSeq = true;
                if (into == null) continue;
                var e = Make(r);
                if (e == null) Note(skipped, r.Type); else Add(into, e, r);
            }
            if (heavy != null) Add(heavyInto, heavy, heavyRec);
            var sb = new StringBuilder();
            foreach (var kv in read.OrderBy(k => k.Key)) sb.Append("read ").Append(kv.Value).Append(' ').Append(kv.Key).Append('\n');
            foreach (var kv in skipped.OrderBy(k => k.Key)) sb.Append("skipped ").Append(kv.Value).Append(' ').Append(kv.Key).Append('\n');
            return sb.ToString();
        }

        static void Note(Dictionary<string, int> d, string type) => d[type] = d.TryGetValue(type, out var n) ? n + 1 : 1;

        /// <summary>true for model space, false for paper space, null for any other block.</summary>
        static bool? Space(string name)
        {
            var n = name.ToUpperInvariant();
            if (n.StartsWith("*MODEL_SPACE") || n == "$MODEL_SPACE") return true;
            if (n.StartsWith("*PAPER_SPACE") || n == "$PAPER_SPACE") return false;
            return null;
        }

        ObjectId Layer(string name)
        {
            if (name.Length == 0) name = "0";
            return layers.Has(name) ? layers[name] : layers.AddRecord(new LayerTableRecord { Name = name, LinetypeObjectId = db.ContinuousLinetype });
        }

        void Add(BlockTableRecord owner, Entity e, Rec r)
        {
            e.LayerId = Layer(r.S(8).Trim());
            // Only the colour index (62) is taken here. A true colour in group 420, which AutoCAD
            // would keep, is ignored.
            if (r.Has(62)) e.ColorIndex = r.I(62);
            if (r.Has(6)) e.Linetype = r.S(6).Trim();
            owner.AppendEntity(e);
            Note(read, r.Type);
        }

        static double Rad(double deg) => deg * Math.PI / 180;

        Entity Make(Rec r)
        {
            // The extrusion is only tested for a negative Z: such circles and arcs are mirrored in
            // X onto the Z normal. Other extrusions, and those of lines and ellipses, are ignored,
            // while AutoCAD keeps each entity's normal from groups 210 to 230.
            bool flip = r.Flip;
            switch (r.Type)
            {
                case "LINE": return new Line(r.P(10), r.P(11));
                case "CIRCLE": { var c = r.P(10); return new Circle(new Point3d(flip ? -c.X : c.X, c.Y, c.Z), Vector3d.ZAxis, r.D(40)); }
                case "ARC":
                    {
                        var c = r.P(10); double a0 = Rad(r.D(50)), a1 = Rad(r.D(51));
                        return flip ? new Arc(new Point3d(-c.X, c.Y, c.Z), r.D(40), Math.PI - a1, Math.PI - a0) : new Arc(c, r.D(40), a0, a1);
                    }
                case "ELLIPSE":
                    return new Ellipse(r.P(10), Vector3d.ZAxis, r.P(11).GetAsVector(), r.D(40, 1), r.D(41), r.D(42, 2 * Math.PI));
                case "LWPOLYLINE":
                    {
                        var pl = new Polyline { Closed = (r.I(70) & 1) != 0, Elevation = r.D(38) };
                        double x = 0; int n = -1;
                        foreach (var (c, v) in r.G)
                        {
                            double d = double.TryParse(v.Trim(), NumberStyles.Float, Inv, out var t) ? t : 0;
                            if (c == 10) x = flip ? -d : d;
                            else if (c == 20) pl.AddVertexAt(++n, new Point2d(x, d), 0, 0, 0);
                            else if (c == 42 && n >= 0) pl.SetBulgeAt(n, flip ? -d : d);
                        }
                        if (r.Has(43)) pl.ConstantWidth = r.D(43);
                        return pl;
                    }
                case "TEXT":
                    {
                        var t = new DBText
                        {
                            TextString = r.S(1), Position = r.P(10), Height = r.D(40, 2.5), Rotation = Rad(r.D(50)), WidthFactor = r.D(41, 1),
                            HorizontalMode = (TextHorizontalMode)r.I(72), VerticalMode = (TextVerticalMode)r.I(73),
                        };
                        t.AlignmentPoint = r.Has(11) ? r.P(11) : t.Position;
                        Style(t, r.S(7).Trim());
                        return t;
                    }
                case "MTEXT":
                    {
                        // Long contents come in 250-character pieces (group 3) before the last one (group 1).
                        var s = string.Concat(r.G.Where(g => g.c == 3).Select(g => g.v)) + r.S(1);
                        double rot = r.Has(11) ? Math.Atan2(r.D(21), r.D(11)) : Rad(r.D(50));
                        return new MText { Contents = s, Location = r.P(10), TextHeight = r.D(40, 2.5), Width = r.D(41), Rotation = rot };
                    }
                case "INSERT":
                    {
                        string name = r.S(2).Trim();
                        if (!bt.Has(name)) return null;
                        return new BlockReference(r.P(10), bt[name]) { ScaleFactors = new Scale3d(r.D(41, 1), r.D(42, 1), r.D(43, 1)), Rotation = Rad(r.D(50)) };
                    }
            }
            return null;
        }

        void Style(DBText t, string name)
        {
            var ts = (TextStyleTable)db.TextStyleTableId.Target;
            if (name.Length > 0 && ts.Has(name)) t.TextStyleId = ts[name];
        }
    }
}

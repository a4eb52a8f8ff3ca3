/*
 * Turns text edits of a floor's exported region file back into drawing changes. Apply drives the
 * flow: ParseDiff splits the request into SEARCH/REPLACE pairs, ResolveFloor and ExportFor supply
 * fresh block text, and ApplyEdits rewrites one block body. ParseBody, through ReadSExpressions,
 * ToProto and ParseXData, then turns that body into EntityProto records before anything is
 * written. Only after all of this succeeds is the drawing copied and changed by
 * EraseBlockEntities, then Build and stamping for each proto, then wall healing. ExportFor runs
 * once more at the end so the region file matches the new entities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AcGe = Autodesk.AutoCAD.Geometry;
using Aud = Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    /// <summary>
    /// Edits through the .lsp dialect: apply a SEARCH/REPLACE diff to one block of an editable
    /// region, parse + validate the block body (entmake-only — every form must describe a supported
    /// entity), then regenerate the block in ONE transaction (delete the block's entities by
    /// stamp/handle, create from the new text, stamp them) and re-export the region file.
    /// The drawing file is copied to a .ccbak checkpoint before the edit.
    /// </summary>
    internal static class LspEditor
    {
        /// <summary>
        /// The markers are compared after trimming, so indented or space-padded marker lines still
        /// count. Text outside any SEARCH…REPLACE block is ignored.
        /// </summary>
        const string SearchFence = "<<<<<<< SEARCH", Divider = "=======", ReplaceFence = ">>>>>>> REPLACE";

        // ---------------- the DIFF dialect ----------

        internal static List<(string Search, string Replace)> ParseDiff(string diff)
        {
            var edits = new List<(string, string)>();
            // CRLF is folded to LF so split lines carry no stray '\r'. A null diff becomes empty
            // text and ends in the no-blocks error below.
            var lines = (diff ?? "").Replace("\r\n", "\n").Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                if (lines[i].Trim() != SearchFence) { i++; continue; }
                i++; var search = new List<string>();
                while (i < lines.Length && lines[i].Trim() != Divider) search.Add(lines[i++]);
                // A SEARCH without a divider, or a divider without a REPLACE fence, throws instead
                // of treating the rest of the text as the block.
                if (i >= lines.Length) throw new InvalidOperationException("malformed diff: missing '" + Divider + "' after SEARCH");
                i++; var replace = new List<string>();
                while (i < lines.Length && lines[i].Trim() != ReplaceFence) replace.Add(lines[i++]);
                if (i >= lines.Length) throw new InvalidOperationException("malformed diff: missing '" + ReplaceFence + "'");
                i++;
                // Lines are rejoined with LF, so SEARCH / a / b / ======= / c / REPLACE yields the
                // pair ("a\nb", "c"). A SEARCH with no lines yields an empty search string.
                edits.Add((string.Join("\n", search), string.Join("\n", replace)));
            }
            if (edits.Count == 0) throw new InvalidOperationException("no diff blocks found — format:\n" + SearchFence + "\n(exact current lines)\n" + Divider + "\n(new lines)\n" + ReplaceFence);
            return edits;
        }

        /// <summary>Applies each edit in order to the body; every SEARCH must match CURRENT text exactly
        /// (trimEnd-tolerant second chance), never partially.</summary>
        internal static string ApplyEdits(string body, List<(string Search, string Replace)> edits)
        {
            // norm drops trailing whitespace on each line but keeps the line count, so "x  \ny"
            // and "x\ny" compare equal.
            string norm(string s) => string.Join("\n", s.Split('\n').Select(l => l.TrimEnd()));
            var t = body.Replace("\r\n", "\n");
            foreach (var (es, er) in edits)
            {
                var s = es.Replace("\r\n", "\n"); var r = er.Replace("\r\n", "\n");
                // Only the first ordinal occurrence is replaced, and each edit searches the text
                // left by the edits before it. An empty SEARCH matches at 0, which puts its
                // REPLACE at the start of the body.
                int at = t.IndexOf(s, StringComparison.Ordinal);
                if (at >= 0) { t = t.Remove(at, s.Length).Insert(at, r); continue; }
                // second chance: same lines with trailing whitespace ignored (rewrap / editor differences
                // must not doom the edit — the replaced region is the matched span).
                string tn = norm(t), sn = norm(s);
                int at2 = tn.IndexOf(sn, StringComparison.Ordinal);
                if (at2 < 0) throw new InvalidOperationException(
                    "SEARCH text not found in the block (it must match the CURRENT source exactly — re-read the region and re-emit the diff):\n" + s);
                // The fallback splices into the normalised body. Once it fires, the returned text
                // has trailing whitespace removed from every line, not only from the matched span.
                t = tn.Remove(at2, sn.Length).Insert(at2, r);
            }
            return t;
        }

        // ---------------- the entmake-only parser ----

        internal sealed class EntityProto
        {
            /// <summary>
            /// Upper-cased entity type from group 0. It stays empty until such a group is seen, and
            /// ToProto rejects an empty value.
            /// </summary>
            public string Kind = "";
            // group code -> values in source order; lookups take the first match, a polyline reads every (10 …) as a vertex
            public string Layer = "0";
            /// <summary>
            /// Numeric groups have Str null and string groups have an empty Vals list. Pt and
            /// Scalar therefore skip string groups, and Str skips numeric ones.
            /// </summary>
            public List<(int Code, List<double> Vals, string Str)> Groups = new List<(int, List<double>, string)>();
            /// <summary>
            /// Null when there is no -3 group; otherwise its first entry is the 1001 application
            /// name.
            /// </summary>
            public List<Aud.TypedValue> XData; // from the (-3 ("APP" …)) group
        }

        internal static List<EntityProto> ParseBody(string body)
        {
            // Each element of forms is one top-level expression. A bare atom at top level is not a
            // list and fails the entmake check below.
            var forms = ReadSExpressions(body);
            var protos = new List<EntityProto>();
            foreach (var form in forms)
            {
                var top = form as List<object>;
                // The reader drops the quote mark, so (entmake '((0 . "LINE") …)) arrives as
                // ["entmake", [...]] and top[1] is the group list. Any other head, or a missing
                // argument, is rejected.
                if (top == null || top.Count < 2 || !(top[0] is string fn) || !string.Equals(fn, "entmake", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("only (entmake '(…)) forms are allowed in an editable region — found: " + Preview(form));
                var grp = top[1] as List<object>;
                if (grp == null) throw new InvalidOperationException("entmake needs a quoted group list");
                protos.Add(ToProto(grp));
            }
            // An empty or comment-only body throws here, so Apply never erases a block without
            // re-creating something in its place.
            if (protos.Count == 0) throw new InvalidOperationException("the edited block contains no entmake forms — a region cannot be emptied; delete geometry through the tools instead");
            return protos;
        }

        static string Preview(object form)
        {
            // The preview is capped at 80 characters so error messages stay short however long the
            // offending form is.
            string head = form is List<object> l ? "(" + string.Join(" ", l.Take(3)) + " …)" : form.ToString() ?? "";
            return head.Length > 80 ? head.Substring(0, 80) : head;
        }

        static EntityProto ToProto(List<object> groups)
        {
            var p = new EntityProto();
            foreach (var gobj in groups)
            {
                var grp = gobj as List<object>;
                // The group code must be the first atom and parse as an invariant-culture integer.
                // So (10 1 2) gives code 10, while a quoted or nested head is rejected.
                if (grp == null || grp.Count == 0 || !(grp[0] is string cs) || !int.TryParse(cs, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new InvalidOperationException("bad group (expected (code . value) or (code x y …)): " + Preview(gobj));
                // A dotted pair is recognised by a "." atom in second place; elements after the
                // third are not read.
                bool dotted = grp.Count >= 3 && grp[1] is string dt && dt == ".";
                // The whole -3 group is handled by ParseXData, and a later -3 group replaces an
                // earlier one.
                if (code == -3) { p.XData = ParseXData(grp); continue; }
                if (dotted)
                {
                    // (code . value) — dotted pair. Only strings / reals / ints are in the round-trip set.
                    if (!(grp[2] is string val)) throw new InvalidOperationException("group " + code + ": unsupported dotted value");
                    // String values keep their quotes from the reader, which is how they are told
                    // apart from numbers. Numeric pairs such as (40 . 250) become Vals [250], and
                    // integers such as (70 . 1) are stored as doubles.
                    if (val.StartsWith("\"", StringComparison.Ordinal))
                    {
                        string sv = Unquote(val);
                        // Groups 0 and 8 go into Kind and Layer rather than Groups, so a repeated
                        // 0 or 8 overwrites the earlier value.
                        if (code == 0) p.Kind = sv.ToUpperInvariant();
                        else if (code == 8) p.Layer = sv;
                        else p.Groups.Add((code, new List<double>(), sv));
                    }
                    else if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        p.Groups.Add((code, new List<double> { d }, null));
                    else throw new InvalidOperationException("group " + code + ": unsupported value '" + val + "'");
                }
                else
                {
                    var vals = new List<double>();
                    // A list group such as (10 1.5 2 0) becomes Vals [1.5, 2, 0]; every element
                    // after the code must be a number.
                    for (int i = 1; i < grp.Count; i++)
                    {
                        if (!(grp[i] is string vs) || !double.TryParse(vs, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            throw new InvalidOperationException("group " + code + ": expected numbers, got " + Preview(grp[i]));
                        vals.Add(d);
                    }
                    p.Groups.Add((code, vals, null));
                }
            }
            if (p.Kind.Length == 0) throw new InvalidOperationException("entmake group list has no (0 . \"TYPE\")");
            return p;
        }

        static List<Aud.TypedValue> ParseXData(List<object> grp)
        {
            var rb = new List<Aud.TypedValue>();
            // The first nested list after -3 is taken as the application run; any further runs in
            // the same -3 group are not read.
            var items = grp.Skip(1).OfType<List<object>>().FirstOrDefault();
            if (items == null || items.Count == 0 || !(items[0] is string app) || !app.StartsWith("\""))
                throw new InvalidOperationException("bad -3 XData group (expected (-3 (\"APP\" …)))");
            // The application name becomes the leading 1001 entry, ahead of all data entries.
            rb.Add(new Aud.TypedValue(1001, Unquote(app)));
            foreach (var itemObj in items.Skip(1))
            {
                var run = itemObj as List<object>;
                if (run == null || run.Count == 0 || !(run[0] is string cs) || !int.TryParse(cs, out int code))
                    throw new InvalidOperationException("bad XData group: " + Preview(itemObj));
                bool dotted = run.Count >= 3 && run[1] is string d0 && d0 == ".";
                if (dotted && run[2] is string val)
                {
                    // Quoted values become strings. Codes 1070 and 1071 are parsed as short and
                    // int to match their XData types, and every other dotted number becomes a
                    // double.
                    if (val.StartsWith("\""))
                        rb.Add(new Aud.TypedValue(code, Unquote(val)));
                    else if (code == 1070) rb.Add(new Aud.TypedValue(code, short.Parse(val, CultureInfo.InvariantCulture)));
                    else if (code == 1071) rb.Add(new Aud.TypedValue(code, int.Parse(val, CultureInfo.InvariantCulture)));
                    else rb.Add(new Aud.TypedValue(code, double.Parse(val, NumberStyles.Float, CultureInfo.InvariantCulture)));
                }
                else
                {
                    // Non-dotted runs are read as points: (1010 1 2 3) gives Point3d(1, 2, 3), and
                    // numbers past the third are ignored.
                    var vals = run.Skip(1).OfType<string>()
                        .Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
                    if (vals.Count < 3) throw new InvalidOperationException("XData group " + code + ": expected a 3d point");
                    rb.Add(new Aud.TypedValue(code, new AcGe.Point3d(vals[0], vals[1], vals[2])));
                }
            }
            return rb;
        }

        static string Unquote(string s)
        {
            // Only one pair of outer quotes is removed. Then \" becomes a quote and \\ a single
            // backslash, so the atom "say \"hi\"" reads as say "hi".
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>Tokenizes the block text into nested atoms/lists — (entmake '(…)) → [ "entmake", [ … ] ] (the quote mark is skipped).
        /// Comments (;) are dropped; quoted strings keep their quotes and backslash escapes (Unquote resolves them).</summary>
        static List<object> ReadSExpressions(string text)
        {
            // The stack holds the lists still open. While it is empty, new items go into top,
            // which collects the top-level forms.
            var stack = new Stack<List<object>>();
            var top = new List<object>();
            int i = 0, n = text.Length;
            while (i < n)
            {
                char c = text[i];
                // A semicolon outside a string skips to the end of the line; the newline itself is
                // then consumed as whitespace.
                if (c == ';') { while (i < n && text[i] != '\n') i++; continue; }
                // An apostrophe is skipped only where a token would start, so '( … ) reads as a
                // plain list; inside an atom it stays.
                if (char.IsWhiteSpace(c) || c == '\'') { i++; continue; }
                if (c == '(')
                {
                    var l = new List<object>();
                    if (stack.Count == 0) top.Add(l); else stack.Peek().Add(l);
                    stack.Push(l); i++;
                    continue;
                }
                if (c == ')')
                {
                    // A closing parenthesis with no open list throws rather than being ignored.
                    if (stack.Count == 0) throw new InvalidOperationException("unbalanced ')' in the edited block");
                    stack.Pop(); i++;
                    continue;
                }
                if (c == '"')
                {
                    i++; var sb = new StringBuilder("\"");
                    while (i < n)
                    {
                        // Escape pairs are copied verbatim, so an escaped quote does not end the
                        // string; Unquote resolves them later.
                        if (text[i] == '\\' && i + 1 < n) { sb.Append(text[i]).Append(text[i + 1]); i += 2; continue; }
                        if (text[i] == '"') { sb.Append('"'); i++; break; }
                        sb.Append(text[i]); i++;
                    }
                    Atom(stack, top, sb.ToString());
                    continue;
                }
                int s = i;
                while (i < n && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != ';') i++;
                Atom(stack, top, text.Substring(s, i - s));
            }
            // Lists still open at the end of the text throw, so a truncated edit never parses.
            if (stack.Count > 0) throw new InvalidOperationException("unbalanced '(' in the edited block");
            return top;
        }

        static void Atom(Stack<List<object>> st, List<object> top, string atom)
        {
            // Adds the atom to the innermost open list, or to the top-level list when none is
            // open.
            if (st.Count == 0) top.Add(atom); else st.Peek().Add(atom);
        }

        // ---------------- the real entities from a proto

        internal static Aud.Entity Build(Aud.Transaction tr, Aud.Database db, EntityProto p)
        {
            Aud.Entity created;
            // Kind is already upper-cased, so "line" in the source matches LINE.
            switch (p.Kind)
            {
                case "LINE":
                    // Both endpoints are required; Pt throws when (10 …) or (11 …) is missing.
                    created = new Aud.Line(Pt(p, 10), Pt(p, 11));
                    break;
                case "LWPOLYLINE":
                    {
                        var poly = new Aud.Polyline();
                        // Only the low bit of group 70 is read. (70 . 1) or (70 . 129) closes the
                        // polyline, (70 . 128) does not, and without group 70 it stays open.
                        bool closed = ((int)Scalar(p, 70, 0) % 2) == 1;
                        var verts = p.Groups.Where(g => g.Code == 10).ToList();
                        // bulges: each (42 …) right after a (10 …) in order
                        var bulges = new Dictionary<int, double>();
                        // vi counts the (10 …) groups seen so far, so a (42 …) attaches to the
                        // vertex just before it. For example, (10 0 0) (42 . 0.5) (10 5 0) puts
                        // bulge 0.5 on vertex 0. A 42 before any vertex is dropped, and a second
                        // 42 for one vertex overwrites the first.
                        int vi = -1;
                        foreach (var g in p.Groups)
                        {
                            if (g.Code == 10) vi++;
                            else if (g.Code == 42 && vi >= 0) bulges[vi] = g.Vals.Count > 0 ? g.Vals[0] : 0;
                        }
                        for (int idx = 0; idx < verts.Count; idx++)
                        {
                            var v = verts[idx].Vals;
                            if (v.Count < 2) throw new InvalidOperationException("LWPOLYLINE vertex needs (10 x y)");
                            // Vertices are added in source order with zero start and end width;
                            // any z value on a (10 …) group is ignored.
                            poly.AddVertexAt(idx, new AcGe.Point2d(v[0], v[1]), bulges.TryGetValue(idx, out double b) ? b : 0, 0, 0);
                        }
                        // Fewer than two vertices throw before the polyline is closed or appended.
                        if (poly.NumberOfVertices < 2) throw new InvalidOperationException("LWPOLYLINE needs at least 2 vertices");
                        poly.Closed = closed;
                        created = poly;
                        break;
                    }
                case "CIRCLE":
                    // The circle lies in a plane normal to the Z axis; without (40 …) its radius
                    // is 1.
                    created = new Aud.Circle(Pt(p, 10), AcGe.Vector3d.ZAxis, Scalar(p, 40, 1));
                    break;
                case "ARC":
                    // Angles are radians. A missing 50 starts the arc at 0 and a missing 51 ends
                    // it at π, which gives a half circle.
                    created = new Aud.Arc(Pt(p, 10), Scalar(p, 40, 1), Scalar(p, 50, 0), Scalar(p, 51, Math.PI));
                    break;
                case "TEXT":
                    {
                        // The position is required, the height defaults to 250, and a missing
                        // string becomes empty.
                        var t = new Aud.DBText
                        {
                            Position = Pt(p, 10), Height = Scalar(p, 40, 250),
                            TextString = Str(p, 1) ?? "", Rotation = Scalar(p, 50, 0)
                        };
                        // -1 marks an absent 72 or 73. When either is present, that justification
                        // is set and (11 …) becomes a required alignment point; otherwise Pt
                        // throws.
                        double hj = Scalar(p, 72, -1), vj = Scalar(p, 73, -1);
                        if (hj >= 0 || vj >= 0)
                        {
                            if (hj >= 0) t.HorizontalMode = (Aud.TextHorizontalMode)(int)hj;
                            if (vj >= 0) t.VerticalMode = (Aud.TextVerticalMode)(int)vj;
                            t.AlignmentPoint = Pt(p, 11);
                        }
                        created = t;
                        break;
                    }
                default:
                    throw new InvalidOperationException("entity type '" + p.Kind + "' is outside the editable dialect (LINE, LWPOLYLINE, CIRCLE, ARC, TEXT)");
            }
            // Database defaults are applied first, so the layer assignment below is not
            // overwritten by them.
            created.SetDatabaseDefaults(db);
            // Failures to create or assign the layer are swallowed; the entity then keeps the
            // layer set by SetDatabaseDefaults.
            try { LayerStandards.EnsureLayer(tr, db, p.Layer); } catch { }
            try { created.Layer = p.Layer; } catch { }
            Txn.AppendToModelSpace(tr, db, created);
            if (p.XData != null && p.XData.Count > 0)
            {
                string app = p.XData[0].Value as string ?? "";
                // XData can be attached only after its application name is registered. The wall
                // application goes through WallXData.EnsureRegApp and any other name through
                // EnsureApp.
                if (string.Equals(app, "MELBELIX_WALL", StringComparison.OrdinalIgnoreCase)) WallXData.EnsureRegApp(tr, db);
                else EnsureApp(tr, db, app);
                created.XData = new Aud.ResultBuffer(p.XData.ToArray());
            }
            return created;
        }

        static void EnsureApp(Aud.Transaction tr, Aud.Database db, string app)
        {
            // The table is opened for read and upgraded only when the name is missing, so an
            // existing registration needs no write open.
            var rt = (Aud.RegAppTable)tr.GetObject(db.RegAppTableId, Aud.OpenMode.ForRead);
            if (rt.Has(app)) return;
            rt.UpgradeOpen();
            var rec = new Aud.RegAppTableRecord { Name = app };
            // AddNewlyCreatedDBObject hands the new record to the transaction, so it is committed
            // together with the edit.
            rt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        }

        static AcGe.Point3d Pt(EntityProto p, int code)
        {
            // The first group with this code and at least two numbers wins; a two-number group
            // gets z = 0.
            foreach (var g in p.Groups) if (g.Code == code && g.Vals.Count >= 2) return new AcGe.Point3d(g.Vals[0], g.Vals[1], g.Vals.Count > 2 ? g.Vals[2] : 0);
            throw new InvalidOperationException(p.Kind + ": missing point group (" + code + " x y [z])");
        }
        static double Scalar(EntityProto p, int code, double def)
        {
            // Returns the first number of the first numeric group with this code, or def when
            // there is none.
            foreach (var g in p.Groups) if (g.Code == code && g.Vals.Count > 0) return g.Vals[0];
            return def;
        }
        static string Str(EntityProto p, int code)
        {
            // Only string groups count. Null lets each caller choose its own default, as TEXT does
            // with an empty string.
            foreach (var g in p.Groups) if (g.Code == code && g.Str != null) return g.Str;
            return null;
        }

        // ---------------- apply: checkpoint, parse, regenerate, re-export ------------------------

        /// <summary>Apply a SEARCH/REPLACE diff to one block of a floor's region. Returns a human
        /// summary for the `lsp` tool call. Erases the block's entities (stamp + recorded handles),
        /// builds the new ones from the edited text, re-stamps them with the block id.
        /// The region file is re-exported afterwards.</summary>
        internal static string Apply(string floorSpec, string blockId, string diffText)
        {
            // The diff is parsed first, so a malformed request fails before any floor is resolved
            // or exported.
            var diff = ParseDiff(diffText);
            var resolved = ResolveFloor(floorSpec);
            FloorTarget target = resolved.Item1; string absDwg = resolved.Item2;
            // A fresh export provides the block's current text and handles, so SEARCH is checked
            // against what the drawing holds now.
            var doc = ExportFor(target, absDwg);
            var block = doc.Find(blockId);
            if (block == null) throw new InvalidOperationException("no block '" + blockId + "' in " + Path.GetFileName(doc.LspPath) + ".\n" + doc.Index());
            if (block.ReadOnly) throw new InvalidOperationException("block '" + blockId + "' is READ-ONLY (derived/procedural content) — change it through the CC tools, not the script");
            string newBody = ApplyEdits(block.BodyText, diff);
            // Parsing the new body validates every form before any backup or write, so an
            // unsupported entity leaves the drawing unchanged.
            var protos = ParseBody(newBody);

            string backup = "";
            // The checkpoint sits next to the drawing and overwrites the previous one. A failed
            // copy is reported in the summary instead of stopping the edit.
            try { backup = absDwg + ".ccbak"; File.Copy(absDwg, backup, true); }
            catch { backup = "(backup copy failed — rely on UNDO)"; }

            int erased = 0, created = 0;
            // An empty File means the open host drawing, which is edited in place; any other floor
            // is opened through ProjectEdit.
            if (target.File.Length == 0)
            {
                // the open host: suspend the wall reactor during the edit, then heal and restart it.
                WallReactor.Suspend();
                // Erasing, rebuilding, stamping with the block id and wall healing run in one
                // Txn.Run call. The stamp is what lets a later EraseBlockEntities find these
                // entities again.
                try { Txn.Run((t, d) => {
                    erased = EraseBlockEntities(t, d, block);
                    foreach (var p in protos) { var ent = Build(t, d, p); LspScript.Stamp(t, d, ent, block.Id); created++; }
                    WallHealer.HealAll(t, d, null); }); }
                finally { WallReactor.Resume(); }
                WallHealer.Heal(null); WallReactor.Start();
            }
            else
            {
                // EditFloor signals failure by returning false. That is turned into an exception,
                // so no success summary is returned for that floor.
                if (!ProjectEdit.EditFloor(absDwg, (t, d) => { erased = EraseBlockEntities(t, d, block);
                    foreach (var p in protos) { var ent = Build(t, d, p); LspScript.Stamp(t, d, ent, block.Id); created++; }
                    WallHealer.HealAll(t, d, null); }))
                    throw new InvalidOperationException("edit of " + target.File + " failed — nothing was changed");
            }
            // Re-export so the region file reflects the new body.
            ExportFor(target, absDwg);
            // erased and created were set by the lambdas above, so they reflect the transaction
            // just run.
            return "applied " + diff.Count + " edit(s) to [" + block.Id + "] in " + Path.GetFileName(doc.LspPath) + ": " +
                erased + " entity(ies) replaced by " + created + " — reload is idempotent (the block re-creates " +
                "from its text). Checkpoint: " + backup + "; host-side UNDO also reverses it.";
        }

        /// <summary>Erases the block's entities: those stamped with this block's id or whose handles
        /// are recorded on the block's source lines.</summary>
        static int EraseBlockEntities(Aud.Transaction tr, Aud.Database db, LspBlock block)
        {
            // Handles are compared case-insensitively, as the hex strings that Handle.ToString
            // produces.
            var handles = new HashSet<string>(block.SourceHandles, StringComparer.OrdinalIgnoreCase);
            var bt = (Aud.BlockTable)tr.GetObject(db.BlockTableId, Aud.OpenMode.ForRead);
            var ms = (Aud.BlockTableRecord)tr.GetObject(bt[Aud.BlockTableRecord.ModelSpace], Aud.OpenMode.ForRead);
            var ids = new List<Aud.ObjectId>();
            // Ids are copied out first, so the model-space enumeration is complete before any
            // entity is opened for write and erased.
            foreach (Aud.ObjectId id in ms) ids.Add(id);
            int erased = 0;
            foreach (var id in ids)
            {
                var ent = tr.GetObject(id, Aud.OpenMode.ForRead) as Aud.Entity;
                if (ent == null || ent.IsErased) continue;
                bool hit = handles.Contains(ent.Handle.ToString());
                // The stamp is read only when the handle did not match; either test marks the
                // entity for erasing.
                if (!hit) { string stamp = LspScript.ReadStamp(ent); hit = stamp != null && string.Equals(stamp, block.Id, StringComparison.OrdinalIgnoreCase); }
                if (!hit) continue;
                ent.UpgradeOpen(); ent.Erase(); erased++;
            }
            return erased;
        }

        internal static (FloorTarget, string) ResolveFloor(string floorSpec)
        {
            // err is filled only by FloorReader.Resolve; the host branches leave it empty.
            FloorTarget target = null; string err = "";
            Txn.Run((tr, db) => {
                string spec = (floorSpec ?? "").Trim();
                string hostBase = "";
                // If the host filename cannot be read, hostBase stays empty and matching the host
                // by its drawing name no longer applies.
                try { hostBase = Path.GetFileNameWithoutExtension(db.Filename); } catch { }
                // An empty spec picks the active floor, falling back to a new FloorTarget, whose
                // empty File is treated everywhere here as the host.
                if (spec.Length == 0) { target = FloorReader.ActiveFloor(tr, db) ?? new FloorTarget(); return; }
                // "host" / the host drawing's own name = the host
                if (spec.Equals("host", StringComparison.OrdinalIgnoreCase) ||
                    spec.Equals(hostBase, StringComparison.OrdinalIgnoreCase) ||
                    spec.Equals(hostBase + ".dwg", StringComparison.OrdinalIgnoreCase)) { target = new FloorTarget(); return; }
                target = FloorReader.Resolve(tr, db, spec, out err);
            });
            // A null target means Resolve failed; its message is passed on together with a hint
            // about "host".
            if (target == null) throw new InvalidOperationException(err.Length > 0 ? err + " (use 'host' for the host drawing itself)" : "floor not resolved");
            // The host's path comes from the active database and a floor file's from AbsPath. For
            // example, spec "B1" with B1.dwg open as host returns the host target and that
            // drawing's path.
            string absDwg = target.File.Length == 0 ? Txn.ActiveDb.Filename : target.AbsPath;
            return (target, absDwg);
        }

        /// <summary>Exports one floor region to its sidecar and returns the doc (indices, file, blocks).</summary>
        internal static LspDoc ExportFor(FloorTarget target, string absDwg)
        {
            LspDoc doc = null;
            // The host is exported from the active database with an empty file name; other floors
            // are opened through ProjectEdit.ReadFloor.
            if (target.File.Length == 0)
                Txn.Run<LspDoc>((tr, db) => doc = LspScript.Export(tr, db, "", absDwg));
            else
                ProjectEdit.ReadFloor(absDwg, (tr, db) => { doc = LspScript.Export(tr, db, target.File, absDwg); });
            // A null doc from either path throws, so callers can use the result without checking
            // it.
            return doc ?? throw new InvalidOperationException("script export failed");
        }
    }
}

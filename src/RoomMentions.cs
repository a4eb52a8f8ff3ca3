/*
 * Turns @-mentions in chat text into prompt context, and lets picks in the drawing be sent to the
 * chat input. Collect matches each distinct token with a regex and routes it by kind to a floor
 * read, a building-index query, a section/elevation query or a handle lookup. Each of these
 * appends detail text to one shared StringBuilder and adds a chip to the same Result. Floor levels
 * and index keys already attached build up in that Result as the mentions are handled. Collect
 * needs an open transaction, and every index-based attacher refreshes the index before querying.
 * The pick commands format a point, rectangle or selection as text and hand it to
 * AgentPalette.PushPick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// @-mentions in the chat text (@floor4, @L2, @room:kitchen, @comp:door, @view:section,
    /// @handle:2B4A) attach their DETAILS to the prompt: a floor's read model, the matching
    /// building-index entries, or an indexed object with its .lsp region. Every mention
    /// reports a chip (token, attached?, note) back to the panel.
    /// </summary>
    internal static class Mentions
    {
        /// <summary>
        /// Cap on the characters of one .lsp block body copied into the context; MaxEntries is the
        /// Limit given to each index filter.
        /// </summary>
        private const int MaxRegionChars = 2500;
        private const int MaxEntries = 6;

        /// <summary>What the mentions attached: the prompt context, one chip per mention,
        /// the floors already read and the index keys in play.</summary>
        internal sealed class Result
        {
            public string Context = "";
            public List<(string Token, bool Ok, string Note)> Chips = new List<(string Token, bool Ok, string Note)>();
            public HashSet<int> FloorLevels = new HashSet<int>();
            public HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // @kind, then either a number (@floor4) or a ':'-argument (@room:kitchen).
        private static readonly Regex Token = new Regex(@"@([A-Za-z]+)(?:(\d+)|:([^\s,;]+))?", RegexOptions.Compiled);

        /// <summary>Resolve every distinct mention in the text (read-only, transaction-bound).</summary>
        internal static Result Collect(Transaction tr, Database db, string text)
        {
            var res = new Result();
            // A null text is treated as empty; with no matches the Result comes back with an empty
            // Context and no chips.
            MatchCollection matches = Token.Matches(text ?? "");
            if (matches.Count == 0) return res;
            var sb = new StringBuilder();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in matches)
            {
                string token = m.Value;
                // Duplicates are judged on the whole token text, ignoring case, so @Floor4 and
                // @floor4 count once while @floor4 and @L4 are both processed.
                if (!seen.Add(token)) continue;
                string kind = m.Groups[1].Value.ToLowerInvariant();
                // The argument is the digit group or the ':' group, else empty: "@L2" gives kind
                // "l" and arg "2", "@room:kitchen" gives "room" and "kitchen", and a bare "@floor"
                // gives "".
                string arg = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : "";
                switch (kind)
                {
                    case "floor":
                    case "level":
                    case "l":
                        AttachFloor(tr, db, token, arg, sb, res, false);
                        break;
                    case "room":
                        // Tries the arg as a room field first, then as free text over room
                        // records.
                        AttachIndex(tr, db, token, sb, res,
                            new IndexFilter { Type = "room", Room = arg, Limit = MaxEntries },
                            new IndexFilter { Type = "room", Text = arg, Limit = MaxEntries });
                        break;
                    case "comp":
                    case "component":
                        // Tries the arg as an index type first; with an empty arg that filter is
                        // skipped, and the second still runs because its Type is "component".
                        AttachIndex(tr, db, token, sb, res,
                            new IndexFilter { Type = arg, Limit = MaxEntries },
                            new IndexFilter { Type = "component", Text = arg, Limit = MaxEntries });
                        break;
                    case "view":
                        AttachView(tr, db, token, arg, sb, res);
                        break;
                    case "handle":
                    case "h":
                        AttachHandle(tr, db, token, arg, sb, res);
                        break;
                    default:
                        // any other word may still name a floor (@ground, @roof) — tried quietly
                        AttachFloor(tr, db, token, (kind + " " + arg).Trim(), sb, res, true);
                        break;
                }
            }
            // The header is added only when some mention appended text, so a message whose
            // mentions all failed leaves Context empty.
            if (sb.Length > 0)
                res.Context = "\nMENTIONED CONTEXT (@-mentions — the user explicitly attached these; treat them as the authoritative targets):\n" + sb;
            return res;
        }

        private static void AttachFloor(Transaction tr, Database db, string token, string spec, StringBuilder sb, Result res, bool quiet = false)
        {
            // A floor mention without an argument cannot be resolved; the default branch never
            // reaches this, because its spec always holds the kind word.
            if (spec.Length == 0)
            {
                res.Chips.Add((token, false, "needs a floor — @floor:ground, @floor4, @L2"));
                return;
            }
            FloorTarget target = FloorReader.Resolve(tr, db, spec, out string why);
            if (target == null)
            {
                if (!quiet) res.Chips.Add((token, false, why));
                return;
            }
            // HashSet.Add returns false for a level already attached; the chip is still marked
            // attached, but the floor is not read or appended again.
            if (!res.FloorLevels.Add(target.Level))
            {
                res.Chips.Add((token, true, $"floor {target.Level} already attached"));
                return;
            }
            FloorModel model = FloorReader.Read(tr, db, target);
            sb.AppendLine(token + " ->");
            sb.AppendLine(model.Summary(60));
            res.Chips.Add((token, true, $"attached floor {target.Level} ({model.FileName}) read"));
        }

        /// <summary>The first filter that finds anything wins; a filter with nothing to match on is skipped.</summary>
        private static void AttachIndex(Transaction tr, Database db, string token, StringBuilder sb, Result res, params IndexFilter[] filters)
        {
            // The index is refreshed before any query so that hits reflect the current drawing.
            EnsureIndex(tr, db);
            var hits = new List<IndexRecord>();
            foreach (IndexFilter f in filters)
            {
                // A filter whose Type, Room and Text are all null or empty is skipped rather than
                // sent as a query.
                if ((f.Type ?? "").Length == 0 && (f.Room ?? "").Length == 0 && (f.Text ?? "").Length == 0) continue;
                // Each query replaces hits, and the loop stops at the first non-empty result; if
                // every query is empty, hits ends empty.
                hits = BuildingIndex.Query(db, f);
                if (hits.Count > 0) break;
            }
            if (hits.Count == 0)
            {
                res.Chips.Add((token, false, "no index entry matches (CCINDEX rebuilds the index)"));
                return;
            }
            sb.AppendLine($"{token} -> {hits.Count} match(es):");
            foreach (IndexRecord r in hits)
            {
                sb.AppendLine(Entry(r));
                res.Keys.Add(r.Key);
            }
            // One hit reads "1 index entry attached", any other count reads "entries".
            res.Chips.Add((token, true, $"{hits.Count} index entr{(hits.Count == 1 ? "y" : "ies")} attached"));
        }

        private static void AttachView(Transaction tr, Database db, string token, string arg, StringBuilder sb, Result res)
        {
            EnsureIndex(tr, db);
            string low = arg.ToLowerInvariant();
            // An arg containing "elev" or "sec" picks the view type; otherwise the type is left
            // null and the arg is used only as text.
            string type = low.Contains("elev") ? "elevation" : low.Contains("sec") ? "section" : null;
            List<IndexRecord> views = BuildingIndex.Query(db, new IndexFilter { Type = type, Text = arg, Limit = MaxEntries })
                .Where(r => r.Type == "section" || r.Type == "elevation").ToList();
            if (views.Count == 0)
            {
                res.Chips.Add((token, false, "no section/elevation view matches"));
                return;
            }
            sb.AppendLine($"{token} -> {views.Count} view(s):");
            foreach (IndexRecord r in views)
            {
                sb.AppendLine(Entry(r));
                res.Keys.Add(r.Key);
            }
            res.Chips.Add((token, true, $"{views.Count} view(s) attached"));
        }

        /// <summary>An indexed object by handle, plus — when its floor's .lsp export maps the
        /// handle to a block — that block's region of the file (cut at MaxRegionChars).</summary>
        private static void AttachHandle(Transaction tr, Database db, string token, string handle, StringBuilder sb, Result res)
        {
            if (handle.Length == 0)
            {
                res.Chips.Add((token, false, "needs a handle — @handle:2B4A"));
                return;
            }
            EnsureIndex(tr, db);
            // Every record is fetched with an unbounded Limit and scanned for a case-insensitive
            // handle match.
            IndexRecord rec = BuildingIndex.Query(db, new IndexFilter { Limit = int.MaxValue })
                .FirstOrDefault(r => string.Equals(r.Handle, handle, StringComparison.OrdinalIgnoreCase));
            if (rec == null)
            {
                res.Chips.Add((token, false, "no indexed object with handle " + handle));
                return;
            }
            sb.AppendLine(token + " ->");
            sb.AppendLine(Entry(rec));
            res.Keys.Add(rec.Key);
            string note = "index entry attached";
            try
            {
                (FloorTarget target, string file) = LspEditor.ResolveFloor(rec.File.Length == 0 ? "host" : rec.File);
                LspDoc doc = LspEditor.ExportFor(target, file);
                // The block map is tried first with the upper-cased handle, then with the handle
                // as typed.
                if (doc.HandleToBlock.TryGetValue(handle.ToUpperInvariant(), out string blockId) || doc.HandleToBlock.TryGetValue(handle, out blockId))
                {
                    LspBlock block = doc.Find(blockId);
                    if (block != null)
                    {
                        // The block id and line range are written onto the record returned by the
                        // query.
                        rec.LspBlockId = block.Id;
                        rec.LineRange = $"{block.StartLine}-{block.EndLine}";
                        string body = block.BodyText;
                        // A 3000-character body, for example, keeps its first 2500 characters and
                        // gets a marker line pointing to read_lsp_region.
                        if (body.Length > MaxRegionChars)
                            body = body.Substring(0, MaxRegionChars) + "\n;; … truncated — read_lsp_region for the rest";
                        sb.AppendLine($"  .lsp region [{block.Id}] lines {block.StartLine}-{block.EndLine} of " + Path.GetFileName(doc.LspPath) + " (FILE coordinates):");
                        sb.AppendLine(body);
                        note = "entry + .lsp region [" + block.Id + "] attached";
                    }
                }
            }
            catch { /* the .lsp region is optional — the index entry stands */ }
            res.Chips.Add((token, true, note));
        }

        /// <summary>One index record as a prompt line: description, centre, handle, parameters.</summary>
        internal static string Entry(IndexRecord r)
        {
            // The centre is the midpoint of Bbox[0]/Bbox[2] and Bbox[1]/Bbox[3]: a Bbox of {0, 0,
            // 1000, 400} prints as centre (500,200).
            double cx = (r.Bbox[0] + r.Bbox[2]) / 2, cy = (r.Bbox[1] + r.Bbox[3]) / 2;
            var s = new StringBuilder("  - ").Append(r.Desc);
            s.Append($" [centre ({cx:0},{cy:0})");
            // The handle and parameters are written only when non-empty, so the bracket can hold
            // just the centre.
            if (r.Handle.Length > 0) s.Append(", handle ").Append(r.Handle);
            if (r.Params.Length > 0) s.Append(", ").Append(r.Params);
            return s.Append(']').ToString();
        }

        private static void EnsureIndex(Transaction tr, Database db)
        {
            BuildingIndex.EnsureFresh(tr, db);
        }
    }

    /// <summary>
    /// Picking IN THE DRAWING attaches what was picked to the AI chat input: a point, a
    /// rectangle, or the selected entities (kind, handle and centre of up to 8 of them).
    /// </summary>
    public class PickCommands
    {
        /// <summary>
        /// Each command works on whichever drawing is active when it runs.
        /// </summary>
        private static Document Doc => AcApp.DocumentManager.MdiActiveDocument;

        [CommandMethod("CCPICKPT")]
        public void CcPickPoint()
        {
            Editor ed = Doc.Editor;
            PromptPointResult pr = ed.GetPoint("\nPick a point to attach to the AI chat: ");
            // A cancelled or failed pick pushes nothing to the chat.
            if (pr.Status != PromptStatus.OK) return;
            AgentPalette.PushPick($"({pr.Value.X:0},{pr.Value.Y:0})");
            ed.WriteMessage($"\n({pr.Value.X:0},{pr.Value.Y:0}) added to the chat input.");
        }

        [CommandMethod("CCPICKRECT")]
        public void CcPickRect()
        {
            Editor ed = Doc.Editor;
            PromptPointResult first = ed.GetPoint("\nFirst corner of the area to attach: ");
            if (first.Status != PromptStatus.OK) return;
            // The corner prompt rubber-bands from the first point.
            PromptPointResult second = ed.GetCorner(new PromptCornerOptions("\nOpposite corner: ", first.Value));
            if (second.Status != PromptStatus.OK) return;
            Point3d p = first.Value, q = second.Value;
            // Min/max normalisation makes the corner order irrelevant: picks (500,300) then
            // (100,900) give "rectangle (100,300) to (500,900)".
            string rect = $"rectangle ({Math.Min(p.X, q.X):0},{Math.Min(p.Y, q.Y):0}) to " +
                          $"({Math.Max(p.X, q.X):0},{Math.Max(p.Y, q.Y):0})";
            AgentPalette.PushPick(rect);
            ed.WriteMessage("\n" + rect + " added to the chat input.");
        }

        [CommandMethod("CCPICKSEL", CommandFlags.UsePickSet)]
        public void CcPickSelection()
        {
            Editor ed = Doc.Editor;
            // With UsePickSet, entities already selected before the command are used; only when
            // there are none is the user prompted.
            PromptSelectionResult sr = ed.SelectImplied();
            if (sr.Status != PromptStatus.OK || sr.Value == null || sr.Value.Count == 0)
                sr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect entities to attach to the AI chat: " });
            if (sr.Status != PromptStatus.OK || sr.Value == null || sr.Value.Count == 0) return;

            var parts = new List<string>();
            // The entities are opened for read inside a transaction supplied by Txn.Run.
            Txn.Run((tr, db) =>
            {
                int n = 0;
                foreach (SelectedObject so in sr.Value)
                {
                    if (so == null) continue;
                    Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // The counter grows only for objects that open as entities; the ninth such
                    // entity returns from the lambda, so at most eight are described.
                    if (++n > 8) return;
                    string kind = ent.GetType().Name.ToLowerInvariant();
                    try
                    {
                        // A wall marker from xdata, when present, replaces the .NET type name as
                        // the kind; an exception here keeps the type name.
                        string tag = WallXData.Marker(ent);
                        if (tag != null) kind = tag.ToLowerInvariant();
                    }
                    catch { /* no wall tagging */ }
                    string at = "";
                    try
                    {
                        // Entities whose extents cannot be computed throw here and are listed
                        // without a centre.
                        Extents3d ext = ent.GeometricExtents;
                        at = $" @({(ext.MinPoint.X + ext.MaxPoint.X) / 2:0},{(ext.MinPoint.Y + ext.MaxPoint.Y) / 2:0})";
                    }
                    catch { /* no extents */ }
                    parts.Add($"{kind} handle {ent.Handle}{at}");
                }
            });
            // Nothing is pushed when no selected object could be described.
            if (parts.Count == 0) return;

            // The count is the whole selection, not just the described entities, and the trailing
            // "…" appears whenever some were left out, skipped ones included.
            var s = new StringBuilder("selected ").Append(sr.Value.Count).Append(" entity(ies): ").Append(string.Join("; ", parts));
            if (sr.Value.Count > parts.Count) s.Append("; …");
            AgentPalette.PushPick(s.ToString());
            ed.WriteMessage("\nSelection details added to the chat input.");
        }
    }
}

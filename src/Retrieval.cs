using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    /// <summary>Selective retrieval: on every AI question, search the
    /// building index for objects relevant to the request and attach
    /// compact, ranked, handle-carrying entries — the copilot sees the
    /// building WITHOUT reading the whole file into context.</summary>
    internal static class Retrieval
    {
        // Maximum number of index hits requested per turn.
        private const int MaxHits = 8;

        /// <summary>Returns the "RETRIEVED CONTEXT" text to attach to the
        /// turn message, or "" when nothing relevant is indexed.</summary>
        internal static string Attach(Transaction tr, Database db, string userText, ISet<string> excludeKeys, int budgetChars)
        {
            // Below 200 chars even the header would nearly fill the budget, so nothing is
            // attached.
            if (budgetChars < 200) return "";
            // @path / @handle reference tokens are not retrieval terms —
            // stripping them conditions the query on the user's TEXT, and a
            // tokens-only message retrieves nothing.
            string query = Regex.Replace(userText ?? "", @"@\S+", " ").Trim();
            // Messages under 8 chars after stripping are treated as too short to be a meaningful
            // query.
            if (query.Length < 8) return "";
            // The index is refreshed before querying so hits reflect edits made since the last
            // turn.
            BuildingIndex.EnsureFresh(tr, db);
            var hits = BuildingIndex.Query(db, new IndexFilter { Text = query, Limit = MaxHits });
            if (excludeKeys != null && excludeKeys.Count > 0)
                hits = hits.Where(r => !excludeKeys.Contains(r.Key)).ToList(); // already in the turn
            if (hits.Count == 0) return "";

            var sb = new StringBuilder();
            sb.Append("\nRETRIEVED CONTEXT (building index — the objects most relevant to this request, ")
              .Append("ranked; verify with resolve_target/read_drawing before mutating):\n");
            int kept = 0;
            foreach (var r in hits)
            {
                string entry = Mentions.Entry(r) + "\n";
                // Entries are kept in rank order and the loop stops at the first one that does not
                // fit, so a smaller later entry is never slipped in; the budget check counts the
                // header too.
                if (sb.Length + entry.Length > budgetChars) break;
                sb.Append(entry);
                kept++;
            }
            if (kept == 0) return "";
            // The dropped count covers only entries cut by the budget; excluded keys were removed
            // earlier and are not reported.
            if (kept < hits.Count)
                sb.Append("  (").Append(hits.Count - kept)
                  .Append(" more relevant entr").Append(hits.Count - kept == 1 ? "y" : "ies")
                  .Append(" dropped for the context budget)\n");
            return sb.ToString();
        }
    }
}

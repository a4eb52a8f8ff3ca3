/*
 * Builds the system prompt for an architect-advice mode. When ArchitectBrain.Enabled is set,
 * ComposeSystemPrompt wraps the base prompt with a fixed persona preamble and a rendered rules
 * block. RulesKb reads the rules from a JSON file in the user's local application data folder when
 * that file exists and parses. Otherwise it uses a JSON resource embedded in the assembly,
 * validates every entry, and renders the rules grouped by category as text capped near 10000
 * characters. SystemBlock caches that text keyed on the override file's last write time, so saving
 * the file forces a reload on the next call. The CCBRAINKB command seeds the override file from
 * the embedded JSON when it is absent and opens it in Notepad.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace FentaLix
{
    // Architect Brain (v0.33.0): an opt-in second mode of the SAME Ai panel. When
    // ArchitectBrain.Enabled, the system prompt swaps to the senior-architect persona:
    // it evaluates design questions, ranks candidate locations and cites RULES KB
    // entries — strictly advisory, always grounded in the REAL plan (drawing summary +
    // floor reads). Placements still go through the normal dry-run -> confirm ->
    // deterministic-tool flow. The KB (defaults embedded as Ai/architect-rules.json,
    // overridable via the CCBRAINKB command) rides as a system-prompt block on every
    // architect-mode round.
    internal sealed class KbRule
    {
        /// <summary>
        /// Stored trimmed. Parse rejects an empty id and compares ids ignoring case, so STAIR-01
        /// and stair-01 count as duplicates.
        /// </summary>
        public string Id = "";
        /// <summary>
        /// Lower-cased by Parse. Render groups the rules by this value and prints it upper-cased as
        /// the group header.
        /// </summary>
        public string Category = "";
        public string Text = "";
        /// <summary>
        /// Numeric parameters keyed by name, filled only from a rule's optional "values" object.
        /// Render prints them as key=value pairs.
        /// </summary>
        public Dictionary<string, double> Values = new Dictionary<string, double>();
    }

    // Building adjacency typology (overridable in the user's KB file):
    // which spaces should / shouldn't adjoin, per building type.
    internal sealed class KbAdjacency
    {
        public string Building = ""; // residential — or any building key the caller uses
        public string Kind = "";     // "near" | "no-door"
        public string A = "";        // normalized room key
        public string B = "";
        public string Rule = "";     // cited RULES KB id, e.g. "ADJ-01"
    }

    /// <summary>
    /// Every loader here falls back to the embedded JSON when the override file is absent or fails.
    /// The embedded JSON itself is parsed outside any catch, so a missing or invalid resource
    /// throws to the caller.
    /// </summary>
    internal static class RulesKb
    {
        /// <summary>
        /// Render cuts the block at this many characters and then appends a marker line. The
        /// returned string can therefore exceed the limit by the marker's length.
        /// </summary>
        private const int MaxChars = 10000;

        /// <summary>
        /// SystemBlock and CCBRAINKB both use this one path, so the file the command creates is the
        /// file the prompt reads.
        /// </summary>
        internal static string KbPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FentaLix", "architect-rules.json");

        /// <summary>
        /// Reads the embedded resource fresh on each call. A null stream, meaning the resource name
        /// was not found, becomes an InvalidOperationException.
        /// </summary>
        internal static string DefaultJson()
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("FentaLix.Ai.architect-rules.json"))
            {
                if (stream == null)
                    throw new InvalidOperationException("embedded architect-rules.json missing from the build");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Validates the whole document and throws InvalidOperationException at the first problem,
        /// with each message restating the expected shape. No partial list is ever returned.
        /// </summary>
        internal static List<KbRule> Parse(string json)
        {
            JsonNode doc;
            try { doc = JsonNode.Parse(json); }
            catch (Exception ex)
            {
                throw new InvalidOperationException("architect rules KB is not valid JSON: " + ex.Message
                    + " — the KB must be { \"rules\": [ { \"id\": \"STAIR-01\", \"category\": \"staircase\", "
                    + "\"text\": \"…\", \"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule "
                    + "(values optional, numbers only).");
            }
            // A root that is not an object, a missing "rules" property and a non-array "rules" all
            // yield null here and share the same error.
            JsonArray arr = (doc as JsonObject)?["rules"] as JsonArray;
            if (arr == null || arr.Count == 0)
                throw new InvalidOperationException("architect rules KB has no non-empty \"rules\" array — the "
                    + "KB must be { \"rules\": [ { \"id\": \"STAIR-01\", \"category\": \"staircase\", \"text\": "
                    + "\"…\", \"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule "
                    + "(values optional, numbers only).");
            var rules = new List<KbRule>();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonNode n in arr)
            {
                JsonObject ro = n as JsonObject;
                if (ro == null)
                    throw new InvalidOperationException("architect rules KB: every entry in \"rules\" must be an "
                        + "object — the KB must be { \"rules\": [ { \"id\": \"STAIR-01\", \"category\": \"staircase\", "
                        + "\"text\": \"…\", \"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule "
                        + "(values optional, numbers only).");
                // An id, category or text that is present but not a JSON string makes GetValue
                // throw directly rather than through the messages below; LoadFrom's catch still
                // handles it.
                var rule = new KbRule
                {
                    Id = (ro["id"]?.GetValue<string>() ?? "").Trim(),
                    Category = (ro["category"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(),
                    Text = (ro["text"]?.GetValue<string>() ?? "").Trim(),
                };
                if (rule.Id.Length == 0 || rule.Category.Length == 0 || rule.Text.Length == 0)
                    throw new InvalidOperationException("architect rules KB: a rule is missing id/category/text — "
                        + "the KB must be { \"rules\": [ { \"id\": \"STAIR-01\", \"category\": \"staircase\", "
                        + "\"text\": \"…\", \"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule "
                        + "(values optional, numbers only).");
                // HashSet.Add returns false for a repeat, and the comparer ignores case.
                if (!ids.Add(rule.Id))
                    throw new InvalidOperationException("architect rules KB: duplicate rule id '" + rule.Id
                        + "' — ids are what answers cite, they must be unique — the KB must be { \"rules\": [ { "
                        + "\"id\": \"STAIR-01\", \"category\": \"staircase\", \"text\": \"…\", "
                        + "\"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule (values "
                        + "optional, numbers only).");
                // A missing or non-object "values" is skipped rather than rejected, leaving Values
                // empty.
                if (ro["values"] is JsonObject vo)
                {
                    foreach (var field in vo)
                    {
                        // Only JSON numbers convert. A string such as "900", a nested object or a
                        // JSON null throws and lands in the catch, which reports the rule id and
                        // key.
                        try { rule.Values[field.Key] = field.Value.GetValue<double>(); }
                        catch { throw new InvalidOperationException("architect rules KB: rule '" + rule.Id
                            + "' value '" + field.Key + "' is not a number — the KB must be { \"rules\": "
                            + "[ { \"id\": \"STAIR-01\", \"category\": \"staircase\", \"text\": \"…\", "
                            + "\"values\": { \"min_width_mm\": 900 } } … ] } with a unique id per rule (values "
                            + "optional, numbers only)."); }
                    }
                }
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>
        /// Reads the same JSON shape as Parse. Unlike Parse, a missing "adjacency" array is not an
        /// error and yields an empty list; only entries that are present get validated.
        /// </summary>
        internal static List<KbAdjacency> ParseAdjacency(string json)
        {
            JsonNode doc;
            try { doc = JsonNode.Parse(json); }
            catch (Exception ex)
            {
                throw new InvalidOperationException("architect rules KB is not valid JSON: " + ex.Message
                    + " — adjacency entries must be { \"building\": \"residential\", \"kind\": \"near\"|\"no-door\", "
                    + "\"a\": \"kitchen\", \"b\": \"dining\", \"rule\": \"ADJ-01\" } (rule optional).");
            }
            var list = new List<KbAdjacency>();
            JsonArray arr = (doc as JsonObject)?["adjacency"] as JsonArray;
            if (arr == null) return list;
            foreach (JsonNode n in arr)
            {
                JsonObject o = n as JsonObject;
                if (o == null)
                    throw new InvalidOperationException("architect rules KB: every adjacency entry must be an "
                        + "object — adjacency entries must be { \"building\": \"residential\", \"kind\": "
                        + "\"near\"|\"no-door\", \"a\": \"kitchen\", \"b\": \"dining\", \"rule\": \"ADJ-01\" } "
                        + "(rule optional).");
                var e = new KbAdjacency
                {
                    Building = (o["building"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(),
                    Kind = (o["kind"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(),
                    A = (o["a"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(),
                    B = (o["b"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant(),
                    Rule = (o["rule"]?.GetValue<string>() ?? "").Trim(),
                };
                // Kind is compared after lower-casing, so "Near" passes. Rule may stay empty.
                if (e.Building.Length == 0 || e.A.Length == 0 || e.B.Length == 0
                    || (e.Kind != "near" && e.Kind != "no-door"))
                    throw new InvalidOperationException("architect rules KB: adjacency entry missing building/a/b "
                        + "or kind is not near|no-door — adjacency entries must be { \"building\": \"residential\", "
                        + "\"kind\": \"near\"|\"no-door\", \"a\": \"kitchen\", \"b\": \"dining\", \"rule\": "
                        + "\"ADJ-01\" } (rule optional).");
                list.Add(e);
            }
            return list;
        }

        // The user's own adjacency rules from their KB override file (when it
        // parses), else the embedded defaults.
        internal static List<KbAdjacency> LoadAdjacencyFrom(string overridePath, out string note)
        {
            note = "";
            if (overridePath != null && File.Exists(overridePath))
            {
                // Any failure is recorded in note before the defaults load, whether the file is
                // unreadable, the JSON is bad or an entry is bad. An override that parses but has
                // no adjacency array returns an empty list here, not the defaults.
                try { return ParseAdjacency(File.ReadAllText(overridePath)); }
                catch (Exception ex)
                {
                    note = "the KB override file (" + overridePath + ") failed to load its adjacency section — "
                         + "built-in defaults in use: " + ex.Message;
                }
            }
            return ParseAdjacency(DefaultJson());
        }

        /// <summary>
        /// Category names listed as required. Parse itself does not check rules against this list.
        /// </summary>
        internal static readonly string[] RequiredCategories = new[]
            { "staircase", "circulation", "adjacency", "clearance", "room-size", "structural" };

        /// <summary>
        /// Same fallback order as LoadAdjacencyFrom. Here the note is addressed to the model, which
        /// is told to ask the user to fix the file.
        /// </summary>
        internal static List<KbRule> LoadFrom(string overridePath, out string note)
        {
            note = "";
            if (overridePath != null && File.Exists(overridePath))
            {
                try
                {
                    return Parse(File.ReadAllText(overridePath));
                }
                catch (Exception ex)
                {
                    note = "the KB override file (" + overridePath + ") failed to load and the BUILT-IN defaults "
                         + "are in use instead — tell the user to fix it (CCBRAINKB opens it): " + ex.Message;
                }
            }
            // Reached when no override exists and after a failed override. Exceptions from the
            // embedded defaults propagate out of SystemBlock.
            return Parse(DefaultJson());
        }

        /// <summary>
        /// Output: a header paragraph, an optional KB NOTE line, then one group per category such
        /// as "\n\nSTAIRCASE:" followed by lines like "[STAIR-01] text {min_width_mm=900}". GroupBy
        /// keeps categories in order of first appearance and rules in file order within each group.
        /// </summary>
        internal static string Render(List<KbRule> rules, string note)
        {
            var sb = new StringBuilder();
            sb.Append("RULES KB (the architectural rules you reason over — cite the [ID] of every rule you apply together "
                + "with the measured value from the plan; when no rule covers a question say so instead of inventing one. "
                + "Values are millimetres unless the key's suffix says otherwise; local building codes override these defaults. "
                + "The user extends this KB with CCBRAINKB — no recompile.)");
            if (note.Length > 0) sb.Append("\nKB NOTE: ").Append(note);
            foreach (var group in rules.GroupBy(r => r.Category))
            {
                sb.Append("\n\n").Append(group.Key.ToUpperInvariant()).Append(':');
                foreach (var r in group)
                {
                    sb.Append("\n[").Append(r.Id).Append("] ").Append(r.Text);
                    if (r.Values.Count > 0)
                        sb.Append(" {").Append(string.Join(", ", r.Values.Select(kv => kv.Key + "=" + kv.Value.ToString("0.###")))).Append('}');
                }
            }
            string block = sb.ToString();
            // Example: a 10500-character block becomes its first 10000 characters plus the
            // truncation line.
            return block.Length > MaxChars
                ? block.Substring(0, MaxChars) + "\n… (KB truncated at " + MaxChars + " chars — trim architect-rules.json)"
                : block;
        }

        /// <summary>
        /// long.MinValue never equals a real tick count or the -1 no-file value, so the first call
        /// always loads.
        /// </summary>
        private static long cachedTicks = long.MinValue;
        private static string cachedBlock = "";

        // The block the system prompt carries in architect mode. Memoized on the
        // override file's write time: the builds call this PER MESSAGE, and re-parsing
        // an unchanged user override on every send is wasteful.
        internal static string SystemBlock()
        {
            string path = KbPath();
            // -1 stands for no override file, or for a timestamp that could not be read. Creating
            // or deleting the file therefore changes the key and forces a reload.
            long ticks = -1;
            try { if (File.Exists(path)) ticks = File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            // The length check stops the empty initial cache from matching. Render always emits at
            // least the header, so a filled cache is never empty.
            if (ticks == cachedTicks && cachedBlock.Length > 0) return cachedBlock;
            string note;
            var rules = LoadFrom(path, out note);
            // A failed override is cached together with its note until the file's write time
            // changes.
            cachedTicks = ticks;
            return cachedBlock = Render(rules, note);
        }
    }

    // ---------------------------------------------------------------------
    // The mode switch + persona. Wraps the base system prompt; everything
    // downstream (tool loop, read-only analysis tools, drafting tools) is shared.
    // ---------------------------------------------------------------------
    internal static class ArchitectBrain
    {
        /// <summary>
        /// Read by ComposeSystemPrompt on every call, so changing it takes effect on the next
        /// prompt build.
        /// </summary>
        internal static bool Enabled;

        /// <summary>
        /// The tool names in this text (read_drawing, analyze_circulation, propose_placements,
        /// place_proposal and the rest) are referred to by name only. Renaming a tool means editing
        /// this text as well.
        /// </summary>
        private const string Preamble =
            "ARCHITECT BRAIN is ON for this session. On top of your drafting duties you act as a senior\n"
          + "architect: evaluate design questions ('where should the staircase go?', 'is this a good spot?',\n"
          + "'is circulation possible from every room?'), critique the plan, and recommend. The mode's doctrine:\n"
          + "- ADVISORY, not generative: recommend, rank and critique — never redesign or move anything\n"
          + "  uninvited. Any change you propose still goes through the normal dry-run -> user confirmation ->\n"
          + "  deterministic-tool flow; nothing is built from advice alone.\n"
          + "- GROUNDED, not vibes: judge only the REAL plan — the drawing summary and floor reads in your\n"
          + "  context, plus read_drawing / resolve_target for anything not yet measured. Never critique an\n"
          + "  imagined layout and never quote a dimension you did not read from the plan.\n"
          + "- CITED: every design judgement names the KB rule(s) it applied as [ID] plus the measured value it\n"
          + "  was checked against, e.g. 'stair width 1000 >= min 900 [STAIR-01] — OK'. A question no KB rule\n"
          + "  covers gets an answer that SAYS the KB has no rule for it, with any general guidance clearly\n"
          + "  labelled as such. MEASURE, don't estimate — the deterministic analysis tools return findings\n"
          + "  that already cite their rules; quote THEIR numbers: analyze_circulation for reachability /\n"
          + "  path widths / dead ends; check_adjacency for room-relationship questions (kitchen near dining,\n"
          + "  toilet opening into a kitchen); check_clearances for door swings, wall slivers, setbacks and\n"
          + "  furniture gaps; score_placement for 'where should X go / is this a good spot' — it ranks\n"
          + "  candidate locations with a per-aspect breakdown (and can generate candidates itself). These\n"
          + "  tools ANALYZE only; proposing and building still follow the normal confirm-gated flow. Where\n"
          + "  no engine measures the thing, state what you measured and what still needs analysis rather\n"
          + "  than guessing a verdict.\n"
          + "- THE ADVISORY LOOP for a design question: (1) READ the plan (the summaries in context;\n"
          + "  read_drawing for more); (2) ANALYZE with the relevant engines above; (3) APPLY the RULES KB;\n"
          + "  (4) ANSWER with a VERDICT, the why (rule [ID] + measured value), pros/cons, and alternatives.\n"
          + "- 'WHERE SHOULD X GO?' -> propose_placements: it ghosts the ranked candidates in the drawing and\n"
          + "  returns the scored brief. Present the options and STOP — the USER picks. Only after they name\n"
          + "  an option and approve building it call place_proposal option=N confirm=true (it places through\n"
          + "  the deterministic engine at the proposal's exact coordinates, checkpointed). NEVER call\n"
          + "  place_proposal unprompted, never re-derive proposal geometry yourself, and treat silence or a\n"
          + "  new question as NOT consent.\n"
          + "- PROACTIVE CRITIQUE: when an engine result surfaces a violation relevant to the request (e.g.\n"
          + "  'this stair would block circulation to bedroom 2'), flag it briefly with its rule id even if\n"
          + "  the user did not ask.";

        /// <summary>
        /// When the mode is off, returns basePrompt unchanged. When it is on, the order is
        /// preamble, base prompt, then the KB block, each separated by a blank line. SystemBlock
        /// may read the disk here if the override file changed.
        /// </summary>
        internal static string ComposeSystemPrompt(string basePrompt)
        {
            if (!Enabled) return basePrompt;
            return Preamble + "\n\n" + basePrompt + "\n\n" + RulesKb.SystemBlock();
        }
    }

    // ---------------------------------------------------------------------
    // The KB override command: ensure the user file exists (seeded with the
    // defaults), then open it for editing.
    // ---------------------------------------------------------------------
    public class BrainCommands
    {
        [CommandMethod("CCBRAINKB")]
        public void CcBrainKb()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string path = RulesKb.KbPath();
            // An existing file is never overwritten, so user edits survive repeated runs of the
            // command.
            if (!File.Exists(path))
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists and creates any
                    // missing parent folders.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, RulesKb.DefaultJson());
                    ed.WriteMessage("\nCreated " + path + " seeded with the built-in rules.");
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nCould not create the KB file: " + ex.Message);
                    // Without a file there is nothing to open, so the command stops here.
                    return;
                }
            }
            try
            {
                // The quoted path keeps spaces in the profile folder intact. Notepad is started
                // and not waited on, so the command returns at once.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                ed.WriteMessage("\narchitect-rules.json opened — it OVERRIDES the built-in KB for the Architect Brain "
                    + "(changes apply on the next message; delete the file to return to the built-in rules).");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nKB file at " + path + " (could not open an editor: " + ex.Message + ")");
            }
        }
    }
}

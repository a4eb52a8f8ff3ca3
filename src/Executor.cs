using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The agent loop: stream the model (SSE), render tokens live, execute tool_use
    /// blocks via ToolRegistry, feed results back until the model emits a plain answer.
    /// Bounded; every result is size-capped.
    ///
    /// Callbacks onEvent(obj) deliver UI events: {type:"delta", text}, {type:"tool",
    /// name, ok, summary}, {type:"note", text}, and the final {type:"done"} sent by the
    /// caller. Tools run on the AutoCAD main thread unless they are marked to run off it.
    /// </summary>
    internal static class Executor
    {
        const int MaxRounds = 8;
        const int MaxRoundsThinking = 14;
        const int HardRoundCap = 20;
        const int MaxSelfTestRounds = 2;

        /// <summary>Run one user turn to completion. Appends everything to history.</summary>
        internal static async Task<TurnResult> RunTurnAsync(JsonArray history, string systemPrompt,
            string contextBlock, ResolvedIntent intent, Action<JsonObject> onEvent)
        {
            var turn = new TurnResult();
            // Runs before the first request of the turn, so a history left with unanswered
            // tool_use blocks by an aborted earlier turn is made valid before it is sent again.
            RepairDanglingToolUses(history);
            // Router: a lisp-editorial recommendation is group-level advice — in the executor it
            // means: read the script's region, show the diff, then use the editorial re-derive.
            if (intent != null && intent.ProposedPath == "lisp-editorial"
                && intent.Action != "query" && intent.Confidence > 0.1)
            {
                contextBlock += "\nEXECUTOR ROUTER: no CC command expresses this change — use the LISP-EDITORIAL path: " +
                    "(1) read_lsp_script / read_lsp_region to locate the target's region in the canonical .lsp; " +
                    "(2) show the user the exact SEARCH/REPLACE diff and ask approval; (3) only then apply_lsp_edit " +
                    "with confirm=true. Region-scoped edits only — never approximate the change with unrelated drawing tools.";
            }
            // The clarify gates: with the target still ambiguous, mutating tools are blocked until
            // the turn contains a decisive resolve_target — checked WITHIN the turn, not per batch,
            // because a model that clarifies properly runs resolve_target in the previous round
            // precisely to resolve the ambiguity.
            bool clarifyFirst = ClarifyGates(intent);
            int selfTests = 0;
            bool checkpointed = false;
            // The checkpoint is flagged before the attempt, so a failed checkpoint is reported
            // once and is not retried on a later round.
            void Checkpoint(string tool)
            {
                checkpointed = true;
                string cp;
                try { cp = MainThread.Invoke(() => Checkpoints.Take(tool)); }
                catch (Exception e) { cp = "checkpoint failed: " + e.Message; }
                onEvent(new JsonObject { ["type"] = "note", ["text"] = cp });
            }
            // A reasoning model plans in text BETWEEN tool rounds ("multi-pass refinement"), so its
            // multi-element turns (sweep → label → verify of each) legitimately need more rounds
            // than the non-reasoning budget.
            bool editExtended = false;
            int budget = string.Equals(LlmClient.Mode, "thinking", StringComparison.OrdinalIgnoreCase)
                ? MaxRoundsThinking : MaxRounds;
            for (int round = 1; round <= budget; round++)
            {
                // Final round: don't offer tools — force a summary instead of another call.
                bool finalRound = round == budget;
                // A null tool list on the last round means the model can only answer in text,
                // which ends the loop.
                var toolsJson = finalRound ? null : ToolRegistry.Definitions();
                // editExtended is true only after at least one tool round, so a turn that used no
                // tools never gets this note.
                if (finalRound && editExtended)
                    onEvent(new JsonObject { ["type"] = "note", ["text"] = "tool-round budget for this turn is used up — the work may be unfinished; reply 'continue' to let it carry on from here" });
                var (content, stop) = await LlmClient.ChatTurnAsync(history, systemPrompt,
                    contextBlock, onEvent, toolsJson);
                // Holds the stop reason of the last round only.
                turn.Stop = stop;
                if (content.Count > 0)
                    history.Add(new JsonObject { ["role"] = "assistant", ["content"] = content });

                // Collect any plain text this round as the candidate final answer.
                string text = string.Join("\n", content.OfType<JsonObject>()
                    .Where(b => b["type"]?.GetValue<string>() == "text")
                    .Select(b => b["text"]?.GetValue<string>() ?? ""));
                // Only non-blank text replaces the candidate, so a tool-only round after an answer
                // leaves the earlier text in place.
                if (text.Trim().Length > 0) turn.FinalText = text;

                var tools = content.OfType<JsonObject>()
                    .Where(b => b["type"]?.GetValue<string>() == "tool_use").ToList();
                // No tool_use blocks means a plain answer, and nothing is left to feed back.
                if (tools.Count == 0) break;          // model gave a final answer; done
                editExtended = true;                  // a tool round used some of this turn's edit budget

                // Identity snapshot for the self-test below: comparing metrics catches tool calls
                // that reported success while nothing appeared in the drawing. Every batch with a
                // mutating tool snapshots; only batches with a non-staging mutation are self-tested.
                bool anyMutating = tools.Any(u => ToolRegistry.IsMutating(Name(u)));
                bool selfTestable = tools.Any(u => ToolRegistry.IsMutating(Name(u)) && !ToolRegistry.StagesOnly(Name(u)));

                // Clarify gate: while the target is still ambiguous, mutating tools don't run —
                // a snap-to-nearest must never edit the wrong object. The model is pointed back
                // at resolve_target, and gets the ask-the-user fallback if it can't disambiguate.
                // Checkpoint once, at the first mutating tool of an executing turn: a durable
                // .dwg.bak the user can restore from (CCUNDO). Main-thread; best-effort.
                // First() cannot throw here because anyMutating guarantees that at least one name
                // in the batch is mutating.
                if (anyMutating && !clarifyFirst && !checkpointed)
                    Checkpoint(tools.Select(Name).First(ToolRegistry.IsMutating));
                // Taken after the checkpoint and before any tool runs, so the comparison covers
                // only this batch's effects.
                string before = anyMutating ? Metrics() : "";

                // Execute this round's tool calls sequentially, build one user turn of results.
                var results = new JsonArray();
                bool anyNew = false;       // some tool call in this round succeeded
                bool anyMutated = false;   // a mutating tool succeeded
                foreach (var use in tools)
                {
                    string name = Name(use);
                    var input = use["input"] as JsonObject ?? new JsonObject();
                    string res;
                    if (clarifyFirst && ToolRegistry.IsMutating(name))
                        res = "error: blocked — the target is still ambiguous: " + intent.ClarifyingQuestion +
                              " Either ask the user to choose, or run resolve_target with the missing detail filled in — " +
                              "an unambiguous resolve_target unblocks execution within this turn.";
                    else
                    {
                        // The gate can open mid-batch, so the checkpoint is also taken here,
                        // before the first mutating tool that actually runs.
                        if (!checkpointed && ToolRegistry.IsMutating(name)) Checkpoint(name);
                        res = SafeExecute(name, input);
                    }
                    // Error detection is purely textual. Any result whose trimmed text starts with
                    // "error", in any case, counts as a failure, and this convention covers every
                    // tool and the gate message.
                    bool isError = res.TrimStart().StartsWith("error", StringComparison.OrdinalIgnoreCase);
                    // A decisive clarify-retry cascades: on a clean resolve_target, mutating tools
                    // run within the SAME turn instead of dead-ending with "blocked".
                    if (clarifyFirst && !isError && string.Equals(name, "resolve_target", StringComparison.OrdinalIgnoreCase)
                        && res.IndexOf("clarifyingQuestion", StringComparison.OrdinalIgnoreCase) < 0)
                        clarifyFirst = false;
                    if (!isError) anyNew = true;
                    if (!isError && ToolRegistry.IsMutating(name))
                    {
                        turn.Mutated = true;
                        anyMutated = true;
                    }
                    onEvent(new JsonObject { ["type"] = "tool", ["name"] = name, ["ok"] = !isError, ["summary"] = Truncate(res, 180) });
                    results.Add(new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = use["id"]?.GetValue<string>() ?? "",
                        ["content"] = Truncate(res, 16000),
                        ["is_error"] = isError,
                    });
                }

                // Skipped while the gate still holds, because every mutating call in that round
                // was blocked and the drawing cannot have changed.
                if (anyMutating && !clarifyFirst)
                {
                    string after = Metrics();
                    // The self-test fires only when the before and after fingerprints match
                    // exactly. A "metrics unavailable" string on both sides also compares equal.
                    // MaxSelfTestRounds (2) caps how often one turn is handed back, so a tool that
                    // never changes anything cannot loop until the budget runs out.
                    if (after == before && selfTestable && selfTests < MaxSelfTestRounds)
                    {
                        selfTests++;
                        onEvent(new JsonObject { ["type"] = "note", ["text"] = "SELF-TEST: drawing unchanged after the tool call(s) — handed back for diagnosis" });
                        results.Add(new JsonObject { ["type"] = "text", ["text"] =
                            "SELF-TEST — the drawing did NOT change after your tool call(s) (object counts identical). " +
                            "The request is not fulfilled; do not report success. Diagnose first (read_drawing / resolve_target — " +
                            "the target may be on another floor or the point off the wall), then retry with different arguments " +
                            "or a different tool." });
                    }
                    else if (anyNew)
                        // State feedback: the ground truth of what actually landed, so phrasing
                        // the answer from tool results alone can't misstate success.
                        results.Add(new JsonObject { ["type"] = "text", ["text"] = "Drawing state after this step: " + after });
                }
                // A round that changed the drawing is progress, not a spin — let the model
                // finish its task (sweep → label each room) within a hard cap.
                if (anyMutated && budget < HardRoundCap) budget++;
                history.Add(new JsonObject { ["role"] = "user", ["content"] = results });
            }
            return turn;
        }

        /// <summary>The gate's single source of truth: one decisive resolve_target per turn is
        /// expected and unblocks the mutating tools; ask actions resolve their own ambiguity.</summary>
        internal static bool ClarifyGates(ResolvedIntent intent) =>
            intent != null && intent.ClarifyingQuestion.Length > 0 &&
            !string.Equals(intent.Action, "query", StringComparison.OrdinalIgnoreCase);

        static string Name(JsonObject use) => use["name"]?.GetValue<string>() ?? "";

        /// <summary>
        /// Invalid-Anthropic-history repair: a turn aborted between a tool_use round and
        /// its results leaves the history with a dangling tool_use block — the next turn's
        /// request is then rejected outright ("tool_use ids were found without tool_result
        /// blocks"). Before every turn, each assistant tool_use that lacks a matching
        /// tool_result gets a synthetic error result, in place.
        /// </summary>
        static void RepairDanglingToolUses(JsonArray history)
        {
            for (int n = 0; n < history.Count; n++)
            {
                if (!(history[n] is JsonObject msg) ||
                    msg["role"]?.GetValue<string>() != "assistant") continue;
                if (!(msg["content"] is JsonArray content)) continue;
                var ids = content.OfType<JsonObject>()
                    .Where(b => b["type"]?.GetValue<string>() == "tool_use")
                    .Select(b => b["id"]?.GetValue<string>() ?? "")
                    .Where(id => id.Length > 0).ToList();
                if (ids.Count == 0) continue;

                // Existing tool_result blocks are only valid if immediately next.
                JsonArray next = null;
                // Results count only when they sit in the very next user message. Any other
                // placement is not a valid answer to these ids.
                if (n + 1 < history.Count && history[n + 1] is JsonObject nm &&
                    nm["role"]?.GetValue<string>() == "user")
                    next = nm["content"] as JsonArray;
                var answered = new HashSet<string>(
                    (next?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    .Where(b => b["type"]?.GetValue<string>() == "tool_result")
                    .Select(b => b["tool_use_id"]?.GetValue<string>() ?? ""));
                var missing = ids.Where(id => !answered.Contains(id)).ToList();
                if (missing.Count == 0) continue;

                if (next != null)
                {
                    // Synthetic results go first, ahead of existing blocks, so the user message
                    // still opens with tool_result blocks.
                    int at = 0;
                    foreach (var id in missing) next.Insert(at++, LostResult(id));
                }
                else
                {
                    var fix = new JsonArray();
                    foreach (var id in missing) fix.Add(LostResult(id));
                    // Inserting at n + 1 moves later items up by one. The loop then visits this
                    // new user message and skips it, because only assistant messages are examined.
                    history.Insert(n + 1, new JsonObject
                    {
                        ["role"] = "user", ["content"] = fix,
                    });
                }
            }
        }

        static JsonObject LostResult(string id) => new JsonObject
        {
            ["type"] = "tool_result",
            ["tool_use_id"] = id,
            ["content"] = "error: the turn was interrupted before this tool could run — its result was lost. Re-run the tool if the action is still needed.",
            ["is_error"] = true,
        };

        /// <summary>Route a tool to the thread its source contract needs:
        /// DB-only tools run here; AutoCAD API tools marshal through MainThread.</summary>
        static string SafeExecute(string name, JsonObject input)
        {
            try
            {
                // Tools marked off the main thread run on the calling thread. All others block
                // until MainThread has run them, and a marshalling failure comes back as an error
                // string.
                return ToolRegistry.OffMainThread(name)
                    ? ExecuteGuarded(name, input)
                    : MainThread.Invoke(() => ExecuteGuarded(name, input));
            }
            catch (Exception e) { return "error: main-thread execution failed: " + e.Message; }
        }

        /// <summary>Run one tool with a hard catch: a tool exception never escapes as an
        /// agent-loop crash — the offending call is stopped and the model is told in THIS
        /// turn, so it retries differently instead of the whole agent dying.</summary>
        static string ExecuteGuarded(string name, JsonObject input)
        {
            try { return ToolRegistry.Execute(name, input); }
            catch (Exception e)
            {
                // Only the first inner exception is unwrapped. This surfaces the real cause when
                // the exception arrives wrapped, for example from the MainThread marshal.
                var root = e.InnerException ?? e;
                return "error: the '" + name + "' tool crashed with " + root.GetType().Name +
                    ": " + root.Message +
                    " — do not retry it unchanged; try different arguments or another tool, or " +
                    "tell the user plainly what failed.";
            }
        }

        /// <summary>Cheap deterministic drawing fingerprint (main thread): geometry counts for the
        /// host plus every project floor; no network.</summary>
        internal static string Metrics()
        {
            try
            {
                return MainThread.Invoke(() => Txn.Run(delegate (Transaction tr, Database db)
                {
                    var sb = new System.Text.StringBuilder();
                    int hostCount = 0;
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (var id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)) hostCount++;
                    sb.Append("host_entities=").Append(hostCount);
                    var floors = FloorReader.All(tr, db);
                    // A drawing with no project floors still gets one default floor entry, so its
                    // host geometry is fingerprinted.
                    if (floors.Count == 0) floors.Add(new FloorTarget());
                    foreach (var fl in floors)
                    {
                        var m = FloorReader.Read(tr, db, fl);
                        // Every category the agent creates, plus a coordinate fingerprint so a
                        // move or an add-and-remove with unchanged counts still registers.
                        sb.Append($" | {m.FileName}: w{m.Walls.Count} o{m.Openings.Count} r{m.Rooms.Count} " +
                            $"st{m.Stairs.Count} c{m.Columns.Count} strc{m.Structs.Count} f{m.Components.Count} " +
                            $"p{m.PlainEntities} g{GeoFingerprint(m):x}");
                    }
                    // Section views count separately.
                    sb.Append(" | views=").Append(SectionStore.LoadAll(tr, db).Count);
                    return sb.ToString();
                }));
            }
            catch (Exception e) { return "metrics unavailable: " + e.Message; }
        }

        /// <summary>Coordinate fingerprint: FNV over rounded coordinates, summed
        /// order-independently. Identical counts with a different fingerprint ⇒ an object
        /// moved — caught by the self-test; counts-only hashing was blind to it.</summary>
        internal static long GeoFingerprint(FloorModel m)
        {
            // Wrapping arithmetic: the sum is a hash, overflow is expected.
            unchecked
            {
                // The per-point hashes are summed rather than chained, so the result does not
                // depend on enumeration order. Two swapped points give the same value.
                long h = 0;
                void Add(double x, double y)
                {
                    long v = 1469598103934665603L;
                    // Coordinates are rounded to tenths of a unit before hashing. For example, x =
                    // 12.34 becomes 123, so a move of less than 0.05 can go unnoticed.
                    v = (v ^ (long)System.Math.Round(x * 10)) * 1099511628211L;
                    v = (v ^ (long)System.Math.Round(y * 10)) * 1099511628211L;
                    h += v;
                }
                foreach (var w in m.Walls)
                {
                    // Constants 1, 2 and 3 tag the scalar values so a width is not hashed like a
                    // point with the same coordinates.
                    Add(w.Width, 1);
                    foreach (var p in w.Centerline) Add(p.X, p.Y);
                }
                foreach (var o in m.Openings) { Add(o.Center.X, o.Center.Y); Add(o.Width, 2); }
                foreach (var r in m.Rooms) foreach (var p in r.Boundary) Add(p.X, p.Y);
                foreach (var s in m.Stairs) foreach (var p in s.Path) Add(p.X, p.Y);
                foreach (var c in m.Columns) Add(c.Center.X, c.Center.Y);
                // Rotation is scaled by 1000 and then by 10 in Add, so a change of about 0.0001
                // registers.
                foreach (var c in m.Components) { Add(c.Position.X, c.Position.Y); Add(c.Rotation * 1000, 3); }
                return h;
            }
        }

        /// <summary>
        /// Null and empty strings pass through unchanged.
        /// </summary>
        static string Truncate(string s, int max)
            => !string.IsNullOrEmpty(s) && s.Length > max ? s.Substring(0, max) + "…" : s;
    }
}

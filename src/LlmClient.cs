using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FentaLix;

/// <summary>
/// Anthropic Claude API client: one conversation <b>turn</b>, streamed from the Messages API
/// over SSE, either directly or through the gateway.
///
/// <para>One <see cref="ChatTurnAsync"/> call is one model round: the assistant's reply and
/// any requested tool calls come back as a complete, serializable <b>content-block array</b>.
/// The orchestration loop (<see cref="AiAssistant"/>) appends that array to its transcript,
/// executes the tools locally, and calls this again with the tool results — that is the
/// agentic loop. Keeping the accumulated blocks in wire format is what makes the
/// multi-turn loop and prompt caching both trivial.</para>
/// </summary>
internal static class LlmClient
{
    // Endpoint/version/model deliberately centralized here.
    private const string DefaultAnthropicUrl = "https://api.anthropic.com/v1/messages";
    // MELBELIX_ANTHROPIC_URL points the direct lane at another Messages endpoint (the stand-in in tests).
    private static string AnthropicUrl =>
        Environment.GetEnvironmentVariable("MELBELIX_ANTHROPIC_URL") is { Length: > 0 } url ? url.Trim() : DefaultAnthropicUrl;

    // claude-sonnet-5 is the default. Any model id is still accepted via the
    // MELBELIX_LLM_MODEL env var or the HKCU LlmModel value for verification and per-machine
    // overrides — see the `Model` property below.
    private const string DefaultModel  = "claude-sonnet-5";
    private const int    MaxTokens     = 8192;
    // Token budget used when the user has opted into Thinking mode (adaptive thinking on).
    // Thinking and the closing text reply share this single output budget, so it is sized
    // for a long thinking pass + reply to both fit without slicing the answer mid-sentence.
    private const int    MaxTokensThinking = 32000;
    // Standard rates, USD per million tokens.
    private const double InputUsdPerMTok   = 3.0;
    private const double OutputUsdPerMTok  = 15.0;
    private const double CacheWriteMultiplier = 1.25;
    private const double CacheReadMultiplier  = 0.1;
    // Approximate USD → INR conversion.
    // Apply with a "≈" marker in any UI display so the figure is never mistaken for live.
    private const double UsdToInr = 90.0;
    // Context-pressure gauge denominator — approximates the model's window for the UI
    // "context %" display. Adjust when a different model is configured.
    private const int ApproxContextWindowTokens = 200_000;

    // Timeout is a ceiling, not a target: thinking turns can sit for minutes while the
    // model reasons before the first token, so a short timeout would kill legitimate
    // in-flight work mid-response.
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>Model id, highest precedence first: <c>MELBELIX_LLM_MODEL</c> env var → per-machine
    /// <c>LlmModel</c> HKCU override → the built-in default (<see cref="DefaultModel"/>).</summary>
    internal static string Model
    {
        get
        {
            // Env var wins for dev/CI verification runs.
            string? env = Environment.GetEnvironmentVariable("MELBELIX_LLM_MODEL");
            if (!string.IsNullOrWhiteSpace(env)) return env;

            // Per-machine override via HKCU so users can switch models without reinstalling.
            try
            {
                using Microsoft.Win32.RegistryKey? k = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\FentaLix");
                if (k?.GetValue("LlmModel") is string reg && !string.IsNullOrWhiteSpace(reg))
                    return reg;
            }
            catch { /* registry unavailable in unusual test hosts — fall through to default */ }

            return DefaultModel;
        }
    }

    /// <summary>Reasoning mode: <c>"quick"</c> (default — adaptive thinking disabled, lowest
    /// latency) or <c>"thinking"</c> (adaptive thinking on so the model reasons before each
    /// reply, with a larger output token budget; slower but stronger on planning and
    /// multi-step work). The env var is taken as given; the HKCU value only counts when it
    /// says <c>thinking</c>.</summary>
    internal static string Mode
    {
        get
        {
            // Env var wins for dev/CI verification runs (`MELBELIX_LLM_MODE=thinking`).
            string? env = Environment.GetEnvironmentVariable("MELBELIX_LLM_MODE");
            // The env var is returned unchanged, so a value such as "Thinking" or "deep" counts as
            // not-quick in BuildBody only if it differs from "quick" ignoring case.
            if (!string.IsNullOrWhiteSpace(env)) return env;

            // Per-machine override via HKCU so users can flip the mode without rebuilding.
            string? reg;
            try
            {
                using Microsoft.Win32.RegistryKey? k = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\FentaLix");
                reg = k?.GetValue("LlmMode") as string;
            }
            catch { reg = null; /* registry unavailable in unusual test hosts — fall through to default */ }

            // Any registry value other than "thinking" (case-insensitive), including a missing
            // key, gives "quick"; unlike the env var, it cannot introduce a third mode.
            return string.Equals(reg, "thinking", StringComparison.OrdinalIgnoreCase)
                ? "thinking"
                : "quick";
        }
    }

    /// <summary>Persist the Quick/Thinking mode choice to the user's per-machine HKCU
    /// (Registry) store so the next launch picks the same mode. Lowercased, single word;
    /// matches `Mode`'s reader above.</summary>
    internal static void SetMode(string mode)
    {
        // Anything other than "thinking" is stored as "quick", so the registry only ever holds the
        // two values Mode recognises.
        string normalized = string.Equals(mode, "thinking", StringComparison.OrdinalIgnoreCase)
            ? "thinking"
            : "quick";
        try
        {
            using Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\FentaLix");
            k.SetValue("LlmMode", normalized);
        }
        catch
        {
            // Failing to persist is non-fatal: a user without HKCU write access just gets
            // the same default next launch.
        }
    }

    /// <summary>
    /// Runs one model turn: streams the reply from the Anthropic Messages API (or the
    /// gateway), forwarding visible text as <c>{type:"text",content}</c> events and per-turn
    /// token events <c>{type:"token_usage",…}</c> to <paramref name="onEvent"/>, and returns
    /// the assistant's complete <b>content-block array</b> — the text blocks plus the
    /// <c>tool_use</c> blocks the model requested — for the caller's transcript. Tool
    /// results are the caller's job: execute the requested tools and call this again with
    /// the results appended.
    /// </summary>
    /// <param name="messages">Full conversation history (User/Assistant alternating),
    /// content as a string or a block array (tool_use / tool_result blocks).</param>
    /// <param name="systemPrompt">Static system prompt (cached).</param>
    /// <param name="contextBlock">Per-request active-drawing context (not cached).</param>
    /// <param name="onEvent">Callback for {type:"text",content} and {type:"token_usage", …} events.</param>
    /// <param name="tools">Tool schemas in Anthropic wire format. Null or empty = tools off
    /// for this round.</param>
    /// <param name="maxTokens">Output token budget.</param>
    /// <returns>The assistant's full content-block array (text + tool_use blocks). A single
    /// text block for a plain reply; tool_use blocks when the model requests tools.</returns>
    internal static async Task<(JsonArray Content, string StopReason)> ChatTurnAsync(
        JsonArray messages, string systemPrompt, string contextBlock,
        Action<JsonObject> onEvent, JsonArray? tools = null, int maxTokens = MaxTokens)
    {
        string stopReason = string.Empty;
        string? streamError = null;

        string payload = BuildBody(messages, systemPrompt, contextBlock, tools, maxTokens)
            .ToJsonString();

        // Refresh tokens lazily right before the send: a no-op unless the active token is
        // close to expiry. The gateway's own token (Google ID token) gets the same treatment.
        if (LlmAuth.UseGateway)
            await GoogleAuth.GetIdTokenAsync(false);
        else
            await LlmAuth.EnsureFreshTokenAsync(false);

        HttpResponseMessage response;
        try
        {
            response = await SendAsync(payload);
        }
        catch (HttpRequestException)
        {
            // DNS/TLS blips: a cold resolver can drop a query the instant a request is
            // sent. Retry once after a short pause.
            await Task.Delay(1200);
            // Only one retry: a second HttpRequestException propagates to the caller.
            response = await SendAsync(payload);
        }
        // A 401/403 means the token went stale between the proactive check and now.
        // Retry once with a forced refresh.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            // Only the gateway and subscription lanes retry on 401/403; any other lane keeps the
            // rejected response and reports it below.
            if (LlmAuth.UseGateway)
            {
                // The rejected response is disposed before it is replaced, since the finally only
                // disposes the last one.
                response.Dispose();
                await GoogleAuth.GetIdTokenAsync(true);
                response = await SendAsync(payload);
            }
            else if (LlmAuth.UseSubscription)
            {
                response.Dispose();
                // The cached subscription token is dropped before the forced refresh, so the
                // refresh cannot hand back the same rejected token.
                LlmAuth.InvalidateSubscriptionToken();
                await LlmAuth.EnsureFreshTokenAsync(true);
                response = await SendAsync(payload);
            }
        }

        try
        {
            if (!response.IsSuccessStatusCode)
            {
                string detail = string.Empty;
                try
                {
                    detail = await response.Content.ReadAsStringAsync();
                }
                catch { /* unreadable body: report the status alone */ }
                // Long error bodies are cut to 600 characters plus an ellipsis to keep the thrown
                // message readable.
                if (detail.Length > 600)
                    detail = detail.Substring(0, 600) + "…";

                bool authRejected = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden;
                // Both "aud" and "untrusted" must appear in the body to treat a rejection as a
                // client-ID mismatch; either word alone keeps the generic re-sign-in hint.
                bool audienceMismatch = authRejected && LlmAuth.UseGateway
                    && detail.IndexOf("aud", StringComparison.OrdinalIgnoreCase) >= 0
                    && detail.IndexOf("untrusted", StringComparison.OrdinalIgnoreCase) >= 0;
                // The gateway itself never answers 404/405 with an empty body, so an empty one of
                // those points at something in front of the domain rather than at sign-in; a
                // non-empty body falls through to the plain status message.
                bool emptyGatewayReply = LlmAuth.UseGateway && detail.Length == 0
                    && (response.StatusCode == System.Net.HttpStatusCode.NotFound
                        || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed);
                string explanation;
                if (audienceMismatch)
                    explanation = " — this is NOT fixable by signing in again: the gateway's GOOGLE_CLIENT_ID does not match the OAuth client this machine uses (MELBELIX_GOOGLE_CLIENT_ID) to sign in — update the gateway's .env on the server to the SAME Desktop-app client ID this machine has, then restart it (docker compose up -d --build)";
                else if (authRejected && LlmAuth.UseGateway)
                    explanation = " — the gateway rejected the sign-in; click the account chip in the palette header to sign in with Google again";
                else if (authRejected && LlmAuth.UseSubscription)
                    explanation = " — the subscription token was rejected and auto-refresh could not obtain a new one; run `claude` once to sign in again, or set MELBELIX_LLM_PROVIDER=api";
                else if (emptyGatewayReply)
                    explanation = $" — {LlmAuth.GatewayUrl} answered with an EMPTY {(int)response.StatusCode}, which the "
                                  + "Drariza Gateway app never returns; something in front of the domain (DNS forwarding/parking, a load balancer, a proxy) is intercepting the request before it reaches the gateway container. This is NOT a sign-in problem — verify the domain's DNS routes directly to the gateway, then confirm the container answers (curl its /health)";
                else
                    explanation = string.Empty;
                string source = LlmAuth.UseGateway ? "Drariza gateway" : "Anthropic API";
                throw new InvalidOperationException($"{source} {(int)response.StatusCode}: {detail}{explanation}");
            }

            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8);

            var usage = new UsageTracker();
            var contentBlocks = new JsonArray();
            var pending = new Dictionary<int, PendingContentBlock>();

            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // SSE framing: `event: <name>` then `data: <json>` lines, blank line between
                // events. The body's `type` field already matches the event name, so reading
                // data-lines alone suffices.
                if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                string data = line.Substring(6);
                if (string.IsNullOrWhiteSpace(data)) continue;

                ReadSseData(data, pending, contentBlocks, onEvent, usage,
                    v => stopReason = v, e => streamError = e);
            }
            // Stream ended. Flush any still-pending content blocks the model never explicitly
            // closed (defensive: the API normally emits content_block_stop per block).
            foreach (var kv in pending)
            {
                // Blocks left open at end of stream are appended after all closed ones, in
                // dictionary order rather than stream index order.
                var finalized = kv.Value.ToContentBlock();
                if (finalized is not null) contentBlocks.Add(finalized);
            }

            // The API reported a mid-stream error and there are no blocks to keep (e.g.,
            // `overloaded_error` before the first delta) → surface it as a thrown error.
            if (contentBlocks.Count == 0 && streamError is not null)
                throw new InvalidOperationException($"Anthropic stream error: {streamError}");

            return (contentBlocks, stopReason);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>Posts one request body: to the gateway's turn endpoint with the Google ID
    /// token, or straight to the Anthropic Messages API with <see cref="LlmAuth"/>'s
    /// headers. Returns as soon as the response headers arrive so the body can stream.</summary>
    private static async Task<HttpResponseMessage> SendAsync(string payload)
    {
        HttpRequestMessage request;
        if (LlmAuth.UseGateway)
        {
            request = new HttpRequestMessage(HttpMethod.Post, LlmAuth.GatewayUrl + "/v1/turn");
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", await GoogleAuth.GetIdTokenAsync(false));
            request.Headers.Add("x-melbelix-client",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty);
        }
        else
        {
            request = new HttpRequestMessage(HttpMethod.Post, AnthropicUrl);
            LlmAuth.ApplyAuth(request, "prompt-caching-2024-07-31");
        }
        // Requests the SSE stream in both lanes, matching the stream=true body.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns before the body is buffered, which is what lets the reply
        // stream line by line.
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>Builds one /v1/messages request body.</summary>
    private static JsonObject BuildBody(JsonArray messages, string systemPrompt, string? contextBlock,
        JsonArray? tools = null, int maxTokens = MaxTokens)
    {
        // Clone the messages and mark the last one as a cache breakpoint so multi-turn
        // conversations get incremental cache hits without re-reading the history every turn.
        JsonArray cachedMessages = (messages.DeepClone() as JsonArray) ?? new JsonArray();
        // The clone is marked, never the caller's array, so the caller's transcript gains no
        // cache_control fields and the marker moves to the new last message on the next turn.
        MarkMessagesForCaching(cachedMessages);

        var systemBlocks = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "text",
                ["text"] = systemPrompt,
                ["cache_control"] = new JsonObject { ["type"] = "ephemeral" }
            }
        };
        // The drawing context goes after the cached system block and carries no marker, so a
        // changing context does not invalidate the cached system prompt.
        if (!string.IsNullOrWhiteSpace(contextBlock))
            systemBlocks.Add(new JsonObject { ["type"] = "text", ["text"] = contextBlock });

        var body = new JsonObject
        {
            ["model"]      = Model,
            ["max_tokens"] = Math.Max(1, maxTokens),
            ["stream"]     = true,
            ["system"]     = systemBlocks,
            ["messages"]   = cachedMessages,
        };

        // Quick: thinking `disabled` with `low` effort — the minimum-cost reasoning posture.
        // Thinking: `adaptive` so the model reasons before each reply, with `xhigh` effort;
        // the larger `max_tokens` cap gives both thinking and text room to complete.
        bool quick = string.Equals(Mode, "quick", StringComparison.OrdinalIgnoreCase);
        body["thinking"] = new JsonObject { ["type"] = quick ? "disabled" : "adaptive" };
        body["output_config"] = new JsonObject { ["effort"] = quick ? "low" : "xhigh" };
        // Thinking mode only ever raises the budget: a caller asking for more than
        // MaxTokensThinking keeps its own figure, and anything smaller is lifted to
        // MaxTokensThinking.
        if (!quick) body["max_tokens"] = Math.Max(maxTokens, MaxTokensThinking);

        // Tools, with the same cache treatment as the messages: mark the tools array's
        // final block as a cache breakpoint so the tool prefix is read, not rewritten,
        // on every cache hit.
        if (tools is { Count: > 0 })
        {
            // The tools are cloned for the same reason: marking the caller's array in place would
            // leave a breakpoint on it across turns.
            var toolsList = (tools.DeepClone() as JsonArray) ?? new JsonArray();
            // Only an object can take the marker; a non-object last element sends the tools with
            // no breakpoint.
            if (toolsList[toolsList.Count - 1] is JsonObject lastTool)
                lastTool["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
            body["tools"] = toolsList;
        }

        // The gateway gets the body as built; only the direct lane gets LlmAuth's final fields.
        if (!LlmAuth.UseGateway)
            LlmAuth.FinalizeBody(body);
        return body;
    }

    /// <summary>Append a {type:"ephemeral"} cache_control marker to the last message's
    /// content. Incremental caching extends behind the marker without re-reading older
    /// history. Plain string content is wrapped into a single text block carrying the
    /// marker.</summary>
    private static void MarkMessagesForCaching(JsonArray messages)
    {
        // Empty history or a non-object last message leaves the messages unmarked.
        if (messages.Count == 0 || messages[messages.Count - 1] is not JsonObject lastMsg) return;

        var cacheMarker = new JsonObject { ["type"] = "ephemeral" };
        // An empty block array falls to the else branch and is replaced by one empty text block
        // carrying the marker.
        if (lastMsg["content"] is JsonArray blocks && blocks.Count > 0)
        {
            if (blocks[blocks.Count - 1] is JsonObject lastBlock)
                lastBlock["cache_control"] = cacheMarker;
        }
        else
        {
            // A content string promotes to one text block in API normalization; we mirror
            // that client-side so the marker can live where it counts.
            var contentStr = lastMsg["content"]?.GetValue<string>() ?? string.Empty;
            lastMsg["content"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = contentStr,
                    ["cache_control"] = cacheMarker
                }
            };
        }
    }

    /// <summary>Test seam: parses a recording of the Anthropic Messages stream — each
    /// element one inner `data:` payload, in order — through the same state machinery as
    /// <see cref="ChatTurnAsync"/> and returns the resulting content-block array.</summary>
    internal static JsonArray ParseSseForTest(IEnumerable<string> dataPayloads)
    {
        var pending = new Dictionary<int, PendingContentBlock>();
        var contentBlocks = new JsonArray();
        var usage = new UsageTracker();
        foreach (var data in dataPayloads)
            ReadSseData(data, pending, contentBlocks, _ => { }, usage, _ => { }, _ => { });
        foreach (var kv in pending)
        {
            var finalized = kv.Value.ToContentBlock();
            if (finalized is not null) contentBlocks.Add(finalized);
        }
        return contentBlocks;
    }

    /// <summary>One SSE `data:` payload → event forwarding + content-block accumulation,
    /// the single definition shared by the live stream loop and <see cref="ParseSseForTest"/>.</summary>
    private static void ReadSseData(string data,
        Dictionary<int, PendingContentBlock> pending, JsonArray contentBlocks,
        Action<JsonObject> onEvent, UsageTracker usage,
        Action<string> setStopReason, Action<string> setStreamError)
    {
        JsonObject? evt;
        // An unparseable or non-object payload is dropped so one bad line does not end the turn.
        try { evt = JsonNode.Parse(data) as JsonObject; }
        catch (JsonException) { return; }
        if (evt is null) return;

        string evtType = evt["type"]?.GetValue<string>() ?? string.Empty;
        if (evtType == "message_start")
        {
            if (evt["message"] is JsonObject message
                && message["usage"] is JsonObject usageObj)
                usage.Update(usageObj, onEvent);
        }
        else if (evtType == "content_block_start")
        {
            // A missing index is read as 0, so such events address block 0.
            int idx = evt["index"]?.GetValue<int>() ?? 0;
            if (evt["content_block"] is JsonObject block)
                pending[idx] = PendingContentBlock.FromStartBlock(block);
        }
        else if (evtType == "content_block_delta")
        {
            int idx = evt["index"]?.GetValue<int>() ?? 0;
            // Deltas for an index that never had a content_block_start are ignored.
            if (!pending.TryGetValue(idx, out var pb) || evt["delta"] is not JsonObject delta)
                return;
            string deltaType = delta["type"]?.GetValue<string>() ?? string.Empty;
            if (deltaType == "input_json_delta")
            {
                pb.InputJson.Append(delta["partial_json"]?.GetValue<string>() ?? string.Empty);
            }
            else if (deltaType == "text_delta")
            {
                // Forward visible text to the panel live.
                string chunk = delta["text"]?.GetValue<string>() ?? string.Empty;
                pb.Text.Append(chunk);
                // Empty text chunks are still stored but not forwarded, so the panel gets no empty
                // events.
                if (chunk.Length > 0)
                    onEvent(new JsonObject { ["type"] = "text", ["content"] = chunk });
            }
            else if (deltaType == "thinking_delta")
            {
                // Thinking text shares the Text buffer with visible text but is never forwarded to
                // the panel.
                pb.Text.Append(delta["thinking"]?.GetValue<string>() ?? string.Empty);
            }
            else if (deltaType == "signature_delta")
            {
                pb.Signature.Append(delta["signature"]?.GetValue<string>() ?? string.Empty);
            }
        }
        else if (evtType == "content_block_stop")
        {
            int idx = evt["index"]?.GetValue<int>() ?? 0;
            if (pending.TryGetValue(idx, out var pb))
            {
                // Removed before finalizing so the end-of-stream flush cannot add the same block
                // twice.
                pending.Remove(idx);
                var finalized = pb.ToContentBlock();
                if (finalized is not null) contentBlocks.Add(finalized);
            }
        }
        else if (evtType == "message_delta")
        {
            if (evt["delta"] is JsonObject delta)
            {
                if (evt["usage"] is JsonObject usageObj)
                    usage.Update(usageObj, onEvent);
                // Usage is only read when a delta object is present; an empty stop_reason leaves
                // the earlier value in place.
                if (delta["stop_reason"]?.GetValue<string>() is { Length: > 0 } reason)
                    setStopReason(reason);
            }
        }
        else if (evtType == "error")
        {
            string errMsg = (evt["error"] as JsonObject)?["message"]?.GetValue<string>()
                            ?? "stream error";
            onEvent(new JsonObject { ["type"] = "error", ["error"] = errMsg });
            // The error is forwarded to the panel immediately and also recorded so ChatTurnAsync
            // can decide whether to throw.
            setStreamError(errMsg);
        }
    }

    /// <summary>Per-turn token + cost accumulator. Observes
    /// `message_start.message.usage` (input + cache counters) and `message_delta.usage`
    /// (output_tokens) and emits the `token_usage` event the panel renders:
    /// <c>cache</c> (HIT/MISS/WRITE), <c>input_tokens</c>, <c>output_tokens</c>,
    /// <c>cost_inr</c>, and <c>session_cost_inr</c> (running total across the calls this
    /// tracker has seen).</summary>
    private sealed class UsageTracker
    {
        private int lastNewInputTokens;
        private int lastCacheWriteTokens;
        private int lastCacheReadTokens;
        private int lastInputTokens;   // total input across all three buckets — the real window size
        private int lastOutputTokens;
        private double sessionCostInr;
        private double currentCallCostInr;

        public void Update(JsonObject usage, Action<JsonObject> onEvent)
        {
            int newInput = ReadInt(usage, "input_tokens");
            int cacheWrite = ReadInt(usage, "cache_creation_input_tokens");
            int cacheRead = ReadInt(usage, "cache_read_input_tokens");
            int totalInput = newInput + cacheWrite + cacheRead;
            int output = ReadInt(usage, "output_tokens");

            // message_start (and optionally a later message_delta) carries the input side;
            // value lands progressively. Take whichever side is present, overriding the
            // previous reading so the gauge tracks the *current* call's window state.
            if (totalInput > 0)
            {
                lastNewInputTokens = newInput;
                lastCacheWriteTokens = cacheWrite;
                lastCacheReadTokens = cacheRead;
                lastInputTokens = totalInput;
                // A fresh input reading starts a new call, so output and the per-call cost restart
                // at zero; without this the previous call's output would be billed again under the
                // new call.
                lastOutputTokens = 0;       // input update resets the per-call output window
                currentCallCostInr = 0;     // any prior call's accrued cost is locked to session
            }
            if (output > 0) lastOutputTokens = output;

            // Worked number: 1,000 new, 2,000 cache-write, 10,000 cache-read input and 500 output
            // tokens give (1000 + 2500 + 1000) × 3 / 1e6 = $0.0135 input plus 500 × 15 / 1e6 =
            // $0.0075 output, so $0.021 × 90 ≈ ₹1.89.
            double costInr = CostInr(lastNewInputTokens, lastCacheWriteTokens, lastCacheReadTokens, lastOutputTokens);
            // Lock the prior call's accrued delta into the session running total, then
            // emit the current call's accumulating reading alongside the session value.
            double deltaInr = Math.Max(0, costInr - currentCallCostInr);
            sessionCostInr += deltaInr;
            currentCallCostInr = costInr;

            // Capped at 100 so an over-budget turn never shows more than a full gauge. Example:
            // 150,000 input plus 10,000 output is 80%.
            double contextPct = Math.Min(100.0,
                (lastInputTokens + lastOutputTokens) * 100.0
                / (double)ApproxContextWindowTokens);
            // A cache read outranks a write: a turn that both reads an old prefix and writes a new
            // tail reports HIT.
            string cache = lastCacheReadTokens > 0 ? "HIT"
                         : lastCacheWriteTokens > 0 ? "WRITE"
                         : "MISS";

            onEvent(new JsonObject
            {
                ["type"] = "token_usage",
                ["cache"] = cache,
                ["input_tokens"] = lastInputTokens,
                ["output_tokens"] = lastOutputTokens,
                ["new_input_tokens"] = lastNewInputTokens,
                ["cache_read_tokens"] = lastCacheReadTokens,
                ["cache_creation_tokens"] = lastCacheWriteTokens,
                ["context_pct"] = contextPct,
                ["cost_inr"] = costInr,
                ["session_cost_inr"] = sessionCostInr
            });
        }

        /// <summary>
        /// A missing or null counter counts as 0.
        /// </summary>
        private static int ReadInt(JsonObject obj, string name) =>
            obj.TryGetPropertyValue(name, out var v) && v != null ? v.GetValue<int>() : 0;

        private static double CostInr(int newInput, int cacheWrite, int cacheRead, int output)
        {
            // $3.00 / MTok input, $15.00 / MTok output. Cache WRITE costs 1.25× the
            // new-input rate; cache READ costs 0.1×.
            double inputUsd  = (newInput + cacheWrite * CacheWriteMultiplier + cacheRead * CacheReadMultiplier) * InputUsdPerMTok / 1_000_000.0;
            double outputUsd = output * OutputUsdPerMTok / 1_000_000.0;
            return (inputUsd + outputUsd) * UsdToInr;
        }
    }

    /// <summary>Accumulator for one in-flight content block while streaming. Text and thinking
    /// blocks accumulate their streamed deltas; tool_use blocks accumulate the JSON-fragment
    /// deltas of the `input` argument object. At `content_block_stop`,
    /// <see cref="ToContentBlock"/> materializes the block in its final wire shape.</summary>
    private sealed class PendingContentBlock
    {
        private JsonObject? raw;       // For redacted_thinking we keep the full block verbatim.

        public StringBuilder Text { get; } = new StringBuilder();
        public StringBuilder InputJson { get; } = new StringBuilder();
        // Thinking blocks carry a `signature` (streamed via `signature_delta`) that must be
        // echoed back on the block in the next request so the API accepts the transcript.
        public StringBuilder Signature { get; } = new StringBuilder();
        public string Type { get; }
        public string Id { get; }
        public string Name { get; }

        private PendingContentBlock(string type, string id, string name)
        {
            Type = type;
            Id = id;
            Name = name;
        }

        public static PendingContentBlock FromStartBlock(JsonObject block)
        {
            string type = block["type"]?.GetValue<string>() ?? string.Empty;
            var pb = new PendingContentBlock(
                type,
                block["id"]?.GetValue<string>() ?? string.Empty,
                block["name"]?.GetValue<string>() ?? string.Empty);
            if (type == "text")
                pb.Text.Append(block["text"]?.GetValue<string>() ?? string.Empty);
            else if (type == "redacted_thinking")
                pb.raw = block.DeepClone() as JsonObject;
            return pb;
        }

        public JsonObject? ToContentBlock()
        {
            if (Type == "text")
            {
                string t = Text.ToString();
                // A text block with no text is dropped, so an empty text block never reaches the
                // transcript.
                return string.IsNullOrEmpty(t) ? null
                    : new JsonObject { ["type"] = "text", ["text"] = t };
            }
            if (Type == "tool_use")
            {
                JsonObject input;
                try
                {
                    // Empty tool input becomes {}; malformed or non-object JSON also becomes an
                    // empty object instead of failing the turn.
                    input = JsonNode.Parse(InputJson.Length == 0 ? "{}" : InputJson.ToString()) as JsonObject
                            ?? new JsonObject();
                }
                catch (JsonException)
                {
                    input = new JsonObject();
                }
                return new JsonObject
                {
                    ["type"] = "tool_use",
                    ["id"] = Id,
                    ["name"] = Name,
                    ["input"] = input
                };
            }
            if (Type == "thinking")
            {
                // Adaptive thinking arrives as `thinking_delta` fragments and closes with a
                // `signature_delta`; reconstructing the block as `{type:"thinking", thinking,
                // signature}` lets the next request's transcript carry it back verbatim.
                return new JsonObject
                {
                    ["type"] = "thinking",
                    ["thinking"] = Text.ToString(),
                    ["signature"] = Signature.ToString()
                };
            }
            if (Type == "redacted_thinking")
            {
                // The redacted block's `data` blob must be echoed back unchanged; we replay
                // the original block as-is.
                return raw;
            }
            // Block types not handled above are dropped from the returned content.
            return null;
        }
    }
}

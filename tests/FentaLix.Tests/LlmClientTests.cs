/*
 * Tests for LlmClient. A full chat turn runs against a local gateway whose lane, tokens and model
 * answers the Agent helper controls. Separately, the server-sent-event parser is fed raw data
 * lines. The Turn helper runs ChatTurnAsync to completion with one user message, a system prompt,
 * a context string, an event callback that ignores events, and a single tool. The request log
 * counters (Agent.Count) are read before and after a turn, so each assertion checks only the
 * traffic that turn caused.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace FentaLix.Tests
{
    public class LlmClientTests
    {
        /// <summary>
        /// Blocks on the async turn through Task.Run. It returns the assistant's content blocks and
        /// the stop reason.
        /// </summary>
        static (JsonArray Content, string Stop) Turn(string text) =>
            Task.Run(() => LlmClient.ChatTurnAsync(new JsonArray(new JsonObject { ["role"] = "user", ["content"] = text }),
                "system", "context", _ => { }, ToolRegistryTools())).GetAwaiter().GetResult();

        /// <summary>
        /// The one tool offered. It lets the gateway's answer come back as a read_drawing tool_use
        /// block.
        /// </summary>
        static JsonArray ToolRegistryTools() => new JsonArray(new JsonObject { ["name"] = "read_drawing", ["input_schema"] = new JsonObject { ["type"] = "object" } });

        [Fact]
        public void A_gateway_turn_signs_in_and_after_a_401_refreshes_once_and_retries()
        {
            Agent.GatewayLane();
            GoogleAuth.SignOut();
            // Signing in returns the account's email, and GoogleAuth keeps it afterwards.
            string who = Task.Run(() => GoogleAuth.SignInAsync()).GetAwaiter().GetResult();
            Assert.Equal(Agent.Email, who);
            Assert.Equal(Agent.Email, GoogleAuth.Email);

            // Dropping the gateway's ID tokens makes the next turn's request fail with 401 while
            // the client still holds its old token.
            Agent.Gateway.ForgetIdTokens();
            // Counts are taken before the turn, so the checks below measure only this turn's 401
            // and token refresh, not earlier tests' traffic.
            int refused = Agent.Count("POST /v1/turn 401"), refreshed = Agent.Count("POST /token 200");
            // The gateway's rule turns this text into a read_drawing call with the given input.
            var (content, stop) = Turn("read_drawing {\"floor\":\"ground\"}");

            Assert.Equal("tool_use", stop);
            var use = Assert.Single(content.OfType<JsonObject>());
            Assert.Equal("read_drawing", use["name"]!.GetValue<string>());
            Assert.Equal("ground", use["input"]!["floor"]!.GetValue<string>());
            // Exactly one extra 401 and one extra token refresh show that the client refreshes
            // once and its retry succeeds.
            Assert.Equal(refused + 1, Agent.Count("POST /v1/turn 401"));
            Assert.Equal(refreshed + 1, Agent.Count("POST /token 200"));
        }

        [Fact]
        public void The_stream_keeps_text_and_a_tool_call_split_over_deltas_and_an_error_event_ends_the_turn()
        {
            // Each string is the data of one stream event. Text deltas at index 0 join into
            // "Drawing a wall.". The two partial_json pieces at index 1 join into
            // {"points":[[0,0],[4000,0]]} and are parsed at content_block_stop. The message_start
            // and "not json" lines add no block, so the count stays 2.
            var blocks = LlmClient.ParseSseForTest(new[]
            {
                "{\"type\":\"message_start\",\"message\":{\"usage\":{\"input_tokens\":10}}}",
                "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"text\",\"text\":\"\"}}",
                "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"Drawing \"}}",
                "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"a wall.\"}}",
                "{\"type\":\"content_block_stop\",\"index\":0}",
                "{\"type\":\"content_block_start\",\"index\":1,\"content_block\":{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"draw_wall\",\"input\":{}}}",
                "{\"type\":\"content_block_delta\",\"index\":1,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"{\\\"points\\\":[[0,0],\"}}",
                "{\"type\":\"content_block_delta\",\"index\":1,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"[4000,0]]}\"}}",
                "{\"type\":\"content_block_stop\",\"index\":1}",
                "not json",
            });

            Assert.Equal(2, blocks.Count);
            Assert.Equal("Drawing a wall.", blocks[0]!["text"]!.GetValue<string>());
            Assert.Equal("draw_wall", blocks[1]!["name"]!.GetValue<string>());
            Assert.Equal("[[0,0],[4000,0]]", blocks[1]!["input"]!["points"]!.ToJsonString());

            // An error event before any block ends the turn with its reason, and the panel is told.
            Agent.ApiLane();
            var events = new System.Collections.Generic.List<JsonObject>();
            // The model is replaced so the gateway streams only an error event. The finally block
            // puts back GatewayServer.Rule so later tests get normal answers.
            Agent.Gateway.Model = _ => new JsonArray(new JsonObject { ["type"] = "error", ["message"] = "Overloaded" });
            try
            {
                // The turn throws InvalidOperationException with the stream's message after the
                // fixed prefix. It also passes an "error" event to the callback, so a listener
                // sees the reason even though the call throws.
                var ex = Assert.Throws<System.InvalidOperationException>(() => Task.Run(() => LlmClient.ChatTurnAsync(
                    new JsonArray(new JsonObject { ["role"] = "user", ["content"] = "hi" }), "system", "", e => events.Add(e))).GetAwaiter().GetResult());
                Assert.Equal("Anthropic stream error: Overloaded", ex.Message);
                Assert.Contains(events, e => e["type"]!.GetValue<string>() == "error" && e["error"]!.GetValue<string>() == "Overloaded");
            }
            finally { Agent.Gateway.Model = Gateway.GatewayServer.Rule; }
        }
    }
}

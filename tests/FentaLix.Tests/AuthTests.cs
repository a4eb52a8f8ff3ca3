using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace FentaLix.Tests
{
    public class AuthTests
    {
        static (JsonArray Content, string Stop) Turn(string text) =>
            Task.Run(() => LlmClient.ChatTurnAsync(new JsonArray(new JsonObject { ["role"] = "user", ["content"] = text }),
                "system", "context", _ => { }, ToolRegistryTools())).GetAwaiter().GetResult();

        static JsonArray ToolRegistryTools() => new JsonArray(new JsonObject { ["name"] = "read_drawing", ["input_schema"] = new JsonObject { ["type"] = "object" } });

        [Fact]
        public void A_gateway_turn_signs_in_and_after_a_401_refreshes_once_and_retries()
        {
            Agent.GatewayLane();
            GoogleAuth.SignOut();
            string who = Task.Run(() => GoogleAuth.SignInAsync()).GetAwaiter().GetResult();
            Assert.Equal(Agent.Email, who);
            Assert.Equal(Agent.Email, GoogleAuth.Email);

            Agent.Gateway.ForgetIdTokens();
            int refused = Agent.Count("POST /v1/turn 401"), refreshed = Agent.Count("POST /token 200");
            var (content, stop) = Turn("read_drawing {\"floor\":\"ground\"}");

            Assert.Equal("tool_use", stop);
            var use = Assert.Single(content.OfType<JsonObject>());
            Assert.Equal("read_drawing", use["name"]!.GetValue<string>());
            Assert.Equal("ground", use["input"]!["floor"]!.GetValue<string>());
            Assert.Equal(refused + 1, Agent.Count("POST /v1/turn 401"));
            Assert.Equal(refreshed + 1, Agent.Count("POST /token 200"));
        }
    }
}

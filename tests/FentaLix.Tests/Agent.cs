using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Gateway;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FentaLix.Tests
{
    /// <summary>The gateway stand-in for the agent's tests, and the settings that point the plug-in at it.</summary>
    internal static class Agent
    {
        public const string Email = "drafter@example.com";
        public static readonly GatewayServer Gateway = Start();

        static GatewayServer Start()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var g = new GatewayServer(port, Email);
            g.Start();
            Environment.SetEnvironmentVariable("MELBELIX_ANTHROPIC_URL", g.BaseUrl + "/v1/messages");
            Environment.SetEnvironmentVariable("MELBELIX_GOOGLE_AUTH_URL", g.BaseUrl + "/o/oauth2/v2/auth");
            Environment.SetEnvironmentVariable("MELBELIX_GOOGLE_TOKEN_URL", g.BaseUrl + "/token");
            Environment.SetEnvironmentVariable("MELBELIX_GOOGLE_CLIENT_ID", "fentalix-tests");
            return g;
        }

        /// <summary>The gateway lane: model turns go to the stand-in's /v1/turn with the Google ID token.</summary>
        public static void GatewayLane() => Environment.SetEnvironmentVariable("MELBELIX_GATEWAY_URL", Gateway.BaseUrl);

        /// <summary>The direct lane with an API key (none = no credentials).</summary>
        public static void ApiLane(string key = "sk-test")
        {
            _ = Gateway;
            Environment.SetEnvironmentVariable("MELBELIX_GATEWAY_URL", null);
            Environment.SetEnvironmentVariable("MELBELIX_LLM_PROVIDER", "api");
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", key);
        }

        public static int Count(string request) { lock (Gateway.Requests) return Gateway.Requests.Count(r => r == request); }

        /// <summary>The chat page, the palette opened first (CCAGENT) when it is not yet.</summary>
        public static CoreWebView2 Page
        {
            get
            {
                if (!WebView2.Instances.Any(v => v.CoreWebView2 != null)) Cad.Type("CCAGENT");
                return WebView2.Instances.Last(v => v.CoreWebView2 != null).CoreWebView2;
            }
        }

        /// <summary>Types the lines and returns the events the page was sent meanwhile.</summary>
        public static List<JsonObject> Say(params string[] lines)
        {
            var page = Page;
            int seen;
            lock (page.Scripts) seen = page.Scripts.Count;
            Cad.Type(lines);
            // The dry run's highlight goes when its WinForms timer fires, which never happens without a
            // message loop: it is cleared here, as it would be seconds later.
            DryRunHighlight.Clear();
            lock (page.Scripts)
                return page.Scripts.Skip(seen).Select(js => (JsonObject)JsonNode.Parse(js.Substring("window.onBridge(".Length, js.Length - "window.onBridge(".Length - 1))).ToList();
        }

        /// <summary>The page's message as the host's :web line types it.</summary>
        public static string Web(string type, string json = "{}")
        {
            var o = (JsonObject)JsonNode.Parse(json.Replace('\'', '"'));
            o["type"] = type;
            return ":web " + o.ToJsonString();
        }

        /// <summary>A chat message of tool lines ("name {json}", single quotes for double).</summary>
        public static List<JsonObject> Chat(params string[] lines) => Say(ChatLine(lines));

        /// <summary>The :web line of a chat message of tool lines.</summary>
        public static string ChatLine(params string[] lines) =>
            ":web " + new JsonObject { ["type"] = "chat", ["text"] = string.Join("\n", lines).Replace('\'', '"') }.ToJsonString();

        public static string Type(JsonObject e) => e["type"]!.GetValue<string>();
        public static IEnumerable<JsonObject> Of(this List<JsonObject> events, string type) => events.Where(e => Type(e) == type);
        /// <summary>The tool chips: name → its results (ok, summary) in order.</summary>
        public static List<(string Name, bool Ok, string Summary)> Tools(this List<JsonObject> events) => events.Of("tool")
            .Select(e => (e["name"]!.GetValue<string>(), e["ok"]!.GetValue<bool>(), e["summary"]!.GetValue<string>())).ToList();
    }
}

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Gateway;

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
    }
}

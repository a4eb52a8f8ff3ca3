// Stand-in for the network services the plug-in calls (see Server.cs):
//   Gateway.exe [--port N] [--email ADDRESS] [--client-id ID] [--updates FOLDER --update-version V]
// It prints the settings that point the plug-in at it, then serves until stopped (Ctrl+C).
using System;
using System.Threading;

namespace Gateway
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8787;
            string email = "drafter@example.com", client = null, updates = null, version = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--email": email = args[i + 1]; break;
                    case "--client-id": client = args[i + 1]; break;
                    case "--updates": updates = args[i + 1]; break;
                    case "--update-version": version = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            var server = new GatewayServer(port, email) { ClientId = client, UpdateDir = updates, UpdateVersion = version ?? "99.0.0" };
            server.Start();
            string b = server.BaseUrl;
            Console.WriteLine("Gateway stand-in on " + b + " (consent signs in " + email + "). Settings for the plug-in:");
            Console.WriteLine("  export MELBELIX_GATEWAY_URL=" + b + "   # the gateway lane; leave unset for the direct lanes");
            Console.WriteLine("  export MELBELIX_ANTHROPIC_URL=" + b + "/v1/messages ANTHROPIC_API_KEY=any");
            Console.WriteLine("  export MELBELIX_GOOGLE_AUTH_URL=" + b + "/o/oauth2/v2/auth MELBELIX_GOOGLE_TOKEN_URL=" + b + "/token MELBELIX_GOOGLE_CLIENT_ID=" + (client ?? "any"));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

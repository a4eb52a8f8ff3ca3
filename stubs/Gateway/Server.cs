// Stand-in for the network services the plug-in calls: the Anthropic Messages API (direct lane), the Drariza
// gateway (its model turn, admin session and update channel) and Google's sign-in endpoints. It is a small
// HTTP server on this machine's loopback address; nothing here reaches the internet.
//
// THE MODEL RULE. There is no model. /v1/messages and /v1/turn answer in the streamed Messages form (SSE) by
// one plain rule applied to the request's last user message:
//   1. if it carries tool results, the turn ends with a text reporting each result's first line
//      ("<tool>: <first line>"), one line each;
//   2. otherwise each line of the user's text of the form `<tool name> <json object>` whose name is among
//      the request's tools becomes a tool_use block with that object as its input;
//   3. any other text ends the turn with a short reply saying there is no model here and listing the tools
//      the request offered.
// (A model put in place of the rule, as tests do, may also return {type:"error",message} to stream an error event.)
// A request without credentials gets 401: /v1/messages needs an x-api-key or a bearer token; /v1/turn needs
// a Google ID token this server issued (and, when a client id is set, issued for that client).
//
// SIGN-IN. /o/oauth2/v2/auth answers the consent at once for the email the server is given, redirecting to
// the caller's loopback redirect_uri with a code; /token exchanges the code (PKCE S256 checked) or a refresh
// token for an ID token (header.claims.signature, claims as Google's) and a refresh token. Like Google's,
// the tokens are checked by their signature (an HMAC with the stand-in's fixed key), so a sign-in stored on
// this machine stays good when the stand-in is started again.
//
// GATEWAY. /admin/session/mint (ID token) gives a one-time code; /admin/enter?code= shows the admin page
// once per code. /v1/update/latest announces the build in the update folder it is given (version, size,
// sha256 of its zip) and /v1/update/download sends that zip. /health answers ok.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Gateway
{
    public sealed class GatewayServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Dictionary<string, (string Email, string Client, string Challenge, string Redirect)> codes = new Dictionary<string, (string, string, string, string)>();
        const string Key = "fentalix-gateway-stand-in";
        long notBeforeMs;
        readonly Dictionary<string, string> adminCodes = new Dictionary<string, string>();
        int serial;
        string zipPath;

        public int Port { get; }
        public string BaseUrl => "http://localhost:" + Port;
        /// <summary>The account the consent page signs in.</summary>
        public string Email { get; set; }
        /// <summary>When set, ID tokens for another OAuth client are refused as the real gateway does.</summary>
        public string ClientId { get; set; }
        /// <summary>The published build: a folder holding DrarizaCore.bundle, and its version.</summary>
        public string UpdateDir { get; set; }
        public string UpdateVersion { get; set; }
        /// <summary>Announce this sha256 instead of the zip's own (a corrupted or tampered channel).</summary>
        public string AnnouncedSha256 { get; set; }
        /// <summary>The model: request body → the reply's content blocks. The rule above unless replaced.</summary>
        public Func<JsonObject, JsonArray> Model { get; set; } = Rule;
        /// <summary>Every request answered, as "METHOD /path status".</summary>
        public List<string> Requests { get; } = new List<string>();
        /// <summary>The model requests' bodies, in order.</summary>
        public List<JsonObject> Turns { get; } = new List<JsonObject>();
        /// <summary>The admin pages opened, by the email they were opened for.</summary>
        public List<string> AdminPagesOpened { get; } = new List<string>();

        public GatewayServer(int port, string email)
        {
            Port = port;
            Email = email;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch { break; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        /// <summary>Refuses every ID token issued so far, as after a key rotation: they are refused until refreshed.</summary>
        public void ForgetIdTokens() { lock (gate) notBeforeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1; }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            int status;
            try
            {
                string body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : "";
                status = Route(ctx, req.HttpMethod, path, body);
            }
            catch (Exception e)
            {
                status = Json(ctx, 500, new JsonObject { ["error"] = e.GetType().Name + ": " + e.Message });
            }
            lock (gate) Requests.Add(req.HttpMethod + " " + path + " " + status);
        }

        int Route(HttpListenerContext ctx, string method, string path, string body)
        {
            switch (method + " " + path)
            {
                case "GET /health": return Text(ctx, 200, "text/plain", "ok");
                case "POST /v1/messages":
                    {
                        string key = ctx.Request.Headers["x-api-key"];
                        if (string.IsNullOrWhiteSpace(key) && Bearer(ctx) == null)
                            return Json(ctx, 401, Error("authentication_error", "x-api-key header is required"));
                        return Stream(ctx, body);
                    }
                case "POST /v1/turn":
                    {
                        string why = CheckIdToken(Bearer(ctx), out _);
                        if (why != null) return Json(ctx, 401, new JsonObject { ["error"] = why });
                        return Stream(ctx, body);
                    }
                case "GET /o/oauth2/v2/auth": return Consent(ctx);
                case "POST /token": return Token(ctx, body);
                case "POST /admin/session/mint":
                    {
                        string why = CheckIdToken(Bearer(ctx), out string email);
                        if (why != null) return Json(ctx, 401, new JsonObject { ["error"] = why });
                        string code = Random(12);
                        lock (gate) adminCodes[code] = email;
                        return Json(ctx, 200, new JsonObject { ["code"] = code });
                    }
                case "GET /admin/enter":
                    {
                        string code = ctx.Request.QueryString["code"] ?? "", email;
                        lock (gate)
                        {
                            if (!adminCodes.TryGetValue(code, out email)) return Text(ctx, 403, "text/plain", "unknown or used admin session code");
                            adminCodes.Remove(code);
                            AdminPagesOpened.Add(email);
                        }
                        return Text(ctx, 200, "text/html", "<!doctype html><title>Drariza admin</title><p>Drariza admin dashboard (stand-in), signed in as " +
                            WebUtility.HtmlEncode(email) + ".</p>");
                    }
                case "GET /v1/update/latest":
                    {
                        if (UpdateDir == null) return Json(ctx, 200, new JsonObject { ["version"] = "" });
                        string zip = Zip();
                        string sha;
                        using (var h = SHA256.Create()) using (var f = File.OpenRead(zip))
                            sha = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                        return Json(ctx, 200, new JsonObject
                        {
                            ["version"] = UpdateVersion ?? "",
                            ["size"] = new FileInfo(zip).Length,
                            ["sha256"] = AnnouncedSha256 ?? sha,
                        });
                    }
                case "GET /v1/update/download":
                    {
                        if (UpdateDir == null) return Json(ctx, 404, new JsonObject { ["error"] = "nothing is published" });
                        byte[] data = File.ReadAllBytes(Zip());
                        ctx.Response.StatusCode = 200;
                        ctx.Response.ContentType = "application/zip";
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                        ctx.Response.Close();
                        return 200;
                    }
            }
            return Json(ctx, 404, new JsonObject { ["error"] = "the gateway stand-in has no " + method + " " + path });
        }

        // ---- the model ----

        int Stream(HttpListenerContext ctx, string body)
        {
            var request = JsonNode.Parse(body) as JsonObject ?? new JsonObject();
            lock (gate) Turns.Add(request);
            JsonArray blocks = Model(request);
            int n;
            lock (gate) n = ++serial;
            var res = ctx.Response;
            res.StatusCode = 200;
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            var w = new StreamWriter(res.OutputStream, new UTF8Encoding(false)) { NewLine = "\n" };
            void Event(JsonObject data)
            {
                w.Write("event: " + data["type"]!.GetValue<string>() + "\ndata: " + data.ToJsonString() + "\n\n");
                w.Flush();
            }
            Event(new JsonObject
            {
                ["type"] = "message_start",
                ["message"] = new JsonObject
                {
                    ["id"] = "msg_stub_" + n, ["type"] = "message", ["role"] = "assistant",
                    ["model"] = request["model"]?.GetValue<string>() ?? "", ["content"] = new JsonArray(),
                    ["usage"] = new JsonObject { ["input_tokens"] = body.Length / 4, ["output_tokens"] = 0 },
                },
            });
            int i = 0, outTokens = 0;
            bool toolUse = false;
            foreach (var b in blocks.OfType<JsonObject>())
            {
                string type = b["type"]?.GetValue<string>();
                if (type == "error")
                {
                    Event(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "api_error", ["message"] = b["message"]?.GetValue<string>() ?? "" } });
                    continue;
                }
                if (type == "tool_use")
                {
                    toolUse = true;
                    string input = (b["input"] ?? new JsonObject()).ToJsonString();
                    Event(new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = new JsonObject
                        { ["type"] = "tool_use", ["id"] = b["id"]?.GetValue<string>() ?? "toolu_stub_" + n + "_" + i, ["name"] = b["name"]?.GetValue<string>(), ["input"] = new JsonObject() } });
                    // The input arrives in two fragments, as a model streams it.
                    int half = input.Length / 2;
                    foreach (var part in new[] { input.Substring(0, half), input.Substring(half) })
                        Event(new JsonObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = part } });
                    outTokens += input.Length / 4;
                }
                else
                {
                    string text = b["text"]?.GetValue<string>() ?? "";
                    Event(new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
                    Event(new JsonObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = text } });
                    outTokens += text.Length / 4;
                }
                Event(new JsonObject { ["type"] = "content_block_stop", ["index"] = i });
                i++;
            }
            Event(new JsonObject
            {
                ["type"] = "message_delta",
                ["delta"] = new JsonObject { ["stop_reason"] = toolUse ? "tool_use" : "end_turn" },
                ["usage"] = new JsonObject { ["output_tokens"] = Math.Max(1, outTokens) },
            });
            Event(new JsonObject { ["type"] = "message_stop" });
            res.Close();
            return 200;
        }

        static readonly Regex ToolLine = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s+(\{.*\})\s*$");

        /// <summary>The rule stated at the top of this file.</summary>
        public static JsonArray Rule(JsonObject request)
        {
            var messages = request["messages"] as JsonArray ?? new JsonArray();
            var last = messages.LastOrDefault() as JsonObject;
            var content = last?["content"];
            var blocks = content as JsonArray ?? new JsonArray();
            var results = blocks.OfType<JsonObject>().Where(b => b["type"]?.GetValue<string>() == "tool_result").ToList();
            if (results.Count > 0)
            {
                // The tool names are in the assistant message these results answer.
                var names = new Dictionary<string, string>();
                if (messages.Count >= 2 && messages[messages.Count - 2]?["content"] is JsonArray asked)
                    foreach (var u in asked.OfType<JsonObject>().Where(b => b["type"]?.GetValue<string>() == "tool_use"))
                        names[u["id"]?.GetValue<string>() ?? ""] = u["name"]?.GetValue<string>() ?? "";
                var lines = results.Select(r =>
                {
                    string id = r["tool_use_id"]?.GetValue<string>() ?? "";
                    string text = r["content"] is JsonValue v ? v.GetValue<string>()
                        : string.Join("\n", (r["content"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(c => c["text"]?.GetValue<string>() ?? ""));
                    string first = (text ?? "").Split('\n')[0].Trim();
                    return (names.TryGetValue(id, out var name) ? name : id) + ": " + first;
                });
                return new JsonArray(new JsonObject { ["type"] = "text", ["text"] = string.Join("\n", lines) });
            }

            string userText = content is JsonValue s ? s.GetValue<string>()
                : string.Join("\n", blocks.OfType<JsonObject>().Where(b => b["type"]?.GetValue<string>() == "text").Select(b => b["text"]?.GetValue<string>() ?? ""));
            var offered = (request["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(t => t["name"]?.GetValue<string>()).Where(t => t != null).ToList();
            var calls = new JsonArray();
            int k = 0;
            foreach (var line in (userText ?? "").Split('\n'))
            {
                var m = ToolLine.Match(line);
                if (!m.Success || !offered.Contains(m.Groups[1].Value)) continue;
                JsonObject input;
                try { input = JsonNode.Parse(m.Groups[2].Value) as JsonObject; } catch { input = null; }
                if (input == null) continue;
                calls.Add(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_stub_" + Guid.NewGuid().ToString("N").Substring(0, 12) + "_" + k++, ["name"] = m.Groups[1].Value, ["input"] = input });
            }
            if (calls.Count > 0) return calls;
            return new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = "There is no model here (gateway stand-in). Write one tool call per line as `<tool name> <json object>`. " +
                           "Tools offered: " + (offered.Count > 0 ? string.Join(", ", offered) : "none") + ".",
            });
        }

        // ---- sign-in ----

        int Consent(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string client = q["client_id"], redirect = q["redirect_uri"], state = q["state"], challenge = q["code_challenge"];
            if (string.IsNullOrEmpty(client) || string.IsNullOrEmpty(redirect) || q["response_type"] != "code")
                return Text(ctx, 400, "text/plain", "client_id, redirect_uri and response_type=code are required");
            // Desktop clients may only redirect to their own loopback address.
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var to) || !to.IsLoopback || to.Scheme != "http")
                return Text(ctx, 400, "text/plain", "redirect_uri must be a loopback http address for a desktop client");
            string code = Random(16);
            lock (gate) codes[code] = (Email, client, challenge ?? "", redirect);
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code) +
                (state != null ? "&state=" + Uri.EscapeDataString(state) : "");
            ctx.Response.Close();
            return 302;
        }

        int Token(HttpListenerContext ctx, string body)
        {
            var form = Form(body);
            string Get(string k) => form.TryGetValue(k, out var v) ? v : null;
            string grant = Get("grant_type"), client = Get("client_id");
            (string Email, string Client) who;
            string refresh;
            lock (gate)
            {
                if (grant == "authorization_code")
                {
                    if (!codes.TryGetValue(Get("code") ?? "", out var c)) return Json(ctx, 400, new JsonObject { ["error"] = "invalid_grant" });
                    codes.Remove(Get("code"));
                    string verifier = Get("code_verifier") ?? "";
                    string s256;
                    using (var h = SHA256.Create()) s256 = B64(h.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                    if (c.Client != client || c.Redirect != Get("redirect_uri") || (c.Challenge.Length > 0 && s256 != c.Challenge))
                        return Json(ctx, 400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "code, client, redirect or PKCE verifier do not match" });
                    who = (c.Email, c.Client);
                    refresh = "1//stub." + Signed(new JsonObject { ["email"] = c.Email, ["client"] = c.Client });
                }
                else if (grant == "refresh_token")
                {
                    var r = Verified((Get("refresh_token") ?? "").StartsWith("1//stub.") ? Get("refresh_token").Substring(8) : "");
                    if (r == null || r["client"]?.GetValue<string>() != client)
                        return Json(ctx, 400, new JsonObject { ["error"] = "invalid_grant" });
                    who = (r["email"]?.GetValue<string>(), client);
                    refresh = null;
                }
                else return Json(ctx, 400, new JsonObject { ["error"] = "unsupported_grant_type" });
            }
            string id = IssueIdToken(who.Email, who.Client);
            var reply = new JsonObject
            {
                ["access_token"] = "ya29.stub-" + Random(12),
                ["expires_in"] = 3599,
                ["token_type"] = "Bearer",
                ["scope"] = "openid email profile",
                ["id_token"] = id,
            };
            if (refresh != null) reply["refresh_token"] = refresh;
            return Json(ctx, 200, reply);
        }

        string IssueIdToken(string email, string client)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Signed(new JsonObject
            {
                ["iss"] = "https://accounts.google.com", ["aud"] = client, ["azp"] = client,
                ["sub"] = Math.Abs((long)(email ?? "").GetHashCode()).ToString(), ["email"] = email, ["email_verified"] = true,
                ["iat"] = now, ["exp"] = now + 3600, ["iat_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }

        /// <summary>Null when the token is a signed ID token still honoured; else why not.</summary>
        string CheckIdToken(string token, out string email)
        {
            email = null;
            if (string.IsNullOrEmpty(token)) return "missing Google ID token (Authorization: Bearer)";
            var c = Verified(token);
            long ms;
            lock (gate) ms = notBeforeMs;
            if (c == null || (c["exp"]?.GetValue<long>() ?? 0) < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || (c["iat_ms"]?.GetValue<long>() ?? 0) < ms)
                return "invalid or expired Google ID token";
            string aud = c["aud"]?.GetValue<string>();
            if (ClientId != null && aud != ClientId) return "Token has untrusted aud: " + aud;
            email = c["email"]?.GetValue<string>();
            return null;
        }

        /// <summary>header.claims.signature, signed with the stand-in's key.</summary>
        static string Signed(JsonObject claims)
        {
            string body = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Key))) return body + "." + B64(h.ComputeHash(Encoding.ASCII.GetBytes(body)));
        }

        /// <summary>The claims of a token this stand-in signed, or null.</summary>
        static JsonObject Verified(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3) return null;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Key)))
                if (B64(h.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))) != parts[2]) return null;
            try
            {
                string b = parts[1].Replace('-', '+').Replace('_', '/');
                return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=')))) as JsonObject;
            }
            catch { return null; }
        }

        // ---- plumbing ----

        string Zip()
        {
            lock (gate)
            {
                if (zipPath != null && File.Exists(zipPath)) return zipPath;
                zipPath = Path.Combine(Path.GetTempPath(), "gateway-stub-update-" + Guid.NewGuid().ToString("N") + ".zip");
                ZipFile.CreateFromDirectory(UpdateDir, zipPath);
                return zipPath;
            }
        }

        /// <summary>An application/x-www-form-urlencoded body.</summary>
        static Dictionary<string, string> Form(string body)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in (body ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        static string Bearer(HttpListenerContext ctx)
        {
            string h = ctx.Request.Headers["Authorization"];
            return h != null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
        }

        static JsonObject Error(string type, string message) =>
            new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

        static int Json(HttpListenerContext ctx, int status, JsonObject o) => Text(ctx, status, "application/json", o.ToJsonString());

        static int Text(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            return status;
        }

        static string Random(int bytes)
        {
            var b = new byte[bytes];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return B64(b);
        }

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

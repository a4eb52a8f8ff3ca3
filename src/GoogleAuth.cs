using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FentaLix
{
    /// <summary>
    /// Google sign-in for the Drariza gateway, as an installed (desktop) app: the browser shows Google's
    /// consent page and hands the code back to a loopback listener on this machine, the code (with its
    /// PKCE verifier) is exchanged for an ID token and a refresh token, and the ID token is what the
    /// gateway checks. The sign-in is kept in the user's local application-data folder so it survives a
    /// restart, as command-line tools keep theirs.
    /// Settings: MELBELIX_GOOGLE_CLIENT_ID (the gateway's Desktop-app OAuth client), MELBELIX_GOOGLE_CLIENT_SECRET
    /// (Google issues one to desktop clients; it is not a secret there), and MELBELIX_GOOGLE_AUTH_URL /
    /// MELBELIX_GOOGLE_TOKEN_URL, which point the two sign-in endpoints elsewhere (default: Google's).
    /// </summary>
    internal static class GoogleAuth
    {
        const string DefaultAuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        const string DefaultTokenUrl = "https://oauth2.googleapis.com/token";
        // An ID token this close to its expiry is refreshed before it is sent.
        static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);
        static readonly TimeSpan ConsentTimeout = TimeSpan.FromMinutes(5);
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        sealed class Stored
        {
            public string IdToken = "", RefreshToken = "";
            public DateTime ExpiresUtc;
        }
        static Stored session;
        static bool loaded;

        static string Setting(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        }
        static string ClientId => Setting("MELBELIX_GOOGLE_CLIENT_ID", null);
        static string ClientSecret => Setting("MELBELIX_GOOGLE_CLIENT_SECRET", null);
        static string AuthUrl => Setting("MELBELIX_GOOGLE_AUTH_URL", DefaultAuthUrl);
        static string TokenUrl => Setting("MELBELIX_GOOGLE_TOKEN_URL", DefaultTokenUrl);

        static string StoreFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FentaLix", "google-signin.json");

        internal static bool Configured(out string why)
        {
            why = ClientId == null
                ? "Google sign-in is not configured — set MELBELIX_GOOGLE_CLIENT_ID to the gateway's Desktop-app OAuth client ID"
                : string.Empty;
            return ClientId != null;
        }

        internal static bool SignedIn => Current() != null;

        /// <summary>The signed-in account's address, from the ID token's email claim.</summary>
        internal static string Email
        {
            get
            {
                var s = Current();
                return s == null ? string.Empty : Claims(s.IdToken)?["email"]?.GetValue<string>() ?? string.Empty;
            }
        }

        /// <summary>The ID token for the gateway, refreshed first when near expiry or when forced (after the
        /// gateway rejected it).</summary>
        internal static async Task<string> GetIdTokenAsync(bool forceRefresh)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var s = Current();
                if (s == null) throw new InvalidOperationException(
                    "not signed in to the Drariza gateway — click the account chip in the palette header to sign in with Google");
                if (forceRefresh || s.ExpiresUtc - DateTime.UtcNow < RefreshMargin)
                {
                    var form = new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = s.RefreshToken,
                        ["client_id"] = ClientId ?? string.Empty,
                    };
                    if (ClientSecret != null) form["client_secret"] = ClientSecret;
                    JsonObject reply;
                    try { reply = await PostTokenAsync(form).ConfigureAwait(false); }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("invalid_grant"))
                    {
                        // Revoked or expired refresh token: the stored sign-in is of no further use.
                        Forget();
                        throw new InvalidOperationException("the Google sign-in has expired — sign in again (" + ex.Message + ")");
                    }
                    Keep(reply, s.RefreshToken);
                    s = session;
                }
                return s.IdToken;
            }
            finally { gate.Release(); }
        }

        /// <summary>Signs in through the browser and returns the account's address.</summary>
        internal static async Task<string> SignInAsync()
        {
            if (!Configured(out string why)) throw new InvalidOperationException(why);
            string verifier = Base64Url(RandomBytes(32));
            string state = Base64Url(RandomBytes(16));
            string challenge;
            using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            // Google's desktop flow: the redirect goes to a port this machine picks on its loopback address.
            int port = FreePort();
            string redirect = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            listener.Start();
            try
            {
                string url = AuthUrl + "?" + Query(new Dictionary<string, string>
                {
                    ["client_id"] = ClientId,
                    ["redirect_uri"] = redirect,
                    ["response_type"] = "code",
                    ["scope"] = "openid email profile",
                    ["state"] = state,
                    ["code_challenge"] = challenge,
                    ["code_challenge_method"] = "S256",
                    // offline + consent: Google returns a refresh token, so the sign-in outlives the hour.
                    ["access_type"] = "offline",
                    ["prompt"] = "consent",
                });
                OpenInBrowser(url);

                var pending = listener.GetContextAsync();
                if (await Task.WhenAny(pending, Task.Delay(ConsentTimeout)).ConfigureAwait(false) != pending)
                    throw new TimeoutException("no answer from the browser's Google consent page within " + ConsentTimeout.TotalMinutes + " minutes");
                var ctx = await pending.ConfigureAwait(false);
                string code = ctx.Request.QueryString["code"], error = ctx.Request.QueryString["error"];
                bool stateOk = ctx.Request.QueryString["state"] == state;
                Answer(ctx, code != null && stateOk
                    ? "Signed in to Drariza — you can close this tab and return to AutoCAD."
                    : "Drariza sign-in failed: " + (error ?? "unexpected answer") + ". Close this tab and try again.");
                if (!stateOk) throw new InvalidOperationException("the sign-in answer did not match this sign-in (state) — try again");
                if (code == null) throw new InvalidOperationException("Google refused the sign-in: " + (error ?? "no code"));

                var form = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["code_verifier"] = verifier,
                    ["client_id"] = ClientId,
                    ["redirect_uri"] = redirect,
                };
                if (ClientSecret != null) form["client_secret"] = ClientSecret;
                var reply = await PostTokenAsync(form).ConfigureAwait(false);
                await gate.WaitAsync().ConfigureAwait(false);
                try { Keep(reply, null); }
                finally { gate.Release(); }
                return Email;
            }
            finally { listener.Close(); }
        }

        internal static void SignOut()
        {
            gate.Wait();
            try { Forget(); }
            finally { gate.Release(); }
        }

        /// <summary>Opens the URL in the user's browser. Mono's shell execute has no handler for URLs, so there
        /// the desktop's URL opener (xdg-open) is started by name instead.</summary>
        internal static void OpenInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception)
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = true });
            }
        }

        // ---- the stored sign-in ----

        static Stored Current()
        {
            if (!loaded)
            {
                loaded = true;
                try
                {
                    if (File.Exists(StoreFile) && JsonNode.Parse(File.ReadAllText(StoreFile)) is JsonObject o)
                        session = new Stored
                        {
                            IdToken = o["id_token"]?.GetValue<string>() ?? "",
                            RefreshToken = o["refresh_token"]?.GetValue<string>() ?? "",
                            ExpiresUtc = DateTimeOffset.FromUnixTimeSeconds(o["expires_at"]?.GetValue<long>() ?? 0).UtcDateTime,
                        };
                }
                catch { session = null; }
                if (session != null && session.RefreshToken.Length == 0) session = null;
            }
            return session;
        }

        /// <summary>Takes a token reply; a refresh reply carries no new refresh token, so the old one stays.</summary>
        static void Keep(JsonObject reply, string refreshToken)
        {
            string id = reply["id_token"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Google's token reply has no ID token (is the openid scope allowed for this client?)");
            string refresh = reply["refresh_token"]?.GetValue<string>() ?? refreshToken;
            if (string.IsNullOrEmpty(refresh)) throw new InvalidOperationException("Google's token reply has no refresh token");
            long exp = Claims(id)?["exp"]?.GetValue<long>() ?? 0;
            if (exp == 0) exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (reply["expires_in"]?.GetValue<long>() ?? 3600);
            session = new Stored { IdToken = id, RefreshToken = refresh, ExpiresUtc = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime };
            loaded = true;
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllText(StoreFile, new JsonObject
            {
                ["id_token"] = id,
                ["refresh_token"] = refresh,
                ["expires_at"] = exp,
            }.ToJsonString());
        }

        static void Forget()
        {
            session = null;
            loaded = true;
            try { File.Delete(StoreFile); } catch { }
        }

        static async Task<JsonObject> PostTokenAsync(Dictionary<string, string> form)
        {
            using (var resp = await Http.PostAsync(TokenUrl, new FormUrlEncodedContent(form)).ConfigureAwait(false))
            {
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonObject o = null;
                try { o = JsonNode.Parse(body) as JsonObject; } catch { }
                if (!resp.IsSuccessStatusCode || o == null)
                    throw new InvalidOperationException("Google token endpoint " + (int)resp.StatusCode + ": " +
                        (o?["error"]?.GetValue<string>() ?? body));
                return o;
            }
        }

        /// <summary>The ID token's claims (its middle part). The gateway verifies the signature; here the
        /// token came straight from Google's token endpoint, so its claims are only read.</summary>
        static JsonObject Claims(string jwt)
        {
            try
            {
                string[] parts = (jwt ?? "").Split('.');
                if (parts.Length < 2) return null;
                string b = parts[1].Replace('-', '+').Replace('_', '/');
                b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
                return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b))) as JsonObject;
            }
            catch { return null; }
        }

        static void Answer(HttpListenerContext ctx, string text)
        {
            try
            {
                byte[] page = Encoding.UTF8.GetBytes("<!doctype html><html><body style='font-family:sans-serif'><p>" +
                    WebUtility.HtmlEncode(text) + "</p></body></html>");
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = page.Length;
                ctx.Response.OutputStream.Write(page, 0, page.Length);
                ctx.Response.Close();
            }
            catch { /* the browser went away: the code is still good */ }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Query(Dictionary<string, string> args)
        {
            var sb = new StringBuilder();
            foreach (var kv in args)
                sb.Append(sb.Length > 0 ? "&" : "").Append(kv.Key).Append('=').Append(Uri.EscapeDataString(kv.Value));
            return sb.ToString();
        }

        static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

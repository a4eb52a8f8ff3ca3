using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FentaLix
{
    /// <summary>
    /// Which lane the agent's model calls take, and their credentials:
    /// <list type="bullet">
    /// <item>gateway — when MELBELIX_GATEWAY_URL is set: the Drariza gateway's /v1/turn with the Google ID
    /// token (<see cref="GoogleAuth"/>); the gateway holds the Anthropic key.</item>
    /// <item>api — the Anthropic Messages API directly with the user's key (ANTHROPIC_API_KEY).</item>
    /// <item>subscription — the Messages API with the token the <c>claude</c> command line stores when the
    /// user signs in there (.credentials.json in its config folder).</item>
    /// </list>
    /// The direct lanes are chosen by MELBELIX_LLM_PROVIDER, else by the palette's choice kept in HKCU
    /// (<see cref="SetProvider"/>), else api when a key is set and subscription when not.
    /// </summary>
    internal static class LlmAuth
    {
        const string AnthropicVersion = "2023-06-01";
        // A subscription token this close to its expiry is read again before a request.
        static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

        static readonly object gate = new object();
        static string subscriptionToken;
        static DateTime subscriptionExpiresUtc;

        internal static string GatewayUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("MELBELIX_GATEWAY_URL");
                return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
            }
        }

        internal static bool UseGateway => GatewayUrl != null;

        internal static bool UseSubscription => !UseGateway && DirectProvider == "subscription";

        internal static string ProviderName => UseGateway ? "gateway" : DirectProvider;

        static string ApiKey
        {
            get
            {
                string key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
                return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
            }
        }

        /// <summary>"api" or "subscription": the env var, else the stored choice, else api when a key is set.</summary>
        static string DirectProvider
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("MELBELIX_LLM_PROVIDER");
                if (!string.IsNullOrWhiteSpace(env))
                    return string.Equals(env.Trim(), "subscription", StringComparison.OrdinalIgnoreCase) ? "subscription" : "api";
                try
                {
                    using Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\FentaLix");
                    if (k?.GetValue("LlmProvider") is string reg && reg.Length > 0)
                        return reg == "subscription" ? "subscription" : "api";
                }
                catch { /* no registry: the default below */ }
                return ApiKey != null ? "api" : "subscription";
            }
        }

        /// <summary>The palette's provider choice, kept in HKCU like the mode (the env var still wins).</summary>
        internal static void SetProvider(string provider)
        {
            try
            {
                using Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FentaLix");
                k.SetValue("LlmProvider", provider == "subscription" ? "subscription" : "api");
            }
            catch { /* not kept: the choice lasts only while nothing else decides */ }
        }

        internal static bool CredentialsAvailable(out string why)
        {
            why = string.Empty;
            if (UseGateway)
            {
                if (!GoogleAuth.Configured(out why)) return false;
                if (GoogleAuth.SignedIn) return true;
                why = "not signed in to the Drariza gateway — click the account chip in the palette header to sign in with Google";
                return false;
            }
            if (!UseSubscription)
            {
                if (ApiKey != null) return true;
                why = "no Anthropic API key — set ANTHROPIC_API_KEY, or choose the subscription provider (the `claude` sign-in)";
                return false;
            }
            lock (gate) ReadSubscriptionToken(false);
            if (subscriptionToken == null)
            {
                why = "no Claude subscription sign-in found (" + CredentialsFile + ") — run `claude` once to sign in, or set MELBELIX_LLM_PROVIDER=api";
                return false;
            }
            if (subscriptionExpiresUtc <= DateTime.UtcNow)
            {
                why = "the Claude subscription token expired — run `claude` once to refresh it, or set MELBELIX_LLM_PROVIDER=api";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The subscription lane's token is refreshed by the <c>claude</c> command line, which owns the
        /// sign-in and rewrites its credentials file whenever it renews the token. Near expiry (or when
        /// forced, after a rejection) the file is read again to pick up that newer token. The other lanes
        /// have nothing to refresh here: the gateway's ID token is GoogleAuth's.
        /// </summary>
        internal static Task EnsureFreshTokenAsync(bool force)
        {
            if (UseSubscription)
                lock (gate)
                    if (force || subscriptionToken == null || subscriptionExpiresUtc - DateTime.UtcNow < RefreshMargin)
                        ReadSubscriptionToken(true);
            return Task.FromResult(0);
        }

        /// <summary>Drops the cached subscription token, so the next refresh cannot hand it back.</summary>
        internal static void InvalidateSubscriptionToken()
        {
            lock (gate) { subscriptionToken = null; subscriptionExpiresUtc = DateTime.MinValue; }
        }

        /// <summary>The direct lanes' headers: the key (api) or the bearer token (subscription), the API version
        /// and the beta features the request uses.</summary>
        internal static void ApplyAuth(HttpRequestMessage request, string beta)
        {
            if (UseSubscription)
            {
                string token;
                lock (gate) { ReadSubscriptionToken(false); token = subscriptionToken; }
                if (token != null)
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            else if (ApiKey != null)
                request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Add("anthropic-version", AnthropicVersion);
            if (!string.IsNullOrEmpty(beta)) request.Headers.Add("anthropic-beta", beta);
        }

        /// <summary>
        /// The direct lanes' last body field: an opaque id of this machine's user (metadata.user_id), so the
        /// requests of one user can be told apart; through the gateway the account does that.
        /// </summary>
        internal static void FinalizeBody(JsonObject body)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                body["metadata"] = new JsonObject { ["user_id"] = "fentalix-" + BitConverter.ToString(h, 0, 12).Replace("-", "").ToLowerInvariant() };
            }
        }

        /// <summary>The <c>claude</c> command line's credentials file: in CLAUDE_CONFIG_DIR when set, else ~/.claude.</summary>
        static string CredentialsFile
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
                return Path.Combine(dir, ".credentials.json");
            }
        }

        /// <summary>Reads the stored token (claudeAiOauth.accessToken, expiresAt in ms) unless one is cached.</summary>
        static void ReadSubscriptionToken(bool reread)
        {
            if (subscriptionToken != null && !reread) return;
            subscriptionToken = null;
            subscriptionExpiresUtc = DateTime.MinValue;
            try
            {
                if (!File.Exists(CredentialsFile)) return;
                var oauth = (JsonNode.Parse(File.ReadAllText(CredentialsFile)) as JsonObject)?["claudeAiOauth"] as JsonObject;
                string token = oauth?["accessToken"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(token)) return;
                long expiresMs = oauth["expiresAt"]?.GetValue<long>() ?? 0;
                subscriptionToken = token;
                // A token stored without an expiry is taken as valid until a request is rejected.
                subscriptionExpiresUtc = expiresMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).UtcDateTime : DateTime.MaxValue;
            }
            catch { /* unreadable: as if nobody signed in */ }
        }
    }
}

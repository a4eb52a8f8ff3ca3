/*
 * AutoCAD commands for the AI palette, the admin dashboard and add-in updates. CCAGENT reports
 * provider, model and credential status, then opens the palette. CCADMIN needs interactive gateway
 * mode; on a background task it signs in with Google if needed, posts the ID token to the gateway
 * to mint a one-time code, then opens the enter URL. CCUPDATE runs the download and install on a
 * background task, queuing progress lines that are written only once it finishes or fails.
 */
using System;
using Exception = System.Exception;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System.Text.Json;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix {
    /// <summary>AI entry points: CCAGENT (palette), CCADMIN (web dashboard), CCUPDATE.</summary>
    public class AgentCommands {
        [CommandMethod("CCAGENT")]
        public void CcAgent() {
            var ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
            // The palette opens even without credentials; the reason is printed only when the
            // check fails.
            var ok = LlmAuth.CredentialsAvailable(out var why);
            ed?.WriteMessage("\nDrariza AI — provider " + LlmAuth.ProviderName + ", model " + LlmClient.Model +
                             (ok ? "" : "\n  credentials: " + why));
            AgentPalette.Show();
        }

        /// <summary>
        /// Signs the user in with Google if needed and opens the admin dashboard
        /// already signed in: mints a one-time session code on the gateway, then opens
        /// /admin/enter?code=... in the browser — no second sign-in screen.
        /// </summary>
        [CommandMethod("CCADMIN")]
        public void CcAdmin() {
            var ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
            if (MelbelixApp.Headless) { ed?.WriteMessage("\nerror: CCADMIN needs interactive AutoCAD (it opens a browser)."); return; }
            if (!LlmAuth.UseGateway) {
                ed?.WriteMessage("\nerror: CCADMIN needs gateway mode — set MELBELIX_GATEWAY_URL (the admin dashboard " +
                                 "lives on the gateway, not the direct Anthropic path).");
                return;
            }
            ed?.WriteMessage("\nSigning in to the admin dashboard...");
            try {
                // The command thread blocks until sign-in and minting complete; GetResult rethrows
                // the original exception, which the catch prints.
                var url = Task.Run(async () => {
                    if (!GoogleAuth.SignedIn) await GoogleAuth.SignInAsync();
                    string id = await GoogleAuth.GetIdTokenAsync(false);
                    return await MintEnterUrlAsync(LlmAuth.GatewayUrl, id);
                }).GetAwaiter().GetResult();
                GoogleAuth.OpenInBrowser(url);
                ed?.WriteMessage("\nOK: opened the admin dashboard in your browser.");
            } catch (Exception ex) { ed?.WriteMessage("\nerror: " + ex.Message); }
        }

        static async Task<string> MintEnterUrlAsync(string gatewayUrl, string idToken) {
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, gatewayUrl + "/admin/session/mint");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            using var resp = await http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            // A non-success status throws with the numeric code and the raw body, e.g. "gateway
            // 401: ...".
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(
                $"gateway {(int)resp.StatusCode}: {json}");
            // The body must be a JSON object with a string "code"; any other shape yields null and
            // the next line throws.
            var code = (System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject)?["code"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("gateway returned no admin session code");
            // The code is URL-escaped before being put in the query string.
            return gatewayUrl + "/admin/enter?code=" + Uri.EscapeDataString(code);
        }

        /// <summary>Checks the gateway for a newer add-in build and downloads and installs it.</summary>
        [CommandMethod("CCUPDATE")]
        public void CcUpdate() {
            var ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
            if (MelbelixApp.Headless) { ed?.WriteMessage("\nerror: CCUPDATE needs interactive AutoCAD."); return; }
            ed?.WriteMessage("\nDrariza v" + UpdateChecker.CurrentVersion + " — checking the gateway for updates...");
            // The installer may report progress from background threads, hence a concurrent queue;
            // lines are written to the editor only from this command thread.
            var steps = new ConcurrentQueue<string>();
            try {
                var result = Task.Run(() => UpdateChecker.DownloadAndInstallAsync(steps.Enqueue)).GetAwaiter().GetResult();
                while (steps.TryDequeue(out var s)) ed?.WriteMessage("\n  " + s);
                ed?.WriteMessage("\n" + result);
            } catch (Exception ex) {
                while (steps.TryDequeue(out var s)) ed?.WriteMessage("\n  " + s);
                ed?.WriteMessage("\nerror: " + ex.Message);
            }
        }
    }
}

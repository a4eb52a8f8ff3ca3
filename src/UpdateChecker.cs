using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FentaLix
{
    /// <summary>
    /// The gateway's self-serve update channel, client side. The running assembly's version is the
    /// CURRENT version; the gateway's /v1/update/latest announces the published one.
    ///
    /// Install is download → verify sha256 → extract → swap the INSTALLED *.bundle folder:
    /// files still in use are renamed aside to *.ccold, the fresh tree lands beside them, and
    /// AutoCAD loads it on next start. A dev NETLOAD build (no *.bundle ancestor) is refused.
    /// </summary>
    internal static class UpdateChecker
    {
        internal sealed class LatestInfo
        {
            public long Size;
            public string Version = "";
            public string Sha256 = "";
        }

        /// <summary>
        /// Falls back to "0.0" when the assembly has no version, so any published version counts as
        /// newer.
        /// </summary>
        internal static string CurrentVersion =>
            (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0)).ToString();

        /// <summary>True if <paramref name="candidate"/> is strictly newer than <paramref name="current"/> —
        /// both dotted-numeric (2.6.13.0 style); missing parts count as 0, junk as not-newer.</summary>
        internal static bool IsNewer(string candidate, string current)
        {
            if (!Version.TryParse(Pad(candidate), out Version c) ||
                !Version.TryParse(Pad(current), out Version k))
                return false;
            return c > k;
        }

        private static string Pad(string s)
        {
            s = (s ?? "").Trim().TrimStart('v', 'V');           // tolerate a "v1.2.3" tag
            int dots = 0; foreach (char ch in s) if (ch == '.') dots++;
            while (dots < 3) { s += ".0"; dots++; }             // Version.TryParse wants 4 parts
            return s;
        }

        /// <summary>'.../DrarizaCore.bundle/Contents/Core.dll' -> the *.bundle folder, or null.</summary>
        internal static string BundleRootFrom(string assemblyPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(assemblyPath);
                while (dir != null)
                {
                    // The nearest *.bundle ancestor wins, starting from the assembly's own folder.
                    if (Path.GetFileName(dir).EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                        return dir;
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch { }
            return null;
        }

        /// <summary>/v1/update/latest's published version, size and sha256, or null when nothing is published.</summary>
        internal static async Task<LatestInfo> FetchLatestAsync()
        {
            if (LlmAuth.GatewayUrl == null) throw new InvalidOperationException(
                "updates come from the Drariza gateway — set MELBELIX_GATEWAY_URL (installed builds have it; direct-Anthropic dev builds update via git pull + build)");
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                string json = await http.GetStringAsync($"{LlmAuth.GatewayUrl}/v1/update/latest");
                JsonObject o = JsonNode.Parse(json) as JsonObject;
                // A non-object reply, or a missing or empty version, means nothing is published; a
                // version of the wrong JSON type throws.
                string version = o?["version"]?.GetValue<string>() ?? "";
                if (version.Length == 0) return null;
                return new LatestInfo
                {
                    Version = version,
                    Size    = o?["size"]?.GetValue<long>() ?? 0,
                    Sha256  = o?["sha256"]?.GetValue<string>() ?? "",
                };
            }
        }

        /// <summary>Download + verify + install. Returns a human result message; throws
        /// with a human explanation on any failure.</summary>
        internal static async Task<string> DownloadAndInstallAsync(Action<string> note)
        {
            string bundle = BundleRootFrom(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (bundle == null)
                throw new InvalidOperationException(
                    "this is a dev NETLOAD build (not the installed bundle) — update it with git pull + dotnet build, or install the bundle once with deploy\\Core.ps1");

            LatestInfo latest = await FetchLatestAsync();
            if (latest == null)
                return "no update is published on the gateway yet — you are on v" + CurrentVersion;
            if (!IsNewer(latest.Version, CurrentVersion))
                return $"already up to date (installed v{CurrentVersion}, published v{latest.Version})";
            // A missing hash is refused rather than skipped, so nothing unverified is ever
            // installed.
            if (string.IsNullOrWhiteSpace(latest.Sha256))
                throw new InvalidOperationException(
                    $"the gateway published v{latest.Version} without a sha256 — it cannot be verified, so nothing was installed; republish it with its sha256");

            string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "FentaLix", "updates");
            Directory.CreateDirectory(work);
            // File.Create overwrites a partial download of the same version left by an earlier
            // run.
            string zip = Path.Combine(work, $"DrarizaCore-{latest.Version}.zip");

            // 1) DOWNLOAD
            note($"downloading v{latest.Version}" + (latest.Size > 0 ? $" ({latest.Size / 1048576.0:0.0} MB)…" : "…"));
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (Stream src = await http.GetStreamAsync($"{LlmAuth.GatewayUrl}/v1/update/download"))
            using (FileStream dst = File.Create(zip))
                await src.CopyToAsync(dst);

            // 2) VERIFY against the server-announced sha256 (a tampered or truncated transfer is
            //    rejected before anything is touched)
            {
                string actual;
                using (FileStream fs = File.OpenRead(zip))
                using (SHA256 h = SHA256.Create())
                    actual = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                // Both sides compare as hex case-insensitively after trimming, so an upper-case or
                // padded announced hash still matches.
                if (!string.Equals(actual, latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(zip); } catch { }
                    throw new InvalidOperationException(
                        "the downloaded update failed its sha256 check (corrupted or tampered transfer) — nothing was installed; try again");
                }
            }

            // 3) EXTRACT to a staging dir, locate the bundle inside it
            note($"installing into {bundle}…");
            string stage = Path.Combine(work, "extract-" + latest.Version);
            // ExtractToDirectory refuses to overwrite existing files, so a stage left by an
            // earlier attempt at the same version has to go first.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(zip, stage);
            // Only a top-level DrarizaCore.bundle folder counts; a zip holding the bundle's
            // contents directly is refused.
            string fresh = Directory.Exists(Path.Combine(stage, "DrarizaCore.bundle"))
                ? Path.Combine(stage, "DrarizaCore.bundle")
                : null;
            if (fresh == null)
                throw new InvalidOperationException(
                    "the published zip has no DrarizaCore.bundle inside — publish the zip that deploy\\make-bundle.ps1 produces");

            // 4) SWAP THE TREE in place. Never delete a DLL that is loaded — Windows locks a loaded
            // module, so a delete throws. Instead: move the installed copy aside (*.ccold — the
            // running assembly keeps its own lock), then lay the fresh file down. Files nothing is
            // running from simply go. Sweep the leftovers at every load — once the old session
            // ends they delete cleanly.
            SweepOld(bundle);
            // SweepOld runs first so asides from earlier sessions, now unlocked, are cleared
            // before new ones are made.
            SwapTree(fresh, bundle);
            // Only the stage is cleaned up; the verified zip stays in the work folder.
            try { Directory.Delete(stage, true); } catch { }

            return $"update v{latest.Version} installed — RESTART AutoCAD to load it (this session keeps running v" +
                   $"{CurrentVersion}; nothing else to do)";
        }

        /// <summary>Mirror <paramref name="src"/> over <paramref name="dest"/> without deleting
        /// anything a live process might have locked: each existing destination file is renamed
        /// aside (locked files rename fine) before the fresh one is copied in.</summary>
        private static void SwapTree(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            // Every non-.ccold file goes, including files the new tree no longer ships; subfolders
            // absent from src are left as they are.
            foreach (string f in Directory.GetFiles(dest))
            {
                // Leftovers from earlier updates are never renamed again; SweepOld owns them.
                if (f.EndsWith(".ccold", StringComparison.OrdinalIgnoreCase)) continue;
                // The delete is tried first and the rename only on failure, so files nothing holds
                // open leave no residue; any delete failure, not only a lock, falls through to the
                // rename.
                try { File.Delete(f); }                       // not in use: drop outright
                catch
                { File.Move(f, f + "." + DateTime.UtcNow.Ticks + ".ccold"); }   // loaded: rename aside
            }
            foreach (string f in Directory.GetFiles(src))
            {
                string to = Path.Combine(dest, Path.GetFileName(f));
                File.Copy(f, to, true);
            }
            foreach (string sub in Directory.GetDirectories(src))
                SwapTree(sub, Path.Combine(dest, Path.GetFileName(sub)));
        }

        /// <summary>Remove <c>*.ccold</c> leftovers from past updates. Called at every plugin load;
        /// after the session that moved a file aside has ended, the file is no longer locked and the
        /// delete succeeds.</summary>
        internal static void SweepOld(string bundle)
        {
            try
            {
                foreach (string old in Directory.GetFiles(bundle, "*.ccold", SearchOption.AllDirectories))
                    try { File.Delete(old); } catch { }
            }
            catch { }
        }

        /// <summary>Where the running Core was loaded from — for the command's "installed at" echo.</summary>
        internal static string InstalledBundle() => BundleRootFrom(
            System.Reflection.Assembly.GetExecutingAssembly().Location);
    }
}

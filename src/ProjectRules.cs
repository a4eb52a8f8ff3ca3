using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace FentaLix
{
    internal static class ProjectRules
    {
        public const string FileName = ".carsonrules";
        // Hard cap so an accidentally huge file cannot blow the turn's token budget.
        private const int MaxChars = 4000;

        // Cache keyed on (path, last-write ticks): the block is rebuilt only
        // when the user saves the file, so the system prompt stays
        // byte-stable — cacheable — for the rest of the session.
        private static string cachedPath = "";
        private static long cachedTicks = -1;
        private static string cachedBlock = "";

        // A starter template written by CCRULES when no file exists; every line
        // is an example the user is expected to edit or delete.
        internal const string Template =
            "# .carsonrules — project conventions the Drariza AI follows on every request.\n" +
            "# Plain text; keep it short and concrete. Delete what does not apply.\n\n" +
            "Units: millimetres.\n\n" +
            "Layers:\n" +
            "- external walls on EXT-WALLS, internal walls on INT-WALLS\n" +
            "- annotations on A-ANNO, dimensions on A-DIMS, hatches on A-HATCH\n" +
            "- structural grid on AXIS\n\n" +
            "Defaults:\n" +
            "- external wall width 200, internal wall width 150\n" +
            "- door width 900 (toilet 750), window width 1200\n" +
            "- floor-to-floor height 3000, stair width 1000\n\n" +
            "Naming:\n" +
            "- rooms get short names (Living, Bedroom, Kitchen, Toilet)\n" +
            "- levels are named Ground, Level 1, Level 2, Terrace\n\n" +
            "Habits:\n" +
            "- columns are drawn with solid poché\n" +
            "- grids use the real column positions, never assumed spacing\n" +
            "- always tag room areas after creating rooms";

        /// <summary>The "PROJECT RULES" system-prompt block for the host drawing
        /// (its folder's .carsonrules), or ("" if absent) — cached; rebuilt
        /// only when the file changes on disk, so injection is byte-stable.</summary>
        internal static string SystemBlock()
        {
            string path = RulesPath();
            // A missing file also resets the cache, so a rules file created later is read fresh
            // even if its timestamp matches an old entry.
            if (path == null || !File.Exists(path)) { cachedPath = ""; cachedTicks = -1; return cachedBlock = ""; }

            // An unreadable timestamp yields 0, which still differs from the -1 reset value, so
            // the first read after a reset always rebuilds.
            long ticks = SafeTicks(path);
            // Path comparison ignores case because Windows paths are case-insensitive; switching
            // drawings changes the path and forces a rebuild.
            if (string.Equals(path, cachedPath, StringComparison.OrdinalIgnoreCase) && ticks == cachedTicks)
                return cachedBlock;

            string content;
            try { content = File.ReadAllText(path).Trim(); }
            catch { return cachedBlock; } // keep the previous block on a transient read failure

            // Truncation applies after trimming, so the 4000-char cap counts content only; the
            // appended notice makes the final block slightly longer.
            if (content.Length > MaxChars)
                content = content.Substring(0, MaxChars) + "\n… (rules truncated at " + MaxChars + " chars)";

            cachedPath = path;
            cachedTicks = ticks;
            // An existing but blank file yields "" exactly as an absent one does, yet its path and
            // ticks are cached so it is not reread every turn.
            string block = content.Length == 0
                ? ""
                : "\n\nPROJECT RULES (.carsonrules — this project's conventions; follow them in every " +
                  "action and answer, they override generic defaults):\n" + content;
            cachedBlock = block;
            return block;
        }

        /// <summary>The host drawing's .carsonrules path, or null when there is no
        /// host drawing (save it first) or the AutoCAD services are
        /// unreachable (tests).</summary>
        internal static string RulesPath()
        {
            try
            {
                // MdiActiveDocument is null when no drawing is open; any exception from the
                // AutoCAD services is turned into null below.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string dir = doc == null ? null : ProjectModel.ProjectDir(doc.Database);
                return dir == null ? null : Path.Combine(dir, FileName);
            }
            catch { return null; } // DocumentManager unset (unit-test host)
        }

        private static long SafeTicks(string f)
        {
            try { return File.GetLastWriteTimeUtc(f).Ticks; }
            catch { return 0; }
        }
    }

    /// <summary>CCRULES — create/edit the folder .carsonrules project-conventions
    /// file (injected into every AI turn as a cacheable system block).</summary>
    public class RulesCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("CCRULES")]
        public void CcRules()
        {
            // Unlike RulesPath, this dereferences MdiActiveDocument directly, so it relies on a
            // command always running inside an active document.
            Autodesk.AutoCAD.EditorInput.Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            string path = ProjectRules.RulesPath();
            if (path == null)
            { ed.WriteMessage("\nSave the drawing first — the rules file lives next to the host DWG."); return; }

            // An existing file is never overwritten; the template is written only on first use.
            if (!System.IO.File.Exists(path))
            {
                try { System.IO.File.WriteAllText(path, ProjectRules.Template); ed.WriteMessage("\nCreated " + path + " with a starter template."); }
                catch (System.Exception ex) { ed.WriteMessage("\nCould not create the rules file: " + ex.Message); return; }
            }
            // Open it in Notepad.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                  // The change takes effect on the next message because SystemBlock sees the new
                  // last-write time.
                  ed.WriteMessage("\n.carsonrules opened — it is injected into every AI turn (changes apply on the next message)."); }
            catch (System.Exception ex) { ed.WriteMessage("\nRules file at " + path + " (could not open an editor: " + ex.Message + ")"); }
        }
    }
}

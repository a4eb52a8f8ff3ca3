/*
 * Registers the CCEVAL command. It runs EvalHarness once, echoes each result line and a pass/fail
 * summary to the active document's command line, then writes the same text to a file in the temp
 * folder.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    public class EvalCommands
    {
        /// <summary>CCEVAL runs the grading harness inside AutoCAD — results to
        /// the command line and to %TEMP%\cceval-results.txt.</summary>
        [CommandMethod("CCEVAL")]
        public void CcEval()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var r = EvalHarness.Run();
            foreach (string line in r.Lines)
            {
                ed.WriteMessage("\n" + line);
            }
            int total = r.Pass + r.Fail;
            // Skips count groups rather than cases, so they stay out of the total. For example,
            // Pass 7, Fail 0, Skip 1 prints PASS 7/7 (1 group(s) skipped).
            string summary = r.Fail == 0
                ? "CCEVAL RESULT: PASS " + r.Pass + "/" + total
                  + (r.Skip > 0 ? " (" + r.Skip + " group(s) skipped)" : "")
                : "CCEVAL RESULT: FAIL " + r.Fail + " of " + total;
            ed.WriteMessage("\n" + summary + "\n");
            // A failed file write is swallowed, so the command still ends normally after the
            // summary is shown.
            try
            {
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "cceval-results.txt"),
                    string.Join("\r\n", r.Lines) + "\r\n" + summary + "\r\n");
            }
            catch
            {
            }
        }
    }
}

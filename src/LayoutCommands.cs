/*
 * Runs the CCLAYOUTTEST command, which solves the built-in 2BHK sample brief at a chosen base
 * point and stages the result as the current ingest candidate. Types are registered and presets
 * are imported and reloaded first. The solved plan is then converted to candidates, stored on
 * IngestSession, drawn as an overlay and listed in the editor.
 */
using System;
using Exception = System.Exception;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// Command surface for the layout generator.
    /// CCLAYOUTTEST exercises the solver on a canned brief.
    /// </summary>
    public class LayoutCommands
    {
        /// <summary>CCLAYOUTTEST — solve the canned 2BHK and show the result as a staged candidate.</summary>
        [CommandMethod("CCLAYOUTTEST")]
        public void CcLayoutTest()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            var basePoint = new Point3d(0, 0, 0);
            // Headless runs skip the prompt and keep the origin. Pressing Enter returns None and
            // also keeps the origin, while cancel or any other status ends the command before
            // solving.
            if (!MelbelixApp.Headless)
            {
                var pr = ed.GetPoint(
                    "\nBase point for the generated 2BHK (Enter = origin): ");
                if (pr.Status == PromptStatus.OK) basePoint = pr.Value;
                else if (pr.Status != PromptStatus.None) return;
            }

            try
            {
                MelbelixTypes.RegisterAll();
                string imported = PresetLibrary.AutoImport(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                if (imported.Length > 0) ed.WriteMessage("\n" + imported);
                // Reload failures are swallowed, so the sample still solves without refreshed
                // presets.
                try { Txn.Run(PresetStore.ReloadInto); } catch { }

                var brief = LayoutSample.Brief2Bhk();
                // Only X and Y of the base point offset the plan, and Z is dropped.
                var plan = LayoutSample.Solve(brief, basePoint.X, basePoint.Y);
                var model = LayoutSolver.ToCandidates(
                    plan, "generated layout — sample 2BHK (CCLAYOUTTEST)");
                IngestSession.Current = model;
                IngestOverlay.Show(model, -1);
                ed.WriteMessage("\n" + model.Listing() + "\n");
            }
            catch (Exception ex)
            {
                // Any failure from registration through listing ends the command with just its
                // message shown.
                ed.WriteMessage("\n" + ex.Message + "\n");
            }
        }
    }
}

/*
 * Registers the CCLSP command. It asks for a floor, resolves it with LspEditor.ResolveFloor,
 * exports that floor's region file through LspEditor.ExportFor, and prints the returned block
 * index followed by the file path. Any exception from resolving or exporting is printed as its
 * message rather than escaping the command.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Aud = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using Ed = Autodesk.AutoCAD.EditorInput;
using Rtm = Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;

namespace FentaLix
{
    public class LspCommands
    {
        [CommandMethod("CCLSP")]
        public void CcLsp()
        {
            Ed.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptResult pr = ed.GetString(new Ed.PromptStringOptions("\nFloor to export (ground / L1 / name; Enter = active floor or host): ") { AllowSpaces = true });
            // Cancel or Esc ends the command. A bare Enter (None) goes on with an empty floor
            // name, which ResolveFloor turns into the active floor or the host.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
            string floor = pr.Status == PromptStatus.OK ? (pr.StringResult ?? "").Trim() : "";
            try
            {
                var res = LspEditor.ResolveFloor(floor);
                FloorTarget target = res.Item1; string absDwg = res.Item2;
                LspDoc doc = LspEditor.ExportFor(target, absDwg);
                ed.WriteMessage("\n" + doc.Index());
                ed.WriteMessage("\nWritten to " + doc.LspPath);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n" + ex.Message); }
        }
    }
}

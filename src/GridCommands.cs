/*
 * The CCGRID command asks for an origin, two line counts and two spacings, then draws an evenly
 * spaced grid through GridBuilder inside a single Txn.Run call. Each prompt helper returns false
 * when the user cancels, and the command ends at the first false. Because the transaction only
 * starts after every answer is in, a cancelled command draws nothing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    public class GridCommands
    {
        [CommandMethod("CCGRID")]
        public void CcGrid()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            var originRes = ed.GetPoint(new PromptPointOptions("\nGrid origin <0,0>: ") { AllowNone = true });
            // Enter with no point gives None, which falls back to the world origin; a cancel or
            // any other status ends the command.
            if (originRes.Status != PromptStatus.OK && originRes.Status != PromptStatus.None) return;
            Point3d origin = originRes.Status == PromptStatus.OK ? originRes.Value : Point3d.Origin;

            if (!TryGetInt(ed, "\nNumber of vertical grid lines", 4, out int cols)) return;
            if (!TryGetDouble(ed, "\nColumn spacing (X)", 3000.0, out double colSp)) return;
            if (!TryGetInt(ed, "\nNumber of horizontal grid lines", 4, out int rows)) return;
            if (!TryGetDouble(ed, "\nRow spacing (Y)", 3000.0, out double rowSp)) return;

            Txn.Run((tr, db) =>
            {
                GridBuilder.Draw(tr, db, origin, cols, colSp, rows, rowSp, Config.GridBubbleSize);
            });
            ed.WriteMessage($"\nGrid drawn: {cols} x {rows} lines on the {GridBuilder.AxisLayer} layer.");
        }

        private static bool TryGetInt(Editor ed, string msg, int def, out int value)
        {
            // AllowZero false and LowerLimit 1 keep the count at one or more, and with
            // UseDefaultValue an empty Enter returns the default, for example 4 lines.
            var opts = new PromptIntegerOptions($"{msg} <{def}>: ") { DefaultValue = def, UseDefaultValue = true, AllowNegative = false, AllowZero = false, LowerLimit = 1 };
            var res = ed.GetInteger(opts);
            // The out value has to be assigned even on a cancel, so callers use it only when the
            // method returns true.
            value = res.Value;
            return res.Status == PromptStatus.OK;
        }

        private static bool TryGetDouble(Editor ed, string msg, double def, out double value)
        {
            // The 0.# format drops a zero fraction, so a default of 3000.0 shows as <3000> in the
            // prompt.
            var opts = new PromptDoubleOptions($"{msg} <{def:0.#}>: ") { DefaultValue = def, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
            var res = ed.GetDouble(opts);
            value = res.Value;
            return res.Status == PromptStatus.OK;
        }
    }
}

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// Commands that act on the whole drawing's layers. Nothing in this class
    /// is project-specific.
    /// </summary>
    public class LayerCommands
    {
        /// <summary>
        /// Force every existing standard layer to the Drariza palette — colors AND linetypes.
        /// Lock states are left alone. Safe to re-run.
        /// </summary>
        [CommandMethod("CCLAYERSYNC")]
        public void CcLayerSync()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            int n = 0;
            // The count is captured from the callback, so it is read only after Txn.Run returns.
            Txn.Run((tr, db) => n = LayerStandards.SyncColors(tr, db));

            // The count reflects existing standard layers only; layers that were missing are not
            // created by this command.
            ed.WriteMessage($"\n{n} standard layer(s) re-synced to the Drariza palette " +
                            "(colors + linetypes; lock states untouched).\n");
        }
    }
}

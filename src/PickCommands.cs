using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// The palette's +POINT, +RECT and +SELECTION buttons: the user picks in the drawing and the pick
    /// goes into the chat input as text the agent takes as authoritative (its prompt names these forms):
    /// "(x,y)", "rectangle (x1,y1) to (x2,y2)", "selected N entity(ies): kind handle H @(x,y), …".
    /// </summary>
    public class PickCommands
    {
        [CommandMethod("CCPICKPT")]
        public void CcPickPt()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            var r = ed.GetPoint("\nPick a point for the chat: ");
            if (r.Status != PromptStatus.OK) return;
            Send(ed, $"({r.Value.X:0},{r.Value.Y:0})");
        }

        [CommandMethod("CCPICKRECT")]
        public void CcPickRect()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            var a = ed.GetPoint("\nFirst corner for the chat: ");
            if (a.Status != PromptStatus.OK) return;
            var b = ed.GetCorner("\nOpposite corner: ", a.Value);
            if (b.Status != PromptStatus.OK) return;
            Send(ed, $"rectangle ({System.Math.Min(a.Value.X, b.Value.X):0},{System.Math.Min(a.Value.Y, b.Value.Y):0}) to " +
                     $"({System.Math.Max(a.Value.X, b.Value.X):0},{System.Math.Max(a.Value.Y, b.Value.Y):0})");
        }

        [CommandMethod("CCPICKSEL")]
        public void CcPickSel()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            var r = ed.GetSelection();
            if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return;
            var ids = r.Value.GetObjectIds();
            var parts = Txn.Run((tr, db) => ids.Select(id => Describe((Entity)tr.GetObject(id, OpenMode.ForRead))).ToList());
            Send(ed, $"selected {parts.Count} entity(ies): " + string.Join(", ", parts));
        }

        private static void Send(Editor ed, string text)
        {
            AgentPalette.PushPick(text);
            ed.WriteMessage("\nTo the chat: " + text);
        }

        /// <summary>"kind handle H @(x,y)": the Drariza kind when the entity is ours, else its own type.</summary>
        private static string Describe(Entity e)
        {
            string marker = WallXData.Marker(e);
            string kind = marker == null ? e.GetType().Name.ToLowerInvariant()
                : Kinds.TryGetValue(marker, out string k) ? k : marker.ToLowerInvariant();
            if (marker == WallXData.SymMarker && WallXData.TryReadOpening(e, out var rec, out _)) kind = rec.Family;
            Point3d at;
            try { var x = e.GeometricExtents; at = x.MinPoint + (x.MaxPoint - x.MinPoint) / 2; }
            catch { at = Point3d.Origin; }
            return $"{kind} handle {e.Handle} @({at.X:0},{at.Y:0})";
        }

        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            [WallXData.AxisMarker] = "wall", [WallXData.FaceMarker] = "wall face", [WallXData.ColMarker] = "column",
            [WallXData.SymMarker] = "opening", [WallXData.StairMarker] = "stair", [WallXData.CompMarker] = "component",
            [WallXData.RoomMarker] = "room", [WallXData.RoomTagMarker] = "room tag",
        };
    }
}

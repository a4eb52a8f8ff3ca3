/*
 * Three commands prompt for points and text and pass them to Annotation and Schedules inside
 * Txn.Run. CCDIM takes two extension points and a line location and refuses coincident points.
 * CCTAG takes a point, text and an optional landing. CCSCHED places the schedules at a picked
 * point or, on Enter, refreshes the ones already placed, then starts watching the drawing. A
 * cancelled prompt ends any of them with no change.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// Dimensions, tags and schedules from the command line: the prompts of the agent's
    /// add_dimension and add_tag tools, and the schedule stack, on the same engines.
    /// </summary>
    public class AnnotationCommands
    {
        [CommandMethod("CCDIM")]
        public void CcDim()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            var a = ed.GetPoint("\nFirst extension line origin: ");
            if (a.Status != PromptStatus.OK) return;
            var b = ed.GetPoint(new PromptPointOptions("\nSecond extension line origin: ") { BasePoint = a.Value, UseBasePoint = true });
            if (b.Status != PromptStatus.OK) return;
            // An aligned dimension needs a direction, so the points may not coincide.
            if (a.Value.DistanceTo(b.Value) < 1.0) { ed.WriteMessage("\nThe two extension points coincide."); return; }
            var loc = ed.GetPoint(new PromptPointOptions("\nDimension line location: ") { BasePoint = b.Value, UseBasePoint = true });
            if (loc.Status != PromptStatus.OK) return;
            Txn.Run((tr, db) =>
            {
                // Runs before AddAligned, which copies these drawing variables onto the new
                // dimension as overrides.
                Annotation.ApplyDimVars(db);
                LayerStandards.EnsureLayer(tr, db, "A-DIMS");
                Annotation.AddAligned(tr, db, a.Value, b.Value, loc.Value);
            });
            // The reported length is the straight distance between the picks in drawing units.
            ed.WriteMessage($"\nDimension added: {a.Value.DistanceTo(b.Value):0} mm.");
        }

        [CommandMethod("CCTAG")]
        public void CcTag()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            var pt = ed.GetPoint("\nPoint the tag points at: ");
            if (pt.Status != PromptStatus.OK) return;
            var text = ed.GetString(new PromptStringOptions("\nTag text: ") { AllowSpaces = true });
            if (text.Status != PromptStatus.OK) return;
            if (text.StringResult.Trim().Length == 0) { ed.WriteMessage("\nA tag needs its text."); return; }
            // AllowNone makes Enter return None, which takes the default landing below.
            var land = ed.GetPoint(new PromptPointOptions("\nLeader landing <up and right>: ") { BasePoint = pt.Value, UseBasePoint = true, AllowNone = true });
            if (land.Status != PromptStatus.OK && land.Status != PromptStatus.None) return;
            // The add_tag default: up and right, with the annotation scale, never under 800.
            double leader = Math.Max(15.0 * Config.AnnotationScale, 800);
            // At an annotation scale of 100 the landing sits 1500 up and right; at 50 it would be
            // 750, so 800 is used.
            Point3d at = land.Status == PromptStatus.OK ? land.Value : pt.Value + new Vector3d(leader, leader, 0);
            Txn.Run((tr, db) => Annotation.AddTag(tr, db, pt.Value, at, text.StringResult));
            ed.WriteMessage($"\nTag '{text.StringResult}' added at ({pt.Value.X:0},{pt.Value.Y:0}).");
        }

        [CommandMethod("CCSCHED")]
        public void CcSched()
        {
            var ed = App.DocumentManager.MdiActiveDocument.Editor;
            // Enter without a point gives None, which refreshes instead of placing.
            var at = ed.GetPoint(new PromptPointOptions("\nSchedule position <refresh the placed one>: ") { AllowNone = true });
            if (at.Status == PromptStatus.OK)
            {
                Txn.Run((tr, db) => Schedules.Place(tr, db, at.Value));
                ed.WriteMessage($"\nDoor, window and stair schedules placed at ({at.Value.X:0},{at.Value.Y:0}); they follow the drawing as it changes.");
            }
            else if (at.Status == PromptStatus.None)
            {
                // The refresh and the check share one transaction; the result decides whether
                // watching starts.
                bool placed = Txn.Run((tr, db) => { Schedules.Refresh(tr, db); return Schedules.IsPlaced(tr, db); });
                ed.WriteMessage(placed ? "\nSchedules refreshed." : "\nNo schedule placed — pick a position to place one.");
                if (!placed) return;
            }
            else return;
            // Reached only after placing, or after a refresh when schedules exist.
            Schedules.Watch();
        }
    }
}

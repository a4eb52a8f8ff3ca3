using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// The live summary of the active drawing the agent gets with every message and from
    /// read_drawing: the file, the levels of the building (side-by-side plans are storeys of one
    /// building), the floor files a floor read can open, then the drawing's own contents as the
    /// floor reader sees them (walls with coordinates, rooms, openings, stairs with their
    /// drafting spec, hand-drawn lines, views) and the schedule. The project index is not repeated here:
    /// the palette's retrieval block draws on it.
    /// </summary>
    public static class DrawingSummary
    {
        public static string Build()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null) return "No drawing is open.";
            var db = doc.Database;
            var sb = new StringBuilder();
            // Read only: the transaction ends without a commit, so summarising never marks the
            // drawing changed (some stores open their dictionaries for write).
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                bool saved = ProjectModel.IsSavedDwg(db);
                sb.AppendLine($"ACTIVE DRAWING: {(saved ? Path.GetFileName(db.Filename) : "(not saved yet)")} — units mm, coordinates are host display coordinates");

                var levels = ProjectModel.EffectiveLevels(tr, db, BuildingModel.Load(tr, db));
                if (levels.Count > 0)
                    sb.AppendLine("levels (storeys of ONE building; their plans sit side by side): " + string.Join("; ", levels.Select(l =>
                        $"[{l.Index}] {l.Name} FFL {l.FFL:0} height {l.Height:0}, plan at ({l.PlanOrigin.X:0},{l.PlanOrigin.Y:0})" +
                        (string.IsNullOrEmpty(l.SourceFile) ? " in this drawing" : " in " + l.SourceFile))));
                var floors = FloorReader.All(tr, db).Where(t => t.File.Length > 0).ToList();
                if (floors.Count > 0)
                    sb.AppendLine("floor files (read_drawing floor=<level or name> reads one): " + string.Join(", ", floors.Select(t =>
                        $"[{t.Level}] {t.LevelName} = {t.File} shifted ({t.Shift.X:0},{t.Shift.Y:0})")));

                // The drawing itself, through the floor reader: a local level when there is one.
                var local = levels.FirstOrDefault(l => string.IsNullOrEmpty(l.SourceFile));
                var self = new FloorTarget { Level = local?.Index ?? -1, LevelName = local?.Name ?? "(host drawing)" };
                sb.Append(FloorReader.Read(tr, db, self).Summary(60));

                if (Schedules.IsPlaced(tr, db)) sb.AppendLine("door/window/stair schedule tables are placed (CCSCHED); they refresh as the plan changes.");
            }
            return sb.ToString().TrimEnd();
        }
    }
}

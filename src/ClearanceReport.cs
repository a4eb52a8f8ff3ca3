using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The CLEARANCE / OFFSET check's report — door swings, wall offsets, setbacks and
    /// furniture gaps (mm): its notes, its violations and the points that failed.
    /// </summary>
    internal sealed class ClearanceReport
    {
        public List<string> Violations = new List<string>();
        public List<string> Notes = new List<string>();
        public List<Point3d> FailPoints = new List<Point3d>();
        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine("CLEARANCE / OFFSET CHECK (door swings, wall offsets, setbacks, furniture gaps; mm):");
            foreach (string n in Notes) s.AppendLine("  " + n);
            // An empty Violations list prints "none" rather than an empty heading.
            s.AppendLine(Violations.Count == 0 ? "  violations: none"
                : "  violations:\n" + string.Join("\n", Violations.Select(v => "    " + v)));
            return s.ToString();
        }
    }

    /// <summary>One scored weighting factor: Pts earned out of Max, Aspect = which aspect,
    /// Note = the human-readable reason.</summary>
    internal sealed class ScoreItem
    {
        public double Pts, Max;
        public string Aspect = "", Note = "";
    }

    /// <summary>
    /// A candidate placement — feasible? the weighted score and the per-aspect breakdown.
    /// </summary>
    internal sealed class ScoredPlacement
    {
        public Point3d At;
        public double W, D;
        public bool Feasible;
        public double Total, MaxTotal;
        /// <summary>
        /// A MaxTotal of zero or less gives 0% instead of dividing by zero; Total 45 of MaxTotal 60
        /// gives 75.
        /// </summary>
        public double Percent => MaxTotal <= 0 ? 0 : 100.0 * Total / MaxTotal;
        public string Room = "";
        public List<ScoreItem> Breakdown = new List<ScoreItem>();

        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine($"candidate @({At.X:0},{At.Y:0}) in {(Room.Length > 0 ? "'" + Room + "'" : "no room")}: " +
                         $"score {Percent:0}/100" + (Feasible ? "" : " (NOT FEASIBLE)"));
            foreach (ScoreItem b in Breakdown)
                s.AppendLine($"    {b.Aspect} {b.Pts:0}/{b.Max:0} — {b.Note}");
            return s.ToString();
        }
    }
}

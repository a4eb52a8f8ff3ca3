using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// One critique finding: the aspect judged (grid, daylight, circulation, ...), how bad it
    /// is, the text, and where it sits when the check can point at a spot.
    /// </summary>
    internal sealed class CritiqueFinding
    {
        public string Aspect = "";
        public CritiqueSeverity Severity;
        public string Text = "";
        public Point3d? At;
    }

    /// <summary>
    /// PlanCritique's result for one floor. The verdict, score and fail points follow from
    /// the findings, so they can never disagree with them.
    /// </summary>
    internal sealed class CritiqueReport
    {
        // What one finding costs out of 100: a failure weighs four warnings.
        private const int FailCost = 20, WarnCost = 5;

        public string Floor = "";
        public List<CritiqueFinding> Findings = new List<CritiqueFinding>();

        /// <summary>FAIL when any finding fails; warnings alone still pass.</summary>
        public string Verdict => Findings.Any(f => f.Severity == CritiqueSeverity.Fail) ? "FAIL" : "PASS";

        public int Score => Math.Max(0, 100
            - FailCost * Findings.Count(f => f.Severity == CritiqueSeverity.Fail)
            - WarnCost * Findings.Count(f => f.Severity == CritiqueSeverity.Warn));

        /// <summary>The failing findings that carry a point; whole-plan findings have none.</summary>
        public List<Point3d> FailPoints => Findings
            .Where(f => f.Severity == CritiqueSeverity.Fail && f.At.HasValue)
            .Select(f => f.At.Value).ToList();

        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine($"PLAN CRITIQUE — floor {Floor}: {Verdict} (score {Score}/100)");
            foreach (CritiqueFinding f in Findings.OrderByDescending(x => x.Severity))
                s.AppendLine($"  {f.Severity.ToString().ToUpperInvariant()} [{f.Aspect}] {f.Text}");
            if (Findings.Count == 0) s.AppendLine("  findings: none");
            return s.ToString();
        }
    }
}

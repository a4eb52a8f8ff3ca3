using System.Collections.Generic;

namespace FentaLix
{
    /// <summary>
    /// The brief→program→layout pipeline, exposed without AutoCAD commands so
    /// CCLAYOUTTEST and other callers can share it.
    /// </summary>
    internal static class LayoutSample
    {
        /// <summary>Standard 2BHK brief: 9600 × 9400, entrance S.</summary>
        internal static ResidentialBrief Brief2Bhk()
        {
            return new ResidentialBrief { Bhk = 2, WidthMm = 9600, DepthMm = 9400, Entrance = 'S' };
        }

        internal static ResidentialBrief Brief3Bhk()
        {
            return new ResidentialBrief { Bhk = 3, WidthMm = 13400, DepthMm = 10600, Entrance = 'S' };
        }

        /// <summary>Solve a brief (rules from the KB file) into a layout plan.</summary>
        internal static LayoutPlan Solve(ResidentialBrief b, double baseX, double baseY)
        {
            List<KbRule> rules;
            // An unreadable rules file falls back to an empty rule list rather than failing the
            // solve.
            try { rules = RulesKb.LoadFrom(RulesKb.KbPath(), out _); }
            catch { rules = new List<KbRule>(); }

            List<KbAdjacency> adjacency;
            // Adjacency loads separately, so one list can be empty while the other loads.
            try { adjacency = RulesKb.LoadAdjacencyFrom(RulesKb.KbPath(), out _); }
            catch { adjacency = new List<KbAdjacency>(); }

            var program = ResidentialProgram.Synthesize(b);
            double width = b.WidthMm, depth = b.DepthMm;
            // A zero or negative width or depth in the brief means the footprint is derived from
            // the program, with the solver's exterior wall thickness as the wall allowance.
            if (width <= 0 || depth <= 0)
            {
                var fp = ResidentialProgram.DeriveFootprint(program, LayoutSolver.ExtWallMm);
                width = fp.width;
                depth = fp.depth;
            }

            return LayoutSolver.Solve(
                program, width, depth, b.Entrance, baseX, baseY, rules, adjacency);
        }
    }
}

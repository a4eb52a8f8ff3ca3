using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The image ingest pipeline: a floor-plan image → the AI vision reply → the plan in pixels,
    /// its scale read off its printed numbers, the rectifier's clean-up, and the candidates staged
    /// as ghosts for CCINGESTREVIEW / CCINGESTBUILD. Nothing is built here.
    /// </summary>
    internal static class ImageCommands
    {
        /// <summary>
        /// The rectifier over a parsed plan, in place: near-axis walls squared, wall ends met,
        /// the walls the trace missed drafted from the room boxes, and the grid of wall lines
        /// reshaped so the spans equal the printed dimensions and written room sizes (the written
        /// numbers win over the traced pixels). Returns the notes for review.
        /// </summary>
        internal static List<string> InstallRectifier(ImagePlan.PxMap map, ImagePlan.PlanData plan)
        {
            var notes = new List<string>();
            double Px(double mm) => mm / map.MmPerPx;
            double tol = Px(150.0);

            int squared = ImagePlan.SquareWalls(plan, out int diagonals, 10);
            int met = ImagePlan.ExtendToMeet(plan, tol);
            if (squared > 0 || diagonals > 0)
                notes.Add($"squared {squared} near-axis wall(s) to true" +
                          (diagonals > 0 ? $"; {diagonals} real diagonal(s) kept as drawn" : ""));
            if (met > 0) notes.Add($"{met} wall end(s) moved onto the wall they meet (loops close)");

            // A room box that disagrees with its own written size is not trusted: it neither drafts
            // walls nor sets a span, and it is named for review.
            var trusted = new List<ImagePlan.AiRoom>();
            foreach (var r in plan.Rooms)
            {
                if (!ImagePlan.RoomSize(r, out double wMm, out double hMm)) { trusted.Add(r); continue; }
                double bw = (r.X2 - r.X1) * map.MmPerPx, bh = (r.Y2 - r.Y1) * map.MmPerPx;
                if (Math.Abs(bw - wMm) > wMm * 0.10 || Math.Abs(bh - hMm) > hMm * 0.10)
                    notes.Add($"ROOM SIZE MISMATCH: '{r.Name}' is written {r.SizeText} ({wMm:0} x {hMm:0} mm) " +
                              $"but its box measures {bw:0} x {bh:0} mm — the written size is not applied; check the room in review");
                else trusted.Add(r);
            }

            var all = plan.Rooms;
            plan.Rooms = trusted;
            int drafted;
            int tees;
            try
            {
                drafted = ImagePlan.SynthesizeWalls(plan, tol, Px(500.0), Px(SingleLineNetworkRule.MaxGapMm),
                                                    Px(SingleLineNetworkRule.MinGapMm), out tees);
            }
            finally { plan.Rooms = all; }
            if (drafted > 0)
                notes.Add($"DRAFTED {drafted} wall run(s) the vision trace missed, along the room boxes" +
                          (tees > 0 ? $" ({tees} end(s) tee into a traced wall)" : "") +
                          " — low confidence, confirm each in review");

            int dimSpans = 0, roomSpans = 0;
            foreach (bool xAxis in new[] { true, false })
                Reshape(plan, trusted, map, xAxis, tol, notes, ref dimSpans, ref roomSpans);
            if (dimSpans > 0 || roomSpans > 0)
                notes.Add($"grid: the printed dimensions drive {dimSpans} span(s), the room size(s) written on the plan " +
                          $"set {roomSpans} more — the written numbers win over the traced pixels");
            return notes;
        }

        // One axis of the grid: each span between wall lines takes the length the written numbers
        // give it. The narrowest spans are settled first (a room's side before the dimension over two
        // rooms), printed dimensions before room sizes; a number that the spans already settled
        // contradict is reported, not applied.
        static void Reshape(ImagePlan.PlanData plan, List<ImagePlan.AiRoom> rooms, ImagePlan.PxMap map, bool xAxis,
                            double tol, List<string> notes, ref int dimSpans, ref int roomSpans)
        {
            var lines = ImagePlan.GridLines(plan, xAxis, tol);
            if (lines.Count < 2) return;
            int Line(double v)
            {
                int best = -1; double bd = tol;
                for (int k = 0; k < lines.Count; k++)
                    if (Math.Abs(lines[k] - v) <= bd) { bd = Math.Abs(lines[k] - v); best = k; }
                return best;
            }
            var cons = new List<(int I, int J, double Mm, bool Dim, string What)>();
            foreach (var d in plan.Dims)
            {
                double along = xAxis ? Math.Abs(d.X2 - d.X1) : Math.Abs(d.Y2 - d.Y1);
                double across = xAxis ? Math.Abs(d.Y2 - d.Y1) : Math.Abs(d.X2 - d.X1);
                if (along <= across * 5 || !ImagePlan.DimMm(d, out double mm)) continue;
                int i = Line(xAxis ? Math.Min(d.X1, d.X2) : Math.Min(d.Y1, d.Y2));
                int j = Line(xAxis ? Math.Max(d.X1, d.X2) : Math.Max(d.Y1, d.Y2));
                if (i >= 0 && j > i) cons.Add((i, j, mm, true, $"the printed {(d.Text.Length > 0 ? d.Text : mm.ToString("0"))} dimension"));
            }
            foreach (var r in rooms)
            {
                if (!ImagePlan.RoomSize(r, out double wMm, out double hMm)) continue;
                int i = Line(xAxis ? r.X1 : r.Y1), j = Line(xAxis ? r.X2 : r.Y2);
                if (i >= 0 && j > i) cons.Add((i, j, xAxis ? wMm : hMm, false, $"the written size of '{r.Name}'"));
            }
            var span = new double?[lines.Count - 1];
            foreach (var c in cons.OrderBy(c => c.J - c.I).ThenBy(c => c.Dim ? 0 : 1))
            {
                var ks = Enumerable.Range(c.I, c.J - c.I).ToList();
                var open = ks.Where(k => !span[k].HasValue).ToList();
                double settled = ks.Where(k => span[k].HasValue).Sum(k => span[k].Value);
                double rest = c.Mm - settled;
                if (open.Count == 0 || rest <= 0)
                {
                    if (Math.Abs(settled - c.Mm) > Math.Max(c.Mm * 0.02, 50.0))
                        notes.Add($"DIMENSION CONFLICT: {c.What} says {c.Mm:0} mm but the spans it covers already " +
                                  $"measure {settled:0} mm — not applied; check which number is wrong");
                    continue;
                }
                double px = open.Sum(k => lines[k + 1] - lines[k]);
                foreach (int k in open) span[k] = rest * (lines[k + 1] - lines[k]) / px;
                if (c.Dim) dimSpans += open.Count; else roomSpans += open.Count;
            }
            var moved = new List<double> { lines[0] };
            for (int k = 0; k < span.Length; k++)
                moved.Add(moved[k] + (span[k].HasValue ? span[k].Value / map.MmPerPx : lines[k + 1] - lines[k]));
            if (moved.Zip(lines, (m, l) => Math.Abs(m - l)).Any(d => d > 1e-6))
                ImagePlan.Remap(plan, xAxis, lines, moved);
        }
    }
}

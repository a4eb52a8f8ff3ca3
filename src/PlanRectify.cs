using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Dimension-driven plan cleanup: the printed measurements are the source of truth, and
    /// the linework is TRANSFORMED to honour them.
    /// <para>Each wall axis is snapped to a rectilinear grid and then the spans between
    /// grid planes are set to the printed dimensions: a dimension line anchors its own span
    /// exactly, and the not-yet-fixed gaps inside it are rescaled so the span matches the
    /// printed measurement. One remap for X and one for Y maps every straight axis-parallel
    /// line to a straight line and crossing perpendicular lines to crossing points — so
    /// wall corners stay welded.</para>
    /// </summary>
    internal static class PlanRectify
    {
        /// <summary>Default grid tolerance (mm): wall faces of one wall sit within
        /// wallWidth/2 + a pixel of each other — 200 mm guarantees they quantise equally
        /// while real grid lines (spans of a metre or more) stay ~5x further apart.</summary>
        internal const double DefaultGridTolMm = 200.0;

        /// <summary>
        /// The default remaps are identities, so an early return from Solve leaves the geometry
        /// untouched.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>X line position -> snapped/dimensioned X position.</summary>
            public Func<double, double> RemapX = x => x;
            /// <summary>Y line position -> snapped/dimensioned Y position.</summary>
            public Func<double, double> RemapY = y => y;
            /// <summary>User-facing report lines.</summary>
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// walls: the guidance set (faces + wall segments, in plan units).
        /// dims:  (first measured point, second measured point, printed mm).
        /// </summary>
        internal static Result Solve(
            List<(Point3d, Point3d)> walls,
            List<(Point3d, Point3d, double)> dims,
            double gridTolMm = DefaultGridTolMm)
        {
            var res = new Result();
            // With no guidance walls there is no grid, and the result keeps its identity remaps
            // and carries no notes.
            if (walls == null || walls.Count == 0) return res;

            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var w in walls)
            {
                var p = w.Item1; var q = w.Item2;
                xs.Add(p.X); xs.Add(q.X);
                ys.Add(p.Y); ys.Add(q.Y);
            }

            // Both ends of every segment join one pool per axis, so the two faces of one wall fall
            // into the same cluster and snap together.
            var xReps = Cluster(xs, gridTolMm);
            var yReps = Cluster(ys, gridTolMm);
            var dimList = dims ?? new List<(Point3d, Point3d, double)>();

            int applied = 0;
            var conflicts = new List<string>();
            // The applied counter and conflict list are shared by both axes, so the note reports
            // the X and Y totals together.
            double[] tgtX = SolveAxis(xReps, AxisDims(dimList, gridTolMm, xAxis: true, reps: xReps), gridTolMm, ref applied, conflicts);
            double[] tgtY = SolveAxis(yReps, AxisDims(dimList, gridTolMm, xAxis: false, reps: yReps), gridTolMm, ref applied, conflicts);

            res.RemapX = MakeRemap(xReps, tgtX, gridTolMm);
            res.RemapY = MakeRemap(yReps, tgtY, gridTolMm);

            if (applied > 0)
                res.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "printed dimensions drive the geometry: {0} span(s) set to their " +
                    "printed length; the plan was squared to a rectilinear grid", applied));
            else
                res.Notes.Add("the plan was squared to a rectilinear grid " +
                              "(no usable printed dimension to set the spans)");
            // At most four conflicts are reported, so a badly mismatched plan does not flood the
            // notes.
            foreach (var c in conflicts.Take(4))
                res.Notes.Add("DIMENSION CONFLICT: " + c);
            return res;
        }

        /// <summary>Sorted 1-D clustering: a new cluster starts when the gap from the
        /// previous value exceeds <paramref name="tol"/>; each rep is its cluster mean.</summary>
        static double[] Cluster(List<double> vals, double tol)
        {
            if (vals.Count == 0) return new double[0];
            // This sorts the caller's list in place; the clustering depends on that ascending
            // order.
            vals.Sort();
            var reps = new List<double>();
            double sum = vals[0];
            int n = 1;
            double prev = vals[0];
            for (int i = 1; i < vals.Count; i++)
            {
                // The gap is measured from the previous value, not from the cluster start, so a
                // chain of close values can span more than tol; values 0, 150, 300 with tol 200
                // form one cluster with rep 150.
                if (vals[i] - prev <= tol)
                {
                    sum += vals[i];
                    n++;
                }
                else
                {
                    reps.Add(sum / n);
                    sum = vals[i];
                    n = 1;
                }
                prev = vals[i];
            }
            reps.Add(sum / n);
            return reps.ToArray();
        }

        struct AxisDim
        {
            public int Lo, Hi;   // rep indices of the span's two measured ends
            public double Mm;
        }

        /// <summary>Dimensions whose measured direction is parallel to this axis, as rep
        /// index spans (lo < hi by position) with their printed length in mm. The two
        /// measured points give the positions; rep indices relocate them robustly under
        /// pixel noise.</summary>
        static List<AxisDim> AxisDims(List<(Point3d, Point3d, double)> dims, double tol,
                                      bool xAxis, double[] reps)
        {
            var list = new List<AxisDim>();
            if (reps.Length < 2) return list;
            foreach (var d in dims)
            {
                var a = d.Item1; var b = d.Item2;
                double len = d.Item3;
                // A zero or negative printed length is skipped and never treated as a span.
                if (len <= 0) continue;
                double along = Math.Abs(b.X - a.X);
                double across = Math.Abs(b.Y - a.Y);
                // The dimension is assigned to the axis it mostly runs along; a perfect 45° one
                // goes to X because of the >= comparison.
                if ((along >= across) != xAxis) continue;   // not this axis
                double pa = xAxis ? a.X : a.Y;
                double pb = xAxis ? b.X : b.Y;
                // Ends are allowed twice the grid tolerance to reach a rep, since the dimension's
                // measured points may sit off the wall faces.
                int i = NearestRep(reps, pa, tol * 2);
                int j = NearestRep(reps, pb, tol * 2);
                if (i < 0 || j < 0 || i == j) continue;     // both ends on the same line: not a span
                list.Add(new AxisDim { Lo = Math.Min(i, j), Hi = Math.Max(i, j), Mm = len });
            }
            return list;
        }

        /// <summary>
        /// Lay one axis out from its reps: start with the drawn gaps, then for each printed
        /// dimension (fewest gaps first, then shortest) rescale the not-yet-fixed interior
        /// gaps so the span equals the printed length. A span whose interior is already
        /// fixed by earlier dimensions is left untouched and reported as a conflict when it
        /// disagrees. Spans with no printed dimension keep their drawn length; the chain is
        /// then laid out from the left-most rep.
        /// </summary>
        static double[] SolveAxis(double[] reps, List<AxisDim> dims, double tol,
                                  ref int applied, List<string> conflicts)
        {
            int n = reps.Length;
            if (n < 2) return (double[])reps.Clone();

            var gap = new double[n - 1];
            bool[] fixedGap = new bool[n - 1];
            for (int i = 0; i < n - 1; i++) gap[i] = reps[i + 1] - reps[i];

            // Dimensions are applied in order of fewest gaps first, then shortest, so local
            // measurements are fixed before an overall dimension spreads its remainder over the
            // gaps still free.
            foreach (var d in dims.OrderBy(d => d.Hi - d.Lo).ThenBy(d => d.Mm))
            {
                var idxs = Enumerable.Range(d.Lo, d.Hi - d.Lo).ToList();
                var flex = idxs.Where(k => !fixedGap[k]).ToList();
                // got is the length already claimed by fixed gaps inside this span; only the rest
                // of the printed length is spread over the free gaps.
                double got = idxs.Where(k => fixedGap[k]).Sum(k => gap[k]);
                if (flex.Count == 0)
                {
                    // Fully constrained by earlier dims: keep the drawing, but report a
                    // measurement that disagrees with what is drawn.
                    double drawnThis = idxs.Sum(k => gap[k]);
                    // The disagreement threshold is the larger of 20 mm and 3 %; a 4000 mm span
                    // tolerates 120 mm.
                    if (Math.Abs(drawnThis - d.Mm) > Math.Max(20.0, d.Mm * 0.03))
                        conflicts.Add(string.Format(CultureInfo.InvariantCulture,
                            "printed {0:0} mm span disagrees with the drawn {1:0} mm " +
                            "(already fixed by another dimension) — kept as fixed",
                            d.Mm, drawnThis));
                    continue;
                }
                double need = d.Mm - got;
                // A remainder of 1 mm or less cannot hold the free gaps, so the span is left as
                // drawn rather than collapsed or reversed.
                if (need <= 1.0)
                {
                    conflicts.Add(string.Format(CultureInfo.InvariantCulture,
                        "printed {0:0} mm span is smaller than its fixed neighbours " +
                        "({1:0} mm) — cannot fit, kept as drawn", d.Mm, got));
                    continue;
                }
                double flexDrawn = flex.Sum(k => gap[k]);
                if (flexDrawn <= 1e-6)
                    foreach (var k in flex) gap[k] = need / flex.Count;   // degenerate: split evenly
                else
                {
                    // The free gaps are scaled in proportion: drawn free gaps of 1000 and 3000
                    // with need 5000 become 1250 and 3750.
                    double f = need / flexDrawn;
                    foreach (var k in flex) gap[k] *= f;
                }
                // Once scaled, these gaps are frozen, so a later dimension that covers them can
                // only report a conflict.
                foreach (var k in flex) fixedGap[k] = true;
                applied++;
            }

            // Lay out from the left-most rep, keeping its original position.
            var T = new double[n];
            // The first rep keeps its drawn position, so the plan is anchored at its left or
            // bottom grid line.
            T[0] = reps[0];
            for (int i = 0; i < n - 1; i++) T[i + 1] = T[i] + gap[i];
            return T;
        }

        /// <summary>Piecewise-linear remap over the sorted reps: inside a rep's snap band
        /// every position of that cluster maps onto the rep's target (wall faces quantise
        /// together); between reps the drawn gap maps onto its target gap; outside, the end
        /// segment's scale extends the shift.</summary>
        static Func<double, double> MakeRemap(double[] reps, double[] tgt, double tol)
        {
            if (reps.Length == 0) return v => v;
            if (reps.Length == 1)
            {
                double shift = tgt[0] - reps[0];
                return v => v + shift;
            }
            return v =>
            {
                // The nearest rep is found with no distance limit, so k is always a valid index
                // here.
                int k = NearestRep(reps, v, double.MaxValue);
                // Anything within tol of a rep lands exactly on that rep's target; this is what
                // welds the two faces of a wall together.
                if (Math.Abs(v - reps[k]) <= tol) return tgt[k];
                if (v <= reps[0])
                    return tgt[0] + (v - reps[0]) * Slope(reps, tgt, 0);
                if (v >= reps[reps.Length - 1])
                    return tgt[tgt.Length - 1] + (v - reps[reps.Length - 1]) * Slope(reps, tgt, reps.Length - 2);
                for (int i = 0; i < reps.Length - 1; i++)
                {
                    if (v >= reps[i] && v <= reps[i + 1])
                    {
                        double t = (v - reps[i]) / (reps[i + 1] - reps[i]);
                        return tgt[i] + t * (tgt[i + 1] - tgt[i]);
                    }
                }
                return v;
            };
        }

        static double Slope(double[] reps, double[] tgt, int k)
        {
            double dreps = reps[k + 1] - reps[k];
            // Coincident reps would divide by zero, so the slope falls back to 1.
            return Math.Abs(dreps) < 1e-9 ? 1.0 : (tgt[k + 1] - tgt[k]) / dreps;
        }

        static int NearestRep(double[] reps, double v, double maxDist)
        {
            int best = -1;
            double bd = maxDist;
            for (int i = 0; i < reps.Length; i++)
            {
                double d = Math.Abs(reps[i] - v);
                // The <= comparison lets a later rep win an exact tie, and a value exactly at
                // maxDist still counts as found.
                if (d <= bd) { bd = d; best = i; }
            }
            return best;
        }
    }
}

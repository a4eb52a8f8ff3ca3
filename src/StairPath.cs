using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix {
    /// <summary>
    /// Stair placement along the drawn path. Pure geometry — no <c>Database</c> or
    /// <c>Editor</c> — so the riser placement and the run classification can be checked
    /// without AutoCAD. Nothing here touches the drawing; the callers own that.
    /// </summary>
    /// <remarks>
    /// A stair is the centerline given by the user — every corner included, so a stair
    /// that turns is one object, not several joined up — plus the rule that risers stand
    /// a going distance apart along it. The going is measured arc-length, so a turning
    /// path keeps walking (and turning) across a corner instead of stopping short of it.
    /// </remarks>
    public static class StairPath {
        /// <summary>Handrail height — the 900 mm rise above the nosing.</summary>
        public const double HandrailHeight = 900;

        /// <summary>Most risers a short flight may have and still be grouped with the
        /// landings around it.</summary>
        private const int ConnectorMaxRisers = 3;

        /// <summary>Thickness of a cut flight's finish surface, drawn above the treads.</summary>
        private const double FinishThickness = 40d;

        /// <summary>Handrail height above the treads in section.</summary>
        private const double RailHeight = 900d;

        /// <summary>
        /// Corners → centerline. A folded path is the stair axis as drawn; otherwise the
        /// corners are offset to the chosen side.
        /// </summary>
        /// <param name="corners">Path corners (3D; Z ignored).</param>
        /// <param name="width">Stair width.</param>
        /// <param name="side">-1 / 0 / +1 → <see cref="WallBuilder.VertexOffsets"/>.</param>
        public static List<Point3d> Centerline(IList<Point3d> corners, double width, int side) {
            List<Point3d> c = Dedupe(corners);
            if (c.Count < 2)
                return c;
            if (IsFolded(c))
                return c;                       // the returned (drawn) path is the stair axis
            // A side of 0 returns the corners unmoved, and ±1 shifts them half a width to one
            // side. A folded path is returned as drawn before any offset applies.
            return new List<Point3d>(WallBuilder.VertexOffsets(c, side * width / 2.0));
        }

        /// <summary>Distinct corners, in order — drops the zero-length legs a shared end adds.</summary>
        private static List<Point3d> Dedupe(IList<Point3d> corners) {
            List<Point3d> c = new List<Point3d>();
            if (corners == null)
                return c;
            foreach (Point3d p in corners) {
                // Points within 1 mm of the last kept point are dropped, so near-duplicate corners
                // do not make zero-length legs.
                if (c.Count > 0 && c[c.Count - 1].DistanceTo(p) <= 1.0)
                    continue;
                c.Add(p);
            }
            return c;
        }

        /// <summary>
        /// True when the centerline doubles back on itself — two legs run nearly opposite.
        /// </summary>
        public static bool IsFolded(IList<Point3d> corners) {
            List<Point3d> c = Dedupe(corners);
            for (int i = 0; i + 1 < c.Count; i++)
                for (int j = i + 1; j + 1 < c.Count; j++) {
                    Vector3d a = (c[i + 1] - c[i]).GetNormal();
                    Vector3d b = (c[j + 1] - c[j]).GetNormal();
                    // A dot product below -0.7 means the legs are more than about 134° apart, so
                    // they run nearly opposite.
                    if (a.DotProduct(b) < -0.7)         // ~45° off antiparallel
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Why a path and width cannot make a stair — null when they can.
        /// On a folded path the two opposing flights must be at least a flight's width apart.
        /// </summary>
        public static string ValidatePath(IList<Point3d> corners, double width) {
            List<Point3d> c = Dedupe(corners);
            if (c.Count < 2)
                return "need at least two distinct corner points";
            if (!IsFolded(c))
                return null;
            for (int i = 0; i + 1 < c.Count; i++)
                for (int j = i + 1; j + 1 < c.Count; j++) {
                    Vector3d a = (c[i + 1] - c[i]).GetNormal();
                    Vector3d b = (c[j + 1] - c[j]).GetNormal();
                    if (a.DotProduct(b) >= -0.7)
                        continue;                   // not a fold
                    // Overlap of the two legs along the first leg's axis.
                    double s = (c[i + 1] - c[i]).DotProduct(a);
                    double s0 = (c[j] - c[i]).DotProduct(a);
                    double s1 = (c[j + 1] - c[i]).DotProduct(a);
                    // The first leg covers [min(0,s), max(0,s)] on its own axis, and the second
                    // covers [min(s0,s1), max(s0,s1)]. For example, a 3000 mm leg with a return
                    // leg projecting from 2800 to -200 overlaps on [0, 2800].
                    double lo = System.Math.Max(System.Math.Min(0, s), System.Math.Min(s0, s1));
                    double hi = System.Math.Min(System.Math.Max(0, s), System.Math.Max(s0, s1));
                    if (hi - lo <= 1.0)
                        continue;                   // the legs do not run side by side
                    Vector3d n = new Vector3d(-a.Y, a.X, 0);
                    // This is the perpendicular distance from the return leg's start to the first
                    // leg's line. Any point of the return leg would give the same value, because
                    // the two legs are close to antiparallel.
                    double gap = System.Math.Abs((c[j] - c[i]).DotProduct(n));
                    // The 0.5 mm slack lets a gap drawn exactly one width wide pass despite
                    // rounding.
                    if (gap < width - 0.5)
                        return $"the folded flights overlap: the return flight runs {gap:0} mm from " +
                               $"the flight it folds over, but each flight is {width:0} mm wide — " +
                               $"keep the two runs at least {width:0} mm apart (centerline to " +
                               $"centerline, i.e. make the landing shift that long), or reduce width";
                }
            return null;
        }

        /// <summary>
        /// The tread walk. On a folded path with exactly two long flights the treads are
        /// split between them, the lower flight anchored at its end and the upper one at
        /// its start. Otherwise treads stand a going apart along the path, skipping those
        /// that fall on a corner.
        /// </summary>
        /// <returns>For each tread: (arc-length distance along the path, line-segment index).</returns>
        private static List<(double Dist, int Seg)> TreadWalk(IList<Point3d> cl, double going, double width, int maxTreads) {
            List<(double, int)> list = new List<(double, int)>();
            if (cl == null || cl.Count < 2 || going <= 0)
                return list;
            double half = width / 2.0;
            double[] vd = CumulativeVertexDist(cl);
            double total = vd[vd.Length - 1];
            if (IsFolded(cl)) {
                bool[] along = SegmentsAlongAxis(cl);
                // A leg only counts as a flight if it can hold at least one and a half goings,
                // with a 300 mm floor. A 280 mm going needs a leg over 420 mm, and a 150 mm going
                // still needs 300 mm.
                double minLen = System.Math.Max(going * 1.5, 300);
                var flights = new List<int>();
                for (int s = 0; s + 1 < vd.Length; s++)
                    if (along[s] && vd[s + 1] - vd[s] > minLen)
                        flights.Add(s);
                // This split only applies when exactly two legs qualify. Anything else, such as a
                // U with three long legs, uses the plain walk.
                if (flights.Count == 2) {
                    // The odd tread goes to the lower flight: 15 treads give 8 below the fold and
                    // 7 above it, and 16 give 8 and 8.
                    int lower = (maxTreads + 1) / 2;
                    AddLegAnchored(list, vd, flights[0], lower, going, half, true);
                    AddLegAnchored(list, vd, flights[1], maxTreads - lower, going, half, false);
                    return list;
                }
                // Not a recognisable two-flight fold: fall through to the plain walk below.
            }
            // The 100000 bound only guards the loop. Normally it stops on maxTreads or at the end
            // of the path.
            for (int k = 1; k <= 100000 && list.Count < maxTreads; k++) {
                // Treads start one going in from the path start, so none stands on the start
                // vertex.
                double dist = k * going;
                if (dist > total + 1e-6)
                    break;
                // A multiple of the going that falls within half a width of an inner corner is
                // skipped, not moved. That tread is lost from the count, and the walk carries on
                // at the next multiple.
                if (InLanding(dist, vd, half))
                    continue;
                list.Add((dist, SegmentOf(dist, vd)));
            }
            return list;
        }

        /// <summary>
        /// <c>want</c> treads on one leg, stepped back from the leg's END vertex
        /// (anchorEnd) or forward from its START vertex, half a width off a shared corner.
        /// Treads closer than 0.4 going to either end of the leg are dropped.
        /// </summary>
        private static void AddLegAnchored(List<(double, int)> list, double[] vd, int seg, int want,
                                           double going, double half, bool anchorEnd) {
            double lo = vd[seg];
            double hi = vd[seg + 1];
            // This is true unless seg is the last leg. vd has one entry more than there are legs.
            bool hasNext = seg + 1 < vd.Length - 1;      // another segment shares this corner
            bool hasPrev = seg > 0;                      // another segment shares this corner
            for (int i = 0; i < want; i++) {
                double raw = anchorEnd
                    ? hi - (hasNext ? half : 0) - (want - 1 - i) * going
                    : lo + (hasPrev ? half : 0) + i * going;
                // Treads within 0.4 of a going of either leg end are dropped, so a leg too short
                // for want treads simply yields fewer.
                if (raw < lo + going * 0.4 - 1e-6) continue;
                if (raw > hi - going * 0.4 + 1e-6) continue;
                list.Add((raw, seg));
            }
        }

        /// <summary>The position of every tread on the centerline.</summary>
        /// <returns>Each tread's position and the unit direction of the path there.</returns>
        public static List<(Point3d Pos, Vector3d Dir)> TreadPositions(IList<Point3d> centerline,
                                                                       double going, double width, int maxTreads) {
            var list = new List<(Point3d, Vector3d)>();
            if (centerline == null || centerline.Count < 2 || going <= 0)
                return list;
            foreach ((double dist, int _) in TreadWalk(centerline, going, width, maxTreads)) {
                // A distance that cannot be located on the path is skipped, so fewer positions
                // than walk entries can come back.
                if (!WallBuilder.PointAtDist(centerline, dist, out Point3d pos, out Vector3d dir))
                    continue;
                list.Add((pos, dir));
            }
            return list;
        }

        /// <summary>How many treads stand on each along-axis flight of the tread walk, in order.</summary>
        public static List<int> FlightTreadCounts(IList<Point3d> centerline, double going, double width, int maxTreads) {
            var counts = new List<int>();
            if (centerline == null || centerline.Count < 2 || going <= 0)
                return counts;
            bool[] along = SegmentsAlongAxis(centerline);
            int curSeg = -1;
            foreach ((double _, int seg) in TreadWalk(centerline, going, width, maxTreads)) {
                // A connector leg ends the current flight. The next along-axis tread then starts a
                // new count, even on the same leg index.
                if (!along[seg]) { curSeg = -1; continue; }     // a connector leg
                if (seg != curSeg) { counts.Add(0); curSeg = seg; }
                counts[counts.Count - 1]++;
            }
            return counts;
        }

        /// <summary>How many treads of the walk stand on legs across the run axis.</summary>
        public static int ConnectorTreadCount(IList<Point3d> centerline, double going, double width, int maxTreads) {
            if (centerline == null || centerline.Count < 2 || going <= 0)
                return 0;
            bool[] along = SegmentsAlongAxis(centerline);
            int n = 0;
            foreach ((double _, int seg) in TreadWalk(centerline, going, width, maxTreads))
                if (!along[seg]) n++;
            return n;
        }

        /// <summary>The flights' run axis — the longest leg's direction.</summary>
        private static Vector3d MainAxis(IList<Point3d> cl) {
            int n = cl.Count - 1;
            if (n <= 0)
                return Vector3d.XAxis;
            int best = 0;
            double bestLen = -1;
            for (int i = 0; i < n; i++) {
                double ln = cl[i].DistanceTo(cl[i + 1]);
                if (ln > bestLen) { bestLen = ln; best = i; }
            }
            // If several legs tie for longest, the first one sets the axis.
            Vector3d axis = cl[best + 1] - cl[best];
            return axis.Length > 1e-9 ? axis.GetNormal() : Vector3d.XAxis;
        }

        /// <summary>Whether each leg runs along the stair's run axis.</summary>
        private static bool[] SegmentsAlongAxis(IList<Point3d> cl) {
            int n = System.Math.Max(0, cl.Count - 1);
            var along = new bool[n];
            Vector3d axis = MainAxis(cl);
            for (int i = 0; i < n; i++) {
                Vector3d d = cl[i + 1] - cl[i];
                // A zero-length leg counts as along the axis, with a dot product of 1.
                double dot = d.Length > 1e-9 ? System.Math.Abs(d.GetNormal().DotProduct(axis)) : 1;
                // This is the same 0.7 threshold as the fold test, so "along" means within about
                // 45° of the longest leg, in either direction.
                along[i] = dot > 0.7;                                    // within ~45° of the axis
            }
            return along;
        }

        /// <summary>Each leg's length and whether it runs along the axis, as "<c>440|</c>" (along) or
        /// "<c>440T</c>" (across).</summary>
        public static string SegmentAxisDebug(IList<Point3d> cl) {
            if (cl == null || cl.Count < 2)
                return "(none)";
            bool[] along = SegmentsAlongAxis(cl);
            var parts = new List<string>();
            for (int i = 0; i < cl.Count - 1; i++)
                parts.Add($"{cl[i].DistanceTo(cl[i + 1]):0}{(along[i] ? "|" : "T")}");
            return string.Join(",", parts);
        }

        /// <summary>
        /// This assumes vertexDist is ascending, as CumulativeVertexDist produces. The first
        /// matching leg wins, so a distance exactly on a corner belongs to the earlier leg.
        /// </summary>
        private static int SegmentOf(double d, double[] vertexDist) {
            for (int i = 0; i < vertexDist.Length - 1; i++)
                if (d >= vertexDist[i] - 1e-6 && d < vertexDist[i + 1] + 1e-6)
                    return i;
            // A distance past the last vertex is assigned to the last leg. With a single vertex
            // this returns 0.
            return System.Math.Max(0, vertexDist.Length - 2);
        }

        /// <summary>
        /// The stair in plan: outline, up to <paramref name="totalTreads"/> tread lines,
        /// walking arrows and the chosen handrails.
        /// </summary>
        public static List<StairSeg> Plan(IList<Point3d> centerline,
                                          double going, double width, int totalTreads,
                                          RailMode rail, out int placed) {
            placed = 0;
            var segs = new List<StairSeg>();
            if (centerline == null || centerline.Count < 2 || going <= 0 || width <= 0)
                return segs;

            double half = width / 2.0;
            int n = centerline.Count;
            Point3d[] left = WallBuilder.VertexOffsets(centerline, half);
            Point3d[] right = WallBuilder.VertexOffsets(centerline, -half);

            // Outline: the side offsets, and the closing line across each end.
            for (int i = 0; i < n - 1; i++) {
                if (left[i].DistanceTo(left[i + 1]) > 0.5)
                    segs.Add(new StairSeg(left[i], left[i + 1], false));
                if (right[i].DistanceTo(right[i + 1]) > 0.5)
                    segs.Add(new StairSeg(right[i], right[i + 1], false));
            }
            // The end lines join the offset corners, so they meet the side lines exactly even
            // where the offsets are mitred.
            segs.Add(new StairSeg(left[0], right[0], false));
            segs.Add(new StairSeg(left[n - 1], right[n - 1], false));

            // Treads: one line per tread, across the stair at right angles to the path.
            var treads = TreadPositions(centerline, going, width, totalTreads);
            foreach (var t in treads) {
                Vector3d nrm = new Vector3d(-t.Dir.Y, t.Dir.X, 0);                   // across the stair
                segs.Add(new StairSeg(t.Pos + nrm * half, t.Pos - nrm * half, false));
            }
            // placed can be fewer than totalTreads when treads are skipped at corners or run out
            // of path.
            placed = treads.Count;

            AddArrows(segs, centerline, going, width);

            // Rail: two lines just inside each railed side.
            double outerD = half - System.Math.Min(50, half * 0.15);
            double innerD = half - System.Math.Min(110, half * 0.3);
            if (rail == RailMode.Left || rail == RailMode.Both) {
                AddRail(segs, WallBuilder.VertexOffsets(centerline, outerD), n);
                AddRail(segs, WallBuilder.VertexOffsets(centerline, innerD), n);
            }
            if (rail == RailMode.Right || rail == RailMode.Both) {
                AddRail(segs, WallBuilder.VertexOffsets(centerline, -outerD), n);
                AddRail(segs, WallBuilder.VertexOffsets(centerline, -innerD), n);
            }

            return segs;
        }

        /// <summary>Classify each line segment as a flight or a landing.</summary>
        private static void ClassifySegments(IList<Point3d> cl, int totalRisers, double going,
                                             double width, out bool[] isFlight, out int[] risers,
                                             out double[] len) {
            int n = System.Math.Max(0, cl.Count - 1);
            isFlight = new bool[n];
            risers = new int[n];
            len = new double[n];
            if (n == 0) return;
            for (int i = 0; i < n; i++)
                len[i] = cl[i].DistanceTo(cl[i + 1]);

            // A flight is a long enough leg along the run axis; the rest are landings.
            var along = SegmentsAlongAxis(cl);
            double minLen = System.Math.Max(going * 1.5, 300);
            int flightCount = 0;
            for (int i = 0; i < n; i++)
                if (isFlight[i] = len[i] > minLen && along[i]) flightCount++;
            // If no leg qualifies, the single longest leg is made the flight so the stair always
            // has at least one.
            if (flightCount == 0) {             // tiny path: the longest segment is the flight
                int longest = 0;
                for (int i = 1; i < n; i++) if (len[i] > len[longest]) longest = i;
                isFlight[longest] = true;
            }

            // This guards the division below when going is zero or negative.
            double riserLen = going > 1e-9 ? going : 1.0;
            for (int i = 0; i < n; i++)
                if (isFlight[i])
                    risers[i] = System.Math.Max(1, (int)System.Math.Round(len[i] / riserLen) + 1);
        }

        /// <summary>The stair as flights and landings, in stair order.</summary>
        public static List<StairRun> Runs(IList<Point3d> centerline, int totalRisers,
                                          double going, double width) {
            var runs = new List<StairRun>();
            if (centerline == null || centerline.Count < 2) {
                runs.Add(new StairRun { Risers = System.Math.Max(1, totalRisers), Length = 0 });
                return runs;
            }

            ClassifySegments(centerline, totalRisers, going, width, out var isFlight, out var risers, out var len);

            var seg = new List<StairRun>();
            for (int i = 0; i < isFlight.Length; i++)
                seg.Add(isFlight[i] ? new StairRun { Risers = risers[i], Length = len[i] }
                                    : new StairRun { Landing = true, Length = len[i] });
            // Collapsing happens before flights are paired with landings, so the short connector
            // flights swallowed into a landing no longer count as flights. Their rise comes back
            // later as leftover steps.
            var collapsed = CollapseLandingGroups(seg);

            // Two flights in a row get a landing between them.
            for (int i = 0; i < collapsed.Count; i++) {
                runs.Add(collapsed[i]);
                if (!collapsed[i].Landing && i + 1 < collapsed.Count && !collapsed[i + 1].Landing)
                    runs.Add(new StairRun { Landing = true, Length = System.Math.Max(width, 600) });
            }

            // Risers per flight from the tread walk, when it matches the flights.
            var flightTreads = FlightTreadCounts(centerline, going, width, System.Math.Max(1, totalRisers - 1));
            int stairFlights = 0;
            foreach (var r in runs)
                if (!r.Landing) stairFlights++;
            if (flightTreads.Count == stairFlights && stairFlights > 0) {
                int fi = 0;
                foreach (var r in runs)
                    if (!r.Landing) r.Risers = System.Math.Max(1, flightTreads[fi++] + 1);
            }

            // Each flight climbs the way its leg runs along the run axis.
            var runAxis = MainAxis(centerline);
            var dirs = new List<int>();
            for (int i = 0; i < isFlight.Length; i++)
                if (isFlight[i] && collapsed.Contains(seg[i]))
                    dirs.Add((centerline[i + 1] - centerline[i]).DotProduct(runAxis) >= 0 ? 1 : -1);
            int fd = 0;
            foreach (var r in runs)
                if (!r.Landing) r.Dir = fd < dirs.Count ? dirs[fd++] : 1;

            // Treads on connector legs: the rise the flights leave over goes on a landing.
            var turnLanding = ConnectorTreadCount(centerline, going, width, System.Math.Max(1, totalRisers)) <= 0
                ? null
                : InteriorSplitLanding(runs) ?? InteriorLanding(runs);
            if (turnLanding != null) {
                int claimed = 0;
                foreach (var r in runs)
                    if (!r.Landing) claimed += r.Risers;
                int turnSteps = totalRisers - claimed;
                // If the flights already claim the whole rise or more, the longest flight gives up
                // enough that the landing keeps exactly one step. For example, with totalRisers 17
                // and 18 claimed, turnSteps is -1, the flight loses 2 and the landing takes
                // 1, which totals 17.
                if (turnSteps < 1) {           // claimed the whole rise: rob the flights
                    AddToLongestFlight(runs, turnSteps - 1);
                    turnSteps = 1;
                }
                turnLanding.Steps = turnSteps;
            } else {
                int claimed = 0;
                foreach (var r in runs)
                    if (!r.Landing) claimed += r.Risers;
                int leftover = totalRisers - claimed;
                if (leftover > 0) {
                    // The leftover goes on an interior landing as steps; with no
                    // hosting landing the longest flight takes it.
                    var hosting = InteriorSplitLanding(runs) ?? InteriorLanding(runs);
                    if (hosting != null) hosting.Steps = leftover;
                    else AddToLongestFlight(runs, leftover);
                } else if (leftover < 0)
                    AddToLongestFlight(runs, leftover);
            }
            // Landings with no steps are trimmed from both ends, but one run always remains. A
            // landing that carries steps stays even at an end.
            while (runs.Count > 1 && runs[0].Landing && runs[0].Steps == 0)     // a stair doesn't open on a landing
                runs.RemoveAt(0);
            while (runs.Count > 1 && runs[runs.Count - 1].Landing && runs[runs.Count - 1].Steps == 0)
                runs.RemoveAt(runs.Count - 1);

            return runs;
        }

        /// <summary>Groups each chain of landings and short flights into one landing, keeping
        /// the first and last landing lengths; a chain with no landing stays as it is.</summary>
        private static List<StairRun> CollapseLandingGroups(IList<StairRun> seg) {
            var runs = new List<StairRun>();
            for (int i = 0; i < seg.Count; ) {
                if (!seg[i].Landing && seg[i].Risers > ConnectorMaxRisers) {
                    runs.Add(seg[i]);
                    i++;
                } else {
                    int j = i;
                    var marked = new List<StairRun>();
                    while (j < seg.Count &&
                        (seg[j].Landing || seg[j].Risers <= ConnectorMaxRisers)) {
                        if (seg[j].Landing) marked.Add(seg[j]);
                        j++;
                    }
                    if (marked.Count == 0) {
                        for (int k = i; k < j; k++) runs.Add(seg[k]);
                    } else {
                    // Only the first and last landing lengths survive. Middle landings and short
                    // flights inside the chain are not kept as separate runs, and Length2 stays 0
                    // when the chain holds one landing.
                    runs.Add(new StairRun { Landing = true, Length = marked[0].Length, Length2 = marked.Count >= 2 ? marked[marked.Count - 1].Length : 0 });
                    }
                    i = j;
                }
            }
            return runs;
        }

        /// <summary>The first landing with a second length that has flights on both sides.</summary>
        private static StairRun InteriorSplitLanding(IList<StairRun> runs) {
            // Length2 > 0 marks a landing built from two or more landings, which is the preferred
            // host for turn steps.
            for (int i = 0; i < runs.Count; i++)
                if (runs[i].Landing && runs[i].Length2 > 0d
                                    && AnyFlight(runs, 0, i)
                                    && AnyFlight(runs, i + 1, runs.Count))
                    return runs[i];
            return null;
        }

        /// <summary>
        /// This prefers the first landing with flights on both sides. Otherwise it takes the first
        /// landing of any kind, and it returns null when there are none.
        /// </summary>
        private static StairRun InteriorLanding(IList<StairRun> runs) {
            for (int i = 0; i < runs.Count; i++)
                if (runs[i].Landing
                    && AnyFlight(runs, 0, i)
                    && AnyFlight(runs, i + 1, runs.Count))
                    return runs[i];
            foreach (var r in runs)
                if (r.Landing) return r;
            return null;
        }

        private static bool AnyFlight(IList<StairRun> runs, int from, int to) {
            for (int i = from; i < to; i++)
                if (!runs[i].Landing) return true;
            return false;
        }

        /// <summary>
        /// Ties go to the earliest flight. The result is clamped to at least 1, so a large negative
        /// delta can leave the stair taller than asked.
        /// </summary>
        private static void AddToLongestFlight(IList<StairRun> runs, int delta) {
            StairRun best = null;
            foreach (var r in runs)
                if (!r.Landing && (best == null || r.Risers > best.Risers)) best = r;
            if (best != null) best.Risers = System.Math.Max(1, best.Risers + delta);
        }

        /// <summary>
        /// Turns the first flight with flights on both sides into a split landing of
        /// <paramref name="splitSteps"/> steps, dropping plain landings next to it; with
        /// no such flight an interior landing takes the steps. The flights' risers are
        /// then adjusted so the whole stair still totals <paramref name="totalRisers"/>.
        /// </summary>
        public static void ApplySplit(List<StairRun> runs, int totalRisers, int splitSteps) {
            if (runs == null || splitSteps <= 0) return;
            int splitAt = -1;
            for (int i = 0; i < runs.Count; i++) {
                if (runs[i].Landing) continue;
                if (!AnyFlight(runs, 0, i) || !AnyFlight(runs, i + 1, runs.Count)) continue;
                splitAt = i;
                break;
            }
            if (splitAt >= 0) {
                // The turned flight keeps its Length, which Folded then uses as the first landing
                // length.
                runs[splitAt].Landing = true;
                runs[splitAt].Risers = 0;
                runs[splitAt].Steps = splitSteps;
                // The landing after the split is removed first, so splitAt - 1 still points at the
                // landing before it.
                if (splitAt + 1 < runs.Count && runs[splitAt + 1].Landing
                    && runs[splitAt + 1].Steps == 0)
                    runs.RemoveAt(splitAt + 1);
                if (splitAt - 1 >= 0 && runs[splitAt - 1].Landing
                    && runs[splitAt - 1].Steps == 0)
                    runs.RemoveAt(splitAt - 1);
            } else {
                var hosting = InteriorLanding(runs);
                if (hosting == null) return;
                hosting.Steps = splitSteps;
            }

            // Keep the total rise at the rule.
            int flightRise = 0;
            int flights = 0;
            foreach (var r in runs)
                if (!r.Landing) { flightRise += r.Risers; flights++; }
            if (flights == 0) return;
            // This is the rise still owed after the split steps. For example, with totalRisers 18,
            // splitSteps 4 and flights already at 15, the longest flight loses 1.
            int delta = totalRisers - splitSteps - flightRise;
            if (delta != 0) AddToLongestFlight(runs, delta);
        }

        /// <summary>The stair in section, built from its runs: each flight a stepped
        /// profile with a slab under it, each landing a slab, a landing with steps a
        /// connector block between two slabs, and a floor slab at the bottom and top.</summary>
        /// <param name="origin">Bottom of the first flight (the stair's floor).</param>
        /// <param name="riser">Riser height.</param>
        /// <param name="going">Tread depth along each flight.</param>
        /// <param name="width">Flight width.</param>
        /// <param name="runs">Flights and landings, in order.</param>
        /// <param name="cutFlight">Which flight the section cuts: 0 = all, a negative value = the last one.</param>
        /// <param name="dir">Which way the section looks.</param>
        public static FoldedResult Folded(Point3d origin, double riser, double going,
                                          double width, IList<StairRun> runs, int cutFlight = 0,
                                          SectionDir dir = SectionDir.Toward) {
            var res = new FoldedResult();
            // The slab is one and a half risers deep, but never less than 150 mm. A 175 mm riser
            // gives 262.5 mm, and a 90 mm riser gives 150 mm.
            double slabT = System.Math.Max(riser * 1.5, 150);
            double floorLen = System.Math.Max(going, 400);
            int flights = 0;
            foreach (var r in runs)
                if (!r.Landing) flights++;
            // A negative cutFlight selects the last flight. 0 means every flight is cut, so cut is
            // only compared when cutFlight is not 0.
            int cut = cutFlight < 0 ? flights : cutFlight;
            res.Trace.Add($"{runs.Count} runs:");
            foreach (var r in runs) {
                string kind = r.Landing ? (r.Steps > 0 ? "SplitTurn" : "Landing") : "Flight";
                res.Trace.Add($"  {kind} risers={r.Risers} steps={r.Steps} len={r.Length:0} dir={(r.Dir == 0 ? 1 : r.Dir)}");
            }

            bool toward = dir == SectionDir.Toward;
            double x = origin.X;
            // Section height is carried in Y. Z of every output point is 0.
            double z = origin.Y;
            int flightIdx = 0;
            int lastDir = 1, firstDir = 1;
            bool dirSet = false;
            double lastEndX = origin.X;
            Point3d top = origin;
            double minX = origin.X, maxX = origin.X;

            for (int ri = 0; ri < runs.Count; ri++) {
                var run = runs[ri];
                if (run.Landing) {
                    // A landing extends the way the previous flight climbed, which is +1 before
                    // any flight.
                    int inDir = lastDir;
                    // A landing without a usable length is drawn as wide as the stair, or as long
                    // as a going if that is larger.
                    double len = run.Length > 1 ? run.Length : System.Math.Max(width, going);
                    double len2 = run.Length2 > 1 ? run.Length2 : len;
                    double x0 = x;
                    double x1 = x0 + inDir * len;
                    double lo = System.Math.Min(x0, x1), hi = System.Math.Max(x0, x1);
                    // This landing is hatched when it follows the cut flight. Its upper half in a
                    // split landing is hatched when it precedes the cut flight.
                    bool cutBefore = cutFlight == 0 || flightIdx == cut;
                    bool cutAfter = cutFlight == 0 || flightIdx + 1 == cut;
                    AddLandingSlab(res, lo, hi, z, slabT, cutBefore, cutBefore || toward);
                    minX = System.Math.Min(minX, lo);
                    maxX = System.Math.Max(maxX, hi);
                    if (run.Steps > 0) {
                        // A split landing: a connector block climbs to a second landing.
                        int steps = System.Math.Max(1, run.Steps);
                        double topZ = z + steps * riser;
                        // The connector block spans the longer of the two landing lengths, so it
                        // covers both slabs.
                        double cx = x0 + inDir * System.Math.Max(len, len2);
                        double cLo = System.Math.Min(x0, cx), cHi = System.Math.Max(x0, cx);
                        res.Boundaries.Add(new StairBoundary(new[] {
                            new Point3d(cLo, z, 0), new Point3d(cHi, z, 0),
                            new Point3d(cHi, topZ, 0), new Point3d(cLo, topZ, 0) }, toward, false, "Connector"));
                        if (toward)
                            for (int k = 1; k < steps; k++)
                                res.DetailSegs.Add(new StairSeg(new Point3d(cLo, z + k * riser, 0),
                                                                new Point3d(cHi, z + k * riser, 0), false));
                        double bx = x0 + inDir * len2;
                        double bLo = System.Math.Min(x0, bx), bHi = System.Math.Max(x0, bx);
                        AddLandingSlab(res, bLo, bHi, topZ, slabT, cutAfter, cutAfter || toward);
                        res.Trace.Add($"Turn: LandingA[{lo:0},{hi:0}]@{z:0} len={len:0}; Connector {steps}r to {topZ:0}; LandingB[{bLo:0},{bHi:0}]@{topZ:0} len={len2:0}");
                        // After a split landing x is not advanced. The next flight starts where
                        // the landing began, or at lastEndX if it turns back.
                        z = topZ;
                        minX = System.Math.Min(minX, System.Math.Min(cLo, bLo));
                        maxX = System.Math.Max(maxX, System.Math.Max(cHi, bHi));
                    } else {
                        res.Trace.Add($"Landing [{lo:0},{hi:0}] at y={z:0} len={len:0} hatch={cutBefore}");
                        x = x1;
                    }
                } else {
                    res.FlightCount++;
                    flightIdx++;
                    bool isCut = cutFlight == 0 || flightIdx == cut;
                    int fdir = run.Dir == 0 ? 1 : run.Dir;
                    if (!dirSet) {
                        firstDir = fdir;
                        dirSet = true;
                    } else if (fdir != lastDir) {
                        // A flight that reverses direction restarts at the previous flight's end
                        // x, stacking the return flight over the one it folds above.
                        x = lastEndX;                   // a return flight starts above the last one's end
                    }
                    int risers = System.Math.Max(1, run.Risers);
                    var start = new Point3d(x, z, 0);
                    var profile = new List<Point3d> { start };
                    for (int k = 1; k <= risers; k++) {
                        z += riser;
                        profile.Add(new Point3d(x, z, 0));
                        // No tread follows the last riser, so the profile ends on the top nosing
                        // and the end point is the stair's top.
                        if (k < risers) {
                            x += going * fdir;
                            profile.Add(new Point3d(x, z, 0));
                        }
                    }
                    var end = new Point3d(x, z, 0);
                    var outline = new List<Point3d>(profile) {
                        new Point3d(end.X, end.Y - slabT, 0),
                        new Point3d(start.X, start.Y - slabT, 0) };
                    res.Boundaries.Add(new StairBoundary(outline, isCut || toward, isCut, "Flight"));
                    if (isCut) {
                        var finish = new List<Point3d>();
                        foreach (Point3d p in profile)
                            finish.Add(new Point3d(p.X - fdir * FinishThickness, p.Y + FinishThickness, 0));
                        for (int k = 0; k < finish.Count - 1; k++)
                            res.FinishSegs.Add(new StairSeg(finish[k], finish[k + 1], false));
                        // These two short lines close the finish strip at the bottom and top of
                        // the flight.
                        res.FinishSegs.Add(new StairSeg(profile[0], finish[0], false));
                        res.FinishSegs.Add(new StairSeg(profile[profile.Count - 1], finish[finish.Count - 1], false));
                    }
                    res.Trace.Add($"Flight{flightIdx}[{(isCut ? "Section" : toward ? "Visible" : "Hidden")}] {risers}r " +
                                  $"({start.X:0},{start.Y:0})->({end.X:0},{end.Y:0})");
                    lastEndX = end.X;
                    lastDir = fdir;
                    top = end;
                }
            }
            res.TotalRise = z - origin.Y;
            bool cutFirst = cutFlight == 0 || 1 == cut;
            bool cutLast = cutFlight == 0 || flights == cut;
            // The bottom floor slab runs back against the first flight's direction, and the top
            // slab continues the last flight's direction.
            AddFloorSlab(res, origin, -firstDir, floorLen, slabT, cutFirst, toward);
            AddFloorSlab(res, top, lastDir, floorLen, slabT, cutLast, toward);
            // The extents are taken over all boundaries, so the floor slabs count toward MinX and
            // MaxX.
            foreach (var b in res.Boundaries)
                foreach (Point3d p in b.Pts) {
                    minX = System.Math.Min(minX, p.X);
                    maxX = System.Math.Max(maxX, p.X);
                }
            res.MinX = minX;
            res.MaxX = maxX;
            return res;
        }

        /// <summary>The stair in section, projected from the plan path: the tread walk is
        /// grouped per leg, each leg drawn as a stepped profile when it runs along the
        /// section or as an end-on connector block when it runs across it, with landings
        /// between the legs and floor slabs at both ends.</summary>
        /// <param name="along">Position of a plan point along the section.</param>
        /// <param name="front">Whether a plan point lies in front of the section line.</param>
        /// <param name="depth">Signed distance of a plan point from the section line.</param>
        /// <param name="rail">Whether handrails are drawn.</param>
        public static FoldedResult Projected(IList<Point3d> cl, double riser, double going, double width,
                                             int totalRisers, System.Func<Point3d, double> along,
                                             System.Func<Point3d, bool> front, System.Func<Point3d, double> depth,
                                             bool rail) {
            var res = new FoldedResult();
            if (cl == null || cl.Count < 2 || going <= 1e-9 || riser <= 1e-9)
                return res;
            double slabT = System.Math.Max(riser * 1.5, 150);
            double half = width / 2.0;
            double floorLen = System.Math.Max(going, 400);
            double[] vd = CumulativeVertexDist(cl);
            double total = vd[vd.Length - 1];
            Point3d At(double s) {
                WallBuilder.PointAtDist(cl, System.Math.Max(0, System.Math.Min(total, s)), out Point3d p, out Vector3d _);
                return p;
            }
            // There is one tread fewer than risers. Even a stair of one or zero risers asks for
            // one tread.
            int treads = System.Math.Max(1, totalRisers - 1);
            var walk = TreadWalk(cl, going, width, treads);

            // Treads grouped per leg: (segment, first distance, last distance, tread count).
            var groups = new List<(int Seg, double From, double To, int Count)>();
            foreach (var (dist, seg) in walk) {
                if (groups.Count > 0 && groups[groups.Count - 1].Seg == seg) {
                    var g = groups[groups.Count - 1];
                    groups[groups.Count - 1] = (g.Seg, g.From, dist, g.Count + 1);
                } else {
                    groups.Add((seg, dist, dist, 1));
                }
            }
            if (groups.Count == 0)
                return res;

            // Treads the walk could not place go on the leg with the most treads.
            int walked = 0;
            foreach (var g in groups)
                walked += g.Count;
            // If the walk lost or gained treads, for example ones skipped at corners, the
            // difference goes onto the group with the most treads. The tread positions it spans do
            // not change.
            int missing = treads - walked;
            if (missing != 0) {
                int big = 0;
                for (int i = 1; i < groups.Count; i++)
                    if (groups[i].Count > groups[big].Count) big = i;
                var g = groups[big];
                groups[big] = (g.Seg, g.From, g.To, System.Math.Max(1, g.Count + missing));
            }

            double z = 0;
            bool[] cutGroup = new bool[groups.Count];
            bool prevEndOn = false;
            double lastX = 0, endOnLo = 0, endOnHi = 0;
            for (int gi = 0; gi < groups.Count; gi++) {
                var grp = groups[gi];
                int seg = grp.Seg;
                double from = grp.From;
                double to = grp.To;
                int count = grp.Count;
                bool last = gi == groups.Count - 1;
                // Only the last group gets its extra riser up to the top floor. Earlier groups end
                // on a tread and rise again at the next group.
                int risers = count + (last ? 1 : 0);
                double x0 = along(At(from));
                double x1 = along(At(to));
                double xBefore = along(At(System.Math.Max(0, from - going * 0.5)));
                double xAfter = along(At(System.Math.Min(total, to + going * 0.5)));
                // A leg is drawn as a profile when its extent along the section, taken half a
                // going beyond each end, exceeds half its nominal run. Otherwise it is seen
                // end-on.
                bool profile = System.Math.Abs(xAfter - xBefore) > 0.5 * (count * going);
                double dBefore = depth(At(System.Math.Max(0, from - going * 0.5)));
                double dAfter = depth(At(System.Math.Min(total, to + going * 0.5)));
                // A leg is cut when the section line passes between its two ends, where the depth
                // changes sign, or when its middle lies within half a width plus 1 mm of the line.
                bool isCut = dBefore * dAfter <= 0 || System.Math.Abs(depth(At((from + to) * 0.5))) <= half + 1;
                cutGroup[gi] = isCut;
                bool visible = front(At((from + to) * 0.5));
                double eLo = 0, eHi = 0;
                if (!profile) {
                    // The end-on block is centred half a going past the middle of the first and
                    // last treads, and is one stair width wide.
                    double mid = along(At((from + to + going) * 0.5));
                    eLo = mid - half;
                    eHi = mid + half;
                }

                // Landing between this leg and the previous one.
                if (gi > 0) {
                    double lLo = 0, lHi = -1;
                    bool lCut = false;
                    if (prevEndOn) {
                        double xs = profile ? x0 : eLo;
                        // After an end-on leg, a landing fills only the part of the gap that lies
                        // outside the previous block. If the next leg starts inside the block, lHi
                        // stays -1 and no landing is drawn.
                        if (xs < endOnLo) {
                            lLo = xs;
                            lHi = endOnLo;
                        } else if (xs > endOnHi) {
                            lLo = endOnHi;
                            lHi = xs;
                        }
                        lCut = isCut;
                    } else if (!profile) {
                        lLo = System.Math.Min(eLo, lastX);
                        lHi = System.Math.Max(eHi, lastX);
                        lCut = cutGroup[gi - 1];
                    } else {
                        lLo = System.Math.Min(lastX, x0);
                        lHi = System.Math.Max(lastX, x0);
                        // A landing between two profiles is widened to at least half a width,
                        // centred on the gap.
                        if (lHi - lLo < half) {
                            double mid = (lLo + lHi) * 0.5;
                            lLo = mid - half;
                            lHi = mid + half;
                        }
                        lCut = cutGroup[gi - 1] || isCut;
                    }
                    if (lHi - lLo > 1) {
                        AddLandingSlab(res, lLo, lHi, z, slabT, lCut, lCut || visible);
                        if (rail && (lCut || visible))
                            res.DetailSegs.Add(new StairSeg(new Point3d(lLo, z + RailHeight, 0),
                                                            new Point3d(lHi, z + RailHeight, 0), false));
                        res.Trace.Add($"Landing [{lLo:0},{lHi:0}] @z={z:0}");
                    }
                }

                if (profile) {
                    // The tread spacing is taken from the projected positions, so a leg oblique to
                    // the section draws shorter treads. A single-tread leg uses a full going in
                    // the direction it runs.
                    double step = count > 1 ? (x1 - x0) / (count - 1) : xAfter >= xBefore ? going : -going;
                    // The first riser stands at the path's start, one going before the first tread line.
                    if (gi == 0) x0 -= step;
                    double x = x0;
                    double zStart = z;
                    var pts = new List<Point3d> { new Point3d(x, z, 0) };
                    for (int k = 1; k <= risers; k++) {
                        z += riser;
                        pts.Add(new Point3d(x, z, 0));
                        // Up to count, each riser is followed by a tread. On the last group the
                        // extra riser ends the profile at the top without a tread.
                        if (k <= count) {
                            x += step;
                            pts.Add(new Point3d(x, z, 0));
                        }
                    }
                    var outline = new List<Point3d>(pts) {
                        new Point3d(x, z - slabT, 0),
                        new Point3d(pts[0].X, pts[0].Y - slabT, 0) };
                    res.Boundaries.Add(new StairBoundary(outline, isCut || visible, isCut, "Flight"));
                    res.FlightCount++;
                    res.Trace.Add($"Flight seg{seg} {count}t/{risers}r profile x[{x0:0}->{x:0}] z->{z:0} cut={isCut}");
                    if (isCut) {
                        int fdir = step >= 0 ? 1 : -1;
                        var finish = new List<Point3d>();
                        foreach (Point3d p in pts)
                            finish.Add(new Point3d(p.X - fdir * FinishThickness, p.Y + FinishThickness, 0));
                        for (int k = 0; k < finish.Count - 1; k++)
                            res.FinishSegs.Add(new StairSeg(finish[k], finish[k + 1], false));
                        res.FinishSegs.Add(new StairSeg(pts[0], finish[0], false));
                        res.FinishSegs.Add(new StairSeg(pts[pts.Count - 1], finish[finish.Count - 1], false));
                    }
                    if (gi == 0)
                        AddFloorSlab(res, pts[0], step >= 0 ? -1 : 1, floorLen, slabT, isCut, visible);
                    if (last)
                        AddFloorSlab(res, new Point3d(x, z, 0), step >= 0 ? 1 : -1, floorLen, slabT, isCut, visible);
                    if (rail && (isCut || visible)) {
                        res.DetailSegs.Add(new StairSeg(new Point3d(x0, zStart, 0), new Point3d(x0, zStart + RailHeight, 0), false));
                        res.DetailSegs.Add(new StairSeg(new Point3d(x0, zStart + RailHeight, 0), new Point3d(x, z + RailHeight, 0), false));
                        res.DetailSegs.Add(new StairSeg(new Point3d(x, z, 0), new Point3d(x, z + RailHeight, 0), false));
                    }
                    lastX = x;
                } else {
                    // A leg across the section: seen end-on as a block.
                    double topZ = z + risers * riser;
                    // A block that is not last stops its riser lines one slab depth below its top,
                    // where the next landing slab sits.
                    double lineTop = last ? topZ : topZ - slabT;
                    res.Boundaries.Add(new StairBoundary(new[] {
                        new Point3d(eLo, z, 0), new Point3d(eHi, z, 0),
                        new Point3d(eHi, topZ, 0), new Point3d(eLo, topZ, 0) }, isCut || visible, isCut, "Connector"));
                    res.FlightCount++;
                    res.Trace.Add($"Flight seg{seg} {count}t/{risers}r end-on x[{eLo:0},{eHi:0}] z->{topZ:0} cut={isCut}");
                    if (visible || isCut) {
                        for (int k = 1; k < risers; k++) {
                            double lz = z + k * riser;
                            if (lz < lineTop - 1)
                                res.DetailSegs.Add(new StairSeg(new Point3d(eLo, lz, 0), new Point3d(eHi, lz, 0), false));
                        }
                    }
                    z = topZ;
                    if (gi == 0)
                        AddFloorSlab(res, new Point3d(eLo, 0, 0), -1, floorLen, slabT, isCut, visible);
                    if (last)
                        AddFloorSlab(res, new Point3d(eHi, z, 0), 1, floorLen, slabT, isCut, visible);
                    endOnLo = eLo;
                    endOnHi = eHi;
                    lastX = eHi;
                }
                prevEndOn = !profile;
            }
            res.TotalRise = z;
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            foreach (var b in res.Boundaries)
                foreach (Point3d p in b.Pts) {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                }
            res.MinX = minX;
            res.MaxX = maxX;
            return res;
        }

        #region Helpers

        private static void AddLandingSlab(FoldedResult res, double x0, double x1, double y,
            double depth, bool hatch, bool solid) {
            res.Boundaries.Add(new StairBoundary(
                new[] { new Point3d(x0, y, 0), new Point3d(x1, y, 0), new Point3d(x1, y - depth, 0), new Point3d(x0, y - depth, 0) }, solid, hatch, "Landing"));
        }

        private static void AddFloorSlab(FoldedResult res, Point3d at, int dir, double fl,
                                         double slabT, bool hatch, bool toward) {
            // The far end of the slab along the section.
            double endX = at.X + fl * dir;
            res.Boundaries.Add(new StairBoundary(
                new[] { new Point3d(at.X, at.Y, 0), new Point3d(endX, at.Y, 0),
                        new Point3d(endX, at.Y - slabT, 0),
                        new Point3d(at.X, at.Y - slabT, 0) }, hatch || toward, hatch, "Floor"));
        }

        /// <summary>Every tread's position, numbered from 1.</summary>
        public static List<(Point3d Pos, int Index)> TreadCenters(IList<Point3d> centerline, double going,
                                                                 double width, int totalTreads) {
            var list = new List<(Point3d, int)>();
            int n = 0;
            foreach (var t in TreadPositions(centerline, going, width, totalTreads))
                list.Add((t.Pos, ++n));
            return list;
        }

        private static double[] CumulativeVertexDist(IList<Point3d> c) {
            double[] d = new double[c.Count];
            // c must hold at least one point. Callers reach this only with two or more.
            d[0] = 0;
            for (int i = 1; i < c.Count; i++)
                d[i] = d[i - 1] + c[i - 1].DistanceTo(c[i]);
            return d;
        }

        /// <summary>Whether a distance along the path lies within half a width of an inner corner.</summary>
        private static bool InLanding(double dist, double[] vertexDist, double half) {
            // Only inner vertices count, so the path's two end points never make a landing.
            for (int i = 1; i < vertexDist.Length - 1; i++)
                if (System.Math.Abs(dist - vertexDist[i]) < half)
                    return true;
            return false;
        }

        /// <summary>A walking arrow along each leg long enough to hold one.</summary>
        private static void AddArrows(List<StairSeg> segs, IList<Point3d> centerline, double going, double width) {
            double half = width / 2.0;
            for (int i = 0; i < centerline.Count - 1; i++) {
                Point3d a = centerline[i];
                Point3d b = centerline[i + 1];
                Vector3d v = b - a;
                if (v.Length < 1e-6)
                    continue;
                Vector3d d = v.GetNormal();
                // The first and last arrows start and end half a going in from the stair ends.
                // Arrows on inner legs keep half a width off each corner.
                double startOff = i > 0 ? half : going * 0.5;
                double endOff = i < centerline.Count - 2 ? half : going * 0.5;
                Point3d s = a + d * startOff;
                Point3d e = b - d * endOff;
                // A leg whose arrow would be no longer than 0.3 of a going gets no arrow.
                if ((e - s).DotProduct(d) <= going * 0.3)
                    continue;
                segs.Add(new StairSeg(s, e, false));
                Vector3d n = new Vector3d(-d.Y, d.X, 0);
                // The arrowhead has two barbs, 150 mm back along the leg and 80 mm to either side.
                segs.Add(new StairSeg(e, e - d * 150 + n * 80, false));
                segs.Add(new StairSeg(e, e - d * 150 - n * 80, false));
            }
        }

        private static void AddRail(List<StairSeg> segs, Point3d[] rail, int n) {
            for (int i = 0; i < n - 1; i++)
                segs.Add(new StairSeg(rail[i], rail[i + 1], true));
        }

        #endregion

        /// <summary>A flight or a landing of the stair.</summary>
        public sealed class StairRun {
            public bool Landing;
            public int Risers;
            public double Length;
            public double Length2;
            public int Steps;
            public int Dir;
            public double Z;

            /// <summary>Risers of a flight, steps of a landing.</summary>
            public int Rise => Landing ? Steps : Risers;
        }

        /// <summary>A closed outline in section.</summary>
        public sealed class StairBoundary {
            public bool Solid;
            public bool Hatch;
            public string Kind;
            public readonly List<Point3d> Pts = new List<Point3d>();

            public StairBoundary(IEnumerable<Point3d> pts, bool solid, bool hatch, string kind) {
                Pts.AddRange(pts);
                Solid = solid;
                Hatch = hatch;
                Kind = kind;
            }
        }

        /// <summary>The stair in section.</summary>
        public sealed class FoldedResult {
            public double TotalRise;
            public double MinX;
            public double MaxX;
            public int FlightCount;
            public readonly List<StairBoundary> Boundaries = new List<StairBoundary>();
            public readonly List<StairSeg> FinishSegs = new List<StairSeg>();
            public readonly List<StairSeg> DetailSegs = new List<StairSeg>();
            public readonly List<string> Trace = new List<string>();
        }

        public enum SectionDir {
            Toward = 0,
            Against = 1,
        }
    }
}

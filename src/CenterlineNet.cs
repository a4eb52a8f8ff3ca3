using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The centerline network of one floor's walls.
    ///
    /// Walls traced as segments along their centerline are rebuilt into a
    /// planar graph: nodes where segments meet, edges between them, maximal
    /// runs of collinear edges as wall chains, and the enclosed faces of the
    /// graph with their signed area.
    /// </summary>
    internal static class CenterlineNet
    {
        internal sealed class Seg
        {
            public Point3d A, B;
            public string Src = "";       // source SourceShape.Id
            public int Owner = -1;        // wall index this segment was merged into
        }

        internal sealed class Edge
        {
            public int A, B;              // node indices
            public bool Bridge;           // synthesised gap closure, not a traced line
            public string Src = "";
            public int Owner = -1;
            public int Chain = -1;        // wall-chain after collinear merging
            public int FaceAB = -1;       // planar face entered A->B
            public int FaceBA = -1;       // planar face entered B->A
        }

        internal sealed class Face
        {
            public double Signed;         // shoelace: + = CCW
            public List<int> Nodes = new List<int>();
            public List<int> EdgeIdx = new List<int>();   // edge crossed leaving Nodes[i]
        }

        internal sealed class Chain
        {
            public List<int> NodePath = new List<int>();  // node per position
            public List<int> Edges = new List<int>();     // Edges[i] joins NodePath[i]..[i+1]
        }

        internal sealed class Net
        {
            public List<Point3d> Nodes = new List<Point3d>();
            public List<Edge> Edges = new List<Edge>();
            public List<Face> Faces = new List<Face>();
            public double Snap;
        }

        /// <summary>Split every segment at every crossing/T with another, then
        /// snap coincident endpoints into shared nodes (within
        /// <paramref name="snap"/>).</summary>
        internal static Net Build(List<Seg> raw, double snap)
        {
            Net net = new Net { Snap = snap };

            // 1. split-points along each segment
            foreach (var frag in SplitAtCrossings(raw, snap))
            {
                Point3d a = frag.Item1, b = frag.Item2;
                int na = NodeAt(net.Nodes, a, snap);
                int nb = NodeAt(net.Nodes, b, snap);
                // Both ends snapped to one node: the fragment is shorter than snap and would make
                // a self-loop.
                if (na == nb) continue;
                // keep the FIRST of two opposing coincident fragments
                if (net.Edges.Any(e => (e.A == na && e.B == nb) || (e.A == nb && e.B == na))) continue;
                net.Edges.Add(new Edge { A = na, B = nb, Src = frag.Item3, Owner = frag.Item4 });
            }
            return net;
        }

        internal const double CosCollinear = 0.99863;   // within 3.0 degrees

        /// <summary>Cuts each segment at the t-positions (0..len along it) where
        /// it must be split: the endpoints of OTHER segments lying on it, plus
        /// its own crossings with them, and yields the pieces.</summary>
        private static IEnumerable<(Point3d, Point3d, string, int)> SplitAtCrossings(
            List<Seg> raw, double snap)
        {
            for (int i = 0; i < raw.Count; i++)
            {
                Seg si = raw[i];
                Vector3d di = (si.B - si.A).GetNormal();
                double total = si.A.DistanceTo(si.B);
                // Cut positions are distances from A along the segment; the endpoints 0 and total
                // are always present so the piece loop below emits at least one fragment.
                var cuts = new List<double> { 0, total };
                for (int j = 0; j < raw.Count; j++)
                {
                    if (j == i) continue;
                    Seg sj = raw[j];

                    // others' ENDPOINTS that lie on this segment (T-junctions)
                    foreach (Point3d e2 in new[] { sj.A, sj.B })
                    {
                        double r = (e2 - si.A).DotProduct(di);
                        // Endpoints within snap of either end are left to node snapping; cutting
                        // there would yield a piece shorter than snap.
                        if (r <= snap || r >= total - snap) continue;
                        if ((si.A + di * r).DistanceTo(e2) > snap) continue;
                        cuts.Add(r);
                    }

                    Vector3d dj = (sj.B - sj.A).GetNormal();
                    double betaLen = sj.A.DistanceTo(sj.B);
                    // 2D cross product of the two unit directions; near zero means parallel or
                    // collinear segments, which add no crossing cut.
                    double den = di.X * dj.Y - di.Y * dj.X;
                    if (Math.Abs(den) < 1e-9) continue;
                    Vector3d w = sj.A - si.A;
                    // Solving A_i + di*alpha = A_j + dj*beta gives alpha along this segment and
                    // beta along the other, both in drawing units.
                    double alpha = (w.X * dj.Y - w.Y * dj.X) / den;
                    double beta = (w.X * di.Y - w.Y * di.X) / den;
                    if (alpha <= snap || alpha >= total - snap) continue;
                    // Beta may overshoot the other segment by up to snap, so a line stopping just
                    // short of this one still splits it.
                    if (beta <= -snap || beta >= betaLen + snap) continue;
                    cuts.Add(alpha);
                }

                cuts.Sort();
                // one emitted piece per inter-cut interval; cuts closer than
                // snap to the previous cut are skipped
                double pos = cuts[0];
                for (int c = 1; c < cuts.Count; c++)
                {
                    if (cuts[c] - pos < snap) continue;
                    yield return (si.A + di * pos, si.A + di * cuts[c], si.Src, si.Owner);
                    pos = cuts[c];
                }
            }
        }

        private static int NodeAt(List<Point3d> nodes, Point3d p, double snap)
        {
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].DistanceTo(p) <= snap) return i;
            // Nodes are flattened to Z = 0; the first node within snap is reused, so matching
            // depends on insertion order rather than on the nearest node.
            nodes.Add(new Point3d(p.X, p.Y, 0));
            return nodes.Count - 1;
        }

        internal static List<List<int>> Adjacency(Net net)
        {
            var adj = new List<List<int>>(net.Nodes.Count);
            for (int i = 0; i < net.Nodes.Count; i++) adj.Add(new List<int>());
            for (int e = 0; e < net.Edges.Count; e++)
            {
                adj[net.Edges[e].A].Add(e);
                adj[net.Edges[e].B].Add(e);
            }
            return adj;
        }

        /// <summary>Close gaps between dangling ends: two degree-1 nodes between
        /// <paramref name="minGap"/> and <paramref name="maxGap"/> apart, whose
        /// edges each point at the other, become a 'bridge' Edge. Closest pairs
        /// are bridged first; each node is used at most once.</summary>
        internal static List<int> BridgeGaps(Net net, double minGap, double maxGap)
        {
            var added = new List<int>();
            var adj = Adjacency(net);
            // Degree-1 nodes are the open wall ends; only these can receive a bridge.
            var dangling = Enumerable.Range(0, net.Nodes.Count).Where(n => adj[n].Count == 1).ToList();
            var pairs = new List<(int A, int B, double Dist)>();
            for (int i = 0; i < dangling.Count; i++)
            for (int j = i + 1; j < dangling.Count; j++)
            {
                int ni = dangling[i], nj = dangling[j];
                double d = net.Nodes[ni].DistanceTo(net.Nodes[nj]);
                if (d < minGap || d > maxGap) continue;
                // Both ends must point at each other within the 3 degree collinearity limit, so a
                // bridge only extends a straight run across its gap.
                if (PointsInto(net, adj, ni, net.Nodes[nj]) && PointsInto(net, adj, nj, net.Nodes[ni]))
                    pairs.Add((ni, nj, d));
            }
            var used = new HashSet<int>();
            foreach (var p in pairs.OrderBy(p => p.Dist))
            {
                // Greedy closest-first pairing; once an end is bridged it is no longer a candidate
                // even if a later pair is also valid.
                if (used.Contains(p.A) || used.Contains(p.B)) continue;
                used.Add(p.A); used.Add(p.B);
                // The bridge inherits Src and Owner from the edge already at end A, so it joins
                // that wall.
                Edge basis = net.Edges[adj[p.A][0]];
                net.Edges.Add(new Edge { A = p.A, B = p.B, Bridge = true,
                                         Src = basis.Src, Owner = basis.Owner });
                added.Add(net.Edges.Count - 1);
            }
            return added;
        }

        private static bool PointsInto(Net net, List<List<int>> adj, int n, Point3d target)
        {
            // Valid only for degree-1 nodes: the single edge at n gives the direction the wall
            // arrives from.
            Edge e = net.Edges[adj[n][0]];
            int o = e.A == n ? e.B : e.A;
            Vector3d u = (net.Nodes[n] - net.Nodes[o]).GetNormal();
            Vector3d v = (target - net.Nodes[n]).GetNormal();
            return u.DotProduct(v) >= CosCollinear;
        }

        /// <summary>Half-edge face walk. Each edge has two sides; for each
        /// unwalked side, repeatedly leave the node into the neighbour that is
        /// next clockwise in angle (arriving on the ray at angle θ, the next
        /// edge is the one immediately preceding θ in the sorted CCW star).
        /// Shoelace sign of each walk is stored on the face.</summary>
        internal static void WalkFaces(Net net)
        {
            // outgoing half-edges per node: (edgeIdx, otherNode, angle)
            var star = new List<List<(int E, int To, double Ang)>>(net.Nodes.Count);
            for (int n = 0; n < net.Nodes.Count; n++) star.Add(new List<(int, int, double)>());
            for (int e = 0; e < net.Edges.Count; e++)
            {
                Edge ed = net.Edges[e];
                star[ed.A].Add((e, ed.B, Math.Atan2(net.Nodes[ed.B].Y - net.Nodes[ed.A].Y,
                                                    net.Nodes[ed.B].X - net.Nodes[ed.A].X)));
                star[ed.B].Add((e, ed.A, Math.Atan2(net.Nodes[ed.A].Y - net.Nodes[ed.B].Y,
                                                    net.Nodes[ed.A].X - net.Nodes[ed.B].X)));
            }
            foreach (var s in star) s.Sort((p, q) => p.Ang.CompareTo(q.Ang));

            net.Faces.Clear();
            // Two half-edge slots per edge: index e*2 is the A->B side, e*2+1 the B->A side; -1
            // means not yet assigned to a face.
            int[] half = new int[net.Edges.Count * 2];
            for (int i = 0; i < half.Length; i++) half[i] = -1;

            for (int e0 = 0; e0 < net.Edges.Count; e0++)
            for (int side = 0; side < 2; side++)
            {
                if (half[e0 * 2 + side] != -1) continue;
                Face f = new Face();
                int fid = net.Faces.Count;
                int curEdge = e0; int curSide = side;
                // Upper bound on walk length, so an inconsistent star cannot loop forever; a walk
                // stopped by it still becomes a face.
                int guard = net.Edges.Count * 4 + 8;
                while (guard-- > 0)
                {
                    half[curEdge * 2 + curSide] = fid;
                    int fromNode = curSide == 0 ? net.Edges[curEdge].A : net.Edges[curEdge].B;
                    int toNode = curSide == 0 ? net.Edges[curEdge].B : net.Edges[curEdge].A;
                    f.Nodes.Add(fromNode);
                    f.EdgeIdx.Add(curEdge);

                    var toStar = star[toNode];
                    int pos = toStar.FindIndex(t => t.E == curEdge && t.To == fromNode);
                    // Taking the entry just before the reverse ray in CCW order turns to the next
                    // clockwise edge; at a dead end (one entry) this goes back along the same
                    // edge, so both sides of a dangling edge join one face.
                    var next = toStar[(pos - 1 + toStar.Count) % toStar.Count];
                    curEdge = next.E;
                    curSide = net.Edges[curEdge].A == toNode ? 0 : 1;
                    if (curEdge == e0 && curSide == side) break;
                }
                // With this turning rule, bounded rooms come out with one orientation sign and the
                // outer boundary with the other.
                f.Signed = SignedArea(f.Nodes.Select(i => net.Nodes[i]).ToList());
                net.Faces.Add(f);
            }

            for (int e = 0; e < net.Edges.Count; e++)
            {
                net.Edges[e].FaceAB = half[e * 2];
                net.Edges[e].FaceBA = half[e * 2 + 1];
            }
        }

        internal static double SignedArea(IList<Point3d> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s * 0.5;
        }

        /// <summary>'EXT-WALLS' when the edge's two sides bound faces of
        /// opposite orientation (one clockwise, one counter-clockwise);
        /// otherwise 'INT-WALLS'.</summary>
        internal static string RoleOf(Net net, Edge e)
        {
            // An edge is exterior only when its two sides bound faces of opposite sign; an edge
            // with both sides in one face, or between two rooms, counts as interior.
            bool outerSide = (e.FaceAB >= 0 && net.Faces[e.FaceAB].Signed < 0) ||
                        (e.FaceBA >= 0 && net.Faces[e.FaceBA].Signed < 0);
            bool roomSide = (e.FaceAB >= 0 && net.Faces[e.FaceAB].Signed > 0) ||
                       (e.FaceBA >= 0 && net.Faces[e.FaceBA].Signed > 0);
            if (outerSide && roomSide) return "EXT-WALLS";
            return "INT-WALLS";
        }

        /// <summary>Maximal runs of same-class, collinear edges; a run ends
        /// wherever there is not exactly one collinear continuation (a corner
        /// or a fork).</summary>
        internal static List<Chain> BuildChains(Net net, Func<Edge, string> classOf)
        {
            List<List<int>> adj = Adjacency(net);
            var chains = new List<Chain>();
            for (int seed = 0; seed < net.Edges.Count; seed++)
            {
                // Edges already claimed by an earlier chain are skipped, so each edge ends up in
                // exactly one chain.
                if (net.Edges[seed].Chain != -1) continue;
                Chain ch = new Chain();
                int id = chains.Count;
                string cls = classOf(net.Edges[seed]);
                net.Edges[seed].Chain = id;
                ch.Edges.Add(seed);
                ch.NodePath.Add(net.Edges[seed].A);
                ch.NodePath.Add(net.Edges[seed].B);
                // Grow from the B end first, then the A end; NodePath stays ordered so Edges[i]
                // joins NodePath[i] and NodePath[i+1].
                Extend(net, adj, ch, id, cls, classOf, true);
                Extend(net, adj, ch, id, cls, classOf, false);
                chains.Add(ch);
            }
            return chains;
        }

        private static void Extend(Net net, List<List<int>> adj, Chain ch, int cid,
                                   string cls, Func<Edge, string> classOf, bool atEnd)
        {
            while (true)
            {
                int pivot = atEnd ? ch.NodePath[ch.NodePath.Count - 1] : ch.NodePath[0];
                int prev = atEnd ? ch.NodePath[ch.NodePath.Count - 2] : ch.NodePath[1];
                Vector3d dir = (net.Nodes[pivot] - net.Nodes[prev]).GetNormal();
                int next = -1, nextNode = -1, count = 0;
                foreach (int e in adj[pivot])
                {
                    Edge ed = net.Edges[e];
                    // Only unclaimed edges of the seed's class may continue the run; this also
                    // stops a closed loop from growing endlessly.
                    if (ed.Chain != -1 || classOf(ed) != cls) continue;
                    int other = ed.A == pivot ? ed.B : ed.A;
                    Vector3d u = (net.Nodes[other] - net.Nodes[pivot]).GetNormal();
                    if (dir.DotProduct(u) < CosCollinear) continue;
                    count++; next = e; nextNode = other;
                }
                // Zero candidates is an end or a corner; two or more is a fork, and neither gets
                // extended through.
                if (count != 1) return;   // a real corner or fork ends the run
                net.Edges[next].Chain = cid;
                ch.Edges.Add(next);
                if (atEnd) ch.NodePath.Add(nextNode);
                else ch.NodePath.Insert(0, nextNode);
            }
        }

        // ------------------------------------------------------------------
        // Miter rectangles
        // ------------------------------------------------------------------

        /// <summary>The polygon of a face-boundary walk: one corner per
        /// face-boundary vertex (consecutive duplicates dropped), each with the
        /// half-width of the edge leaving it.</summary>
        internal static void FacePolygon(Net net, Face face, Func<int, double> halfWidthOf,
                                         out List<Point3d> poly, out List<double> halfW)
        {
            poly = new List<Point3d>();
            halfW = new List<double>();
            for (int i = 0; i < face.Nodes.Count; i++)
            {
                Point3d p = net.Nodes[face.Nodes[i]];
                // Consecutive repeats within 1e-9 are dropped together with their edge's
                // half-width, so poly and halfW stay the same length.
                if (poly.Count > 0 && poly[poly.Count - 1].DistanceTo(p) < 1e-9) continue;
                poly.Add(p);
                halfW.Add(halfWidthOf(face.EdgeIdx[i]));
            }
            // A walk that closes on its starting point would otherwise list that corner twice.
            if (poly.Count > 1 && poly[0].DistanceTo(poly[poly.Count - 1]) < 1e-9)
            {
                poly.RemoveAt(poly.Count - 1);
                halfW.RemoveAt(halfW.Count - 1);
            }
        }

        /// <summary>corner[i] = intersection of the offset line through
        /// poly[i-1]→poly[i] (shifted left by halfW[i-1]) and poly[i]→poly[i+1]
        /// (shifted left by halfW[i]); falls back to the offset vertex when
        /// the edges are nearly parallel or when the miter runs further than
        /// <paramref name="clamp"/> from the midline vertex.</summary>
        internal static List<Point3d> InsetLoop(List<Point3d> poly, List<double> halfW,
                                                double clamp)
        {
            int n = poly.Count;
            // Fewer than 3 corners encloses no area, so an empty loop is returned.
            if (n < 3) return new List<Point3d>();
            var inset = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                int iPrev = (i - 1 + n) % n;
                Point3d A = poly[iPrev], B = poly[i], C = poly[(i + 1) % n];
                Vector3d u = (B - A).GetNormal(), v = (C - B).GetNormal();
                // Left normals scaled by each edge's own half-width, so walls of different
                // thickness meet at a proper miter.
                Vector3d nLeft1 = new Vector3d(-u.Y, u.X, 0) * halfW[iPrev];
                Vector3d nLeft2 = new Vector3d(-v.Y, v.X, 0) * halfW[i];
                double cross = u.X * v.Y - u.Y * v.X;
                Point3d corner;
                // Nearly parallel edges: the line intersection is unstable, so the offset of B
                // along the outgoing edge is used.
                if (Math.Abs(cross) < 1e-6)
                {
                    corner = B + nLeft2;
                }
                else
                {
                    Point3d p1 = A + nLeft1;
                    Vector3d diff = (B + nLeft2) - p1;
                    double t = (diff.X * v.Y - diff.Y * v.X) / cross;
                    corner = p1 + u * t;
                    // Sharp angles push the miter far out; beyond clamp it falls back to the same
                    // plain offset point.
                    if (corner.DistanceTo(B) > clamp) corner = B + nLeft2;
                }
                inset.Add(corner);
            }
            return inset;
        }

        // ------------------------------------------------------------------
        // Dimensions call-outs
        // ------------------------------------------------------------------

        /// <summary>Index of the network node closest to <paramref name="p"/>
        /// within <paramref name="tol"/>, or -1.</summary>
        internal static int NearestNode(Net net, Point3d p, double tol)
        {
            int best = -1; double bd = tol;
            for (int i = 0; i < net.Nodes.Count; i++)
            {
                double d = net.Nodes[i].DistanceTo(p);
                // Starting bd at tol limits matches to within tol; with equal distances the later
                // node wins because the test uses <=.
                if (d <= bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>Turn a centerline gap into an opening candidate:
        /// a matching swing arc within 1.5 m → door (with its hinge side), a
        /// window block or glazing-layer block near it → window, otherwise the
        /// wall role and the size decide.</summary>
        internal static Candidate GapOpening(ClassifyContext ctx, Point3d mid, double gap,
                                             string srcId, string role = "")
        {
            double gapMm = ctx.Mm(gap);
            // 1500 mm converted to drawing units; both the arc centre and a window block anchor
            // must lie this close to the gap.
            double near = ctx.Src(1500.0);
            Candidate c = ctx.Model.Add(CandidateKind.Opening);
            c.Center = mid; c.Width = gap; c.SourceIds.Add(srcId);

            SourceShape arc = ctx.Free.FirstOrDefault(s => s.Kind == "arc"
                && s.SweepDeg >= 60 && s.SweepDeg <= 120
                && Math.Abs(ctx.Mm(s.Radius) - gapMm) <= gapMm * 0.4
                && s.Center.DistanceTo(mid) <= near);
            if (arc != null)
            {
                c.Family = "door";
                c.Confidence = 0.8;
                c.Note = $"gap in the centerline + a matching swing arc ({gapMm:0} mm)";
                c.SourceIds.Add(arc.Id);
                SetArcSwing(c, arc);
                // Consuming the arc keeps it from matching a second gap.
                ctx.Consume(arc);
                return c;
            }
            SourceShape win = ctx.Free.FirstOrDefault(s => s.Kind == "block" &&
                s.Anchor.DistanceTo(mid) <= near &&
                ((s.Text ?? "").IndexOf("WIN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 ClassifyContext.LayerHint(s, "GLAZ", "WIN")));
            if (win != null)
            {
                c.Family = "window";
                c.Confidence = 0.75;
                c.Note = $"gap in the centerline + a window block ({gapMm:0} mm)";
                c.SourceIds.Add(win.Id);
                ctx.Consume(win);
                return c;
            }
            if (role == "EXT-WALLS") { c.Family = "window"; c.Confidence = 0.5;
                c.Note = $"bare {gapMm:0} mm gap in an exterior wall — likely a window; confirm in review"; }
            else { c.Family = gapMm <= 1100 ? "door" : "window"; c.Confidence = 0.55;
                c.Note = $"bare {gapMm:0} mm gap in the centerline — confirm the type in review"; }
            return c;
        }

        internal static void SetArcSwing(Candidate c, SourceShape arc)
        {
            c.HingeHint = arc.Center;
            if (arc.Pts.Count >= 2)
                c.SwingHint = new Point3d((arc.Pts[0].X + arc.Pts[1].X) / 2,
                                          (arc.Pts[0].Y + arc.Pts[1].Y) / 2, 0);
        }

        /// <summary>Apply typed dimensions: a 50-600 mm value near a wall
        /// becomes that wall's thickness; other linear dimensions are checked
        /// against the span between the nearest network nodes.</summary>
        internal static void ApplyDimensions(ClassifyContext ctx, List<SourceShape> dims,
                                             List<Candidate> walls, Net net, bool consume)
        {
            if (dims.Count == 0) return;
            double mmPerUnit = ctx.MmPerUnit;
            int matched = 0, checkedDims = 0, applied = 0;
            double maxDev = 0;
            List<string> issues = new List<string>();
            foreach (var d in dims)
            {
                // With consume set, every dimension is consumed and counted, including ones later
                // skipped for a non-positive value.
                if (consume) { ctx.Consume(d); ctx.Model.DimsRead++; }
                if (d.Measurement <= 0) continue;
                double valMm = ctx.Mm(d.Measurement);
                Point3d mid = d.Pts.Count >= 2
                    ? new Point3d((d.Pts[0].X + d.Pts[1].X) / 2, (d.Pts[0].Y + d.Pts[1].Y) / 2, 0)
                    : d.Anchor;

                // Values from 50 to 600 mm count as wall thickness when a wall path lies within
                // 800 mm of the dimension midpoint; otherwise the value falls through to the span
                // check.
                if (valMm >= 50 && valMm <= 600)
                {
                    Candidate owner = null;
                    double best = 800 / mmPerUnit;
                    foreach (var w in walls.Where(w => w.Path.Count >= 2))
                    {
                        WallBuilder.ClosestAlong(w.Path, mid, out var _, out double dist);
                        if (dist < best) { best = dist; owner = w; }
                    }
                    if (owner != null)
                    {
                        owner.Width = d.Measurement;
                        owner.Note += $" · thickness {valMm:0} mm from a dimension";
                        applied++; continue;
                    }
                }

                if (d.Pts.Count >= 2)
                {
                    checkedDims++;
                    // Endpoint tolerance is the larger of 800 mm or 10% of the value, e.g. 8000
                    // gives 800 and 12000 gives 1200, in drawing units.
                    double tol = Math.Max(800 / mmPerUnit, d.Measurement * 0.10);
                    int a = NearestNode(net, d.Pts[0], tol), b = NearestNode(net, d.Pts[1], tol);
                    if (a < 0 || b < 0 || a == b)
                    {
                        issues.Add($"a {valMm:0} mm dimension's endpoints don't line up with any wall — " +
                                   "check that wall's trace");
                        continue;
                    }
                    double span = net.Nodes[a].DistanceTo(net.Nodes[b]);
                    double dev = Math.Abs(span - d.Measurement);
                    if (ctx.Mm(dev) > maxDev) maxDev = ctx.Mm(dev);
                    // Match if the deviation is within the larger of 20 mm or 1%, e.g. 20 mm for a
                    // 1500 dimension and 50 mm for 5000.
                    if (dev <= Math.Max(20 / mmPerUnit, d.Measurement * 0.01)) matched++;
                    else issues.Add($"dimension says {valMm:0} mm but the drawn span measures " +
                                    $"{ctx.Mm(span):0} mm");
                }
            }
            if (checkedDims > 0)
                ctx.Model.Notes.Add($"dimensions: {matched}/{checkedDims} linear dimension(s) match the " +
                                    $"drawn segments (max deviation {maxDev:0.#} mm)" +
                                    (applied > 0 ? $"; {applied} thickness dimension(s) applied" : ""));
            else if (applied > 0)
                ctx.Model.Notes.Add($"dimensions: {applied} thickness dimension(s) applied");
            // Only the first three mismatches are reported.
            foreach (var i in issues.Take(3)) ctx.Model.Notes.Add("DIMENSION MISMATCH: " + i);
        }
    }
}

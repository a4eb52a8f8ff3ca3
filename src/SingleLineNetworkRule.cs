using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The fast path for single-line drawings: the free lines and polylines are snapped
    /// into a centreline network, opening gaps are bridged, every chain becomes a wall
    /// candidate, every enclosed loop becomes a room named by the label inside it, every
    /// bridged gap becomes an opening, and the source lines are consumed at the end.
    /// </summary>
    internal sealed class SingleLineNetworkRule : IIngestRule
    {
        private readonly double extMm;
        private readonly double intMm;
        private const double SnapMm = 30.0;
        internal const double MinGapMm = 500.0;        // narrowest gap bridged as an opening
        internal const double MaxGapMm = 2600.0;       // widest gap bridged as an opening
        // Smallest credible room (1.5 m2): a loop whose signed area is below this is a
        // stray closed bit, not a walled space.
        private const double MinRoomAreaMm2 = 1.5e6;

        public string Name { get { return "single-line network"; } }

        // Exterior and interior wall thickness in real mm, given to every chain by its role.
        internal SingleLineNetworkRule(double extMm, double intMm) { this.extMm = extMm; this.intMm = intMm; }

        public void Run(ClassifyContext ctx)
        {
            double f = ctx.MmPerUnit;                       // mm per drawing unit
            // The 30 mm snap and all the other mm constants are divided by mm-per-unit; with f =
            // 10, the snap is 3 units.
            double snap = SnapMm / f;                       // junction-quantisation tolerance
            var segShapes = ctx.Free.Where(s => s.Kind == "line" || s.Kind == "polyline").ToList();

            // Walk every segment, dropping degenerate ≤two-snap nubs; ownership (Src) survives
            // so a chain still reports every source line it was built from.
            var segs = new System.Collections.Generic.List<CenterlineNet.Seg>();
            // Segments no longer than twice the snap are dropped, since they would collapse into a
            // single junction when snapped.
            foreach (var sh in segShapes)
                foreach (var seg in IngestClassifier.Segments(sh))
                    if (seg.Len > snap * 2.0)
                        segs.Add(new CenterlineNet.Seg { A = seg.A, B = seg.B, Src = seg.SrcId });
            if (segs.Count == 0) return;

            var net = CenterlineNet.Build(segs, snap);
            if (net.Edges.Count == 0) return;

            // Bridge the opening gaps between MinGapMm and MaxGapMm.
            var bridges = CenterlineNet.BridgeGaps(net, MinGapMm / f, MaxGapMm / f);

            // Closed loops = the room faces; the non-face edges = the open walls.
            CenterlineNet.WalkFaces(net);

            // Chains take their role from RoleOf.
            var chains = CenterlineNet.BuildChains(net, e => CenterlineNet.RoleOf(net, e));

            var chainCands = new System.Collections.Generic.List<Candidate>();
            for (int ch = 0; ch < chains.Count; ch++)
            {
                var chain = chains[ch];
                // The chain's role is taken from its first edge, which assumes one chain never
                // mixes roles.
                string role = CenterlineNet.RoleOf(net, net.Edges[chain.Edges[0]]);
                var cand = ctx.Model.Add(CandidateKind.Wall);
                cand.Path = chain.NodePath.Select(i => net.Nodes[i]).ToList();
                cand.Role = role;
                // ctx.Src converts the mm width into source units for this role.
                cand.Width = ctx.Src(role == "EXT-WALLS" ? extMm : intMm);
                cand.Confidence = 0.85;
                int nBridged = chain.Edges.Count(ei => net.Edges[ei].Bridge);
                cand.Note = "single-line centerline" + (nBridged > 0
                    ? string.Format(", {0} opening gap(s) bridged", nBridged) : "");
                foreach (var sid in chain.Edges.Select(ei => net.Edges[ei].Src).Distinct())
                    cand.SourceIds.Add(sid);
                chainCands.Add(cand);
            }

            // Printed dimensions are assigned to the wall chains they measure.
            CenterlineNet.ApplyDimensions(ctx,
                ctx.Free.Where(s => s.Kind == "dimension").ToList(), chainCands, net, true);

            var textShapes = ctx.Free.Where(s => s.Kind == "text").ToList();
            // Area scales with the square of the unit; with f = 10, the 1.5e6 mm² threshold
            // becomes 15000 square units.
            double roomMinArea = MinRoomAreaMm2 / (f * f);
            int unnamedFaces = 0;
            // Only faces whose signed area is above the threshold become rooms, which drops small
            // closed scraps; loops with non-positive signed area are skipped as well.
            foreach (var face in net.Faces.Where(fc => fc.Signed > roomMinArea))
            {
                CenterlineNet.FacePolygon(net, face, ei =>
                    net.Edges[ei].Chain >= 0 ? chainCands[net.Edges[ei].Chain].Width / 2.0 : 0.0,
                    out var poly, out var offs);
                if (poly.Count < 3) continue;
                var cands = textShapes.Where(t => RoomGeometry.Contains(poly, t.Anchor)).ToList();
                // A label that names a known room type is preferred, otherwise the first label
                // inside the loop is used.
                var txt = cands.FirstOrDefault(t => RoomTextRule.Match(t.Text) != null) ?? cands.FirstOrDefault();
                // Room outline = the face loop inset by 1200 mm; degenerate insets keep the
                // face polygon.
                var guideLoop = CenterlineNet.InsetLoop(poly, offs, 1200.0 / f);
                var cand = ctx.Model.Add(CandidateKind.Room);
                // An inset that collapses below three points falls back to the face polygon, so a
                // narrow room still gets an outline.
                cand.Path = guideLoop.Count >= 3 ? guideLoop : poly;
                cand.Center = txt != null ? txt.Anchor : RoomGeometry.Centroid(poly);
                cand.Name = txt != null ? (txt.Text ?? "").Trim() : "";
                cand.RoomType = txt != null ? RoomTextRule.Match(txt.Text) ?? "" : "";
                cand.Confidence = txt != null ? 0.80 : 0.60;
                cand.Note = "enclosed centerline loop" + (txt != null
                    ? ", named by the '" + cand.Name + "' label" : ", unnamed");
                // A loop holding several labels probably merges two rooms whose dividing
                // wall is missing from the trace: lower the confidence and flag it.
                if (cands.Count > 1)
                {
                    string others = string.Join("', '",
                        cands.Where(t => t != txt).Take(3).Select(t => (t.Text ?? "").Trim()));
                    cand.Confidence = Math.Min(cand.Confidence, 0.50);
                    cand.Note += string.Format(" — HOLDS {0} LABELS ('{1}' + '{2}'): a ",
                        cands.Count, cand.Name, others) +
                        "dividing wall is probably missing from the trace; fix before building";
                    ctx.Model.Notes.Add(string.Format(
                        "MERGED LOOP: room '{0}' contains {1} ", cand.Name, cands.Count) +
                        "labels ('" + cand.Name + "', '" + others + "') — a dividing wall is probably missing; review before building");
                }
                foreach (var sid in face.EdgeIdx.Select(ei => net.Edges[ei].Src).Distinct())
                    cand.SourceIds.Add(sid);
                if (txt != null)
                {
                    cand.SourceIds.Add(txt.Id);
                    // The chosen label is removed so that a neighbouring face cannot claim it as
                    // well.
                    textShapes.Remove(txt);
                    ctx.Consume(txt);
                }
                else unnamedFaces++;
            }
            if (unnamedFaces > 0)
                ctx.Model.Notes.Add(string.Format(
                    "{0} enclosed loop(s) have no label inside — the room(s) ", unnamedFaces) +
                    "stay unnamed (fix in review or after build)");

            // Bridged gaps become openings on the wall they interrupt.
            foreach (int bi in bridges)
            {
                var be = net.Edges[bi];
                var mid = new Point3d((net.Nodes[be.A].X + net.Nodes[be.B].X) / 2.0,
                                      (net.Nodes[be.A].Y + net.Nodes[be.B].Y) / 2.0, 0.0);
                // The opening takes the interrupted wall's role when the bridge lies on a known
                // chain, and otherwise the role is worked out from the bridge edge itself.
                string olayer = be.Chain >= 0 && be.Chain < chainCands.Count
                    ? chainCands[be.Chain].Role
                    : CenterlineNet.RoleOf(net, be);
                CenterlineNet.GapOpening(ctx, mid, net.Nodes[be.A].DistanceTo(net.Nodes[be.B]),
                                         be.Src, olayer);
            }

            // Everything free by now is network: the source lines, their short tails and nubs.
            foreach (var s in segShapes) ctx.Consume(s);
        }
    }

    /// <summary>
    /// Built-in fixture: a 9.00 x 7.00 m single-line apartment with door gaps, two door
    /// arcs, five labels and four dimensions. Coordinates mm, offset by the base point.
    /// </summary>
    internal static class SingleLineSample
    {
        /// <summary>
        /// The first four Lines entries are the outer rectangle.
        /// </summary>
        internal const int OuterLineCount = 4;

        internal static readonly double[][] Lines = new double[][] {
            new double[]{0,0,9000,0}, new double[]{9000,0,9000,7000},
            new double[]{9000,7000,0,7000}, new double[]{0,7000,0,0},
            new double[]{0,4000,1550,4000},                       // wall at y=4000 with door gaps
            new double[]{2450,4000,4300,4000},
            new double[]{5200,4000,6800,4000}, new double[]{7700,4000,9000,4000},
            new double[]{4000,4000,4000,7000},                    // internal wall
            new double[]{5500,4000,5500,7000},
            new double[]{6000,0,6000,1050},                       // internal wall with a door gap
            new double[]{6000,1950,6000,3000}, new double[]{6000,3000,9000,3000}};

        internal static readonly double[][] Arcs = new double[][] {
            new double[]{2450,4000,900,90,180}, new double[]{7700,4000,900,90,180}};

        internal static readonly (double, double, string)[] Labels = new (double, double, string)[] {
            (2500,2000,"LIVING"), (7500,1500,"KITCHEN"), (2000,5500,"BED ROOM"),
            (7200,5500,"MASTER BED"), (4750,5500,"TOILET")};

        internal static readonly double[][] Dims = new double[][] {
            new double[]{0,0,9000,0,4500,-800}, new double[]{0,0,0,7000,-800,3500},
            new double[]{0,7000,4000,7000,2000,7800}, new double[]{9000,4000,9000,7000,9800,5500}};

        internal static System.Collections.Generic.List<SourceShape> Shapes(Point3d b)
        {
            // Every coordinate is offset by the base point b, so the fixture can be placed
            // anywhere in the drawing.
            Point3d P(double x, double y) { return new Point3d(b.X + x, b.Y + y, 0); }
            var shapes = new System.Collections.Generic.List<SourceShape>();
            int n = 0;
            foreach (var l in Lines)
                shapes.Add(new SourceShape {
                    Id = string.Format("sl{0}", ++n), Kind = "line", Layer = "P-SL",
                    Pts = { P(l[0], l[1]), P(l[2], l[3]) }, Anchor = P((l[0] + l[2]) / 2, (l[1] + l[3]) / 2) });
            foreach (var ar in Arcs)
                shapes.Add(new SourceShape {
                    Id = string.Format("sl{0}", ++n), Kind = "arc", Layer = "P-DOOR",
                    Center = P(ar[0], ar[1]), Radius = ar[2],
                    SweepDeg = ar[4] - ar[3], Pts = { P(ar[0] + ar[2] * Math.Cos(ar[3] * Math.PI / 180),
                                                        ar[1] + ar[2] * Math.Sin(ar[3] * Math.PI / 180)),
                                                      P(ar[0] + ar[2] * Math.Cos(ar[4] * Math.PI / 180),
                                                        ar[1] + ar[2] * Math.Sin(ar[4] * Math.PI / 180)) },
                    Anchor = P(ar[0], ar[1]) });
            foreach (var t in Labels)
                shapes.Add(new SourceShape {
                    Id = string.Format("sl{0}", ++n), Kind = "text", Layer = "P-TXT",
                    Text = t.Item3, Pts = { P(t.Item1, t.Item2) }, Anchor = P(t.Item1, t.Item2) });
            foreach (var d in Dims)
                shapes.Add(new SourceShape {
                    Id = string.Format("sl{0}", ++n), Kind = "dimension", Layer = "P-DIM",
                    Measurement = P(d[0], d[1]).DistanceTo(P(d[2], d[3])),
                    Pts = { P(d[0], d[1]), P(d[2], d[3]) }, Anchor = P(d[4], d[5]) });
            return shapes;
        }
    }
}

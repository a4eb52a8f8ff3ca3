using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The ADOPT rule, run after the default rules over a plain double-line plan. The pair rule
    /// leaves one wall per pair of faces, cut at every door gap and junction; this rule folds the
    /// stray face pieces into their walls, meets the wall ends at their junctions, and rebuilds the
    /// walls as one centerline network: collinear runs of one width merge into one wall across their
    /// door gaps, the walls on the outer loop are exterior, each closed loop is a room named by the
    /// label inside it, and each bridged gap is an opening (the door swing read beside it when there
    /// is one). The printed dimensions are checked against the network, and a note maps the source
    /// layers onto what they became.
    /// </summary>
    internal sealed class AdoptPlanRule : IIngestRule
    {
        private const double SnapMm = 30.0;
        private const double MinRoomAreaMm2 = 1.5e6;

        public string Name => "adopt plan";

        public void Run(ClassifyContext ctx)
        {
            var m = ctx.Model;
            var pairs = m.Items.Where(c => c.Kind == CandidateKind.Wall && c.Path.Count >= 2).ToList();
            if (pairs.Count > 0) Rebuild(ctx, pairs);
            LayerMap(ctx);
        }

        static void Rebuild(ClassifyContext ctx, List<Candidate> pairs)
        {
            var m = ctx.Model;
            double f = ctx.MmPerUnit, snap = SnapMm / f;
            AbsorbFaces(ctx, pairs);
            MeetEnds(pairs, snap);

            var segs = new List<CenterlineNet.Seg>();
            for (int i = 0; i < pairs.Count; i++)
                for (int k = 0; k + 1 < pairs[i].Path.Count; k++)
                    if (pairs[i].Path[k].DistanceTo(pairs[i].Path[k + 1]) > snap * 2)
                        segs.Add(new CenterlineNet.Seg { A = pairs[i].Path[k], B = pairs[i].Path[k + 1],
                                                         Src = pairs[i].SourceIds.FirstOrDefault() ?? "", Owner = i });
            if (segs.Count == 0) return;
            var net = CenterlineNet.Build(segs, snap);
            var bridges = CenterlineNet.BridgeGaps(net, SingleLineNetworkRule.MinGapMm / f, SingleLineNetworkRule.MaxGapMm / f);
            CenterlineNet.WalkFaces(net);
            double minArea = MinRoomAreaMm2 / (f * f);
            // Without one closed loop the exterior cannot be told from the loops, and each pair
            // keeps the role its width and layer gave it.
            bool loops = net.Faces.Any(fc => fc.Signed > minArea);
            string RoleOf(CenterlineNet.Edge e) => loops ? CenterlineNet.RoleOf(net, e) : pairs[e.Owner].Role;
            // A run changes wall where its measured width changes.
            var chains = CenterlineNet.BuildChains(net, e => RoleOf(e) + "|" + Math.Round(ctx.Mm(pairs[e.Owner].Width)));

            var walls = new List<Candidate>();
            var reused = new HashSet<Candidate>();
            foreach (var ch in chains)
            {
                var owners = ch.Edges.Select(ei => pairs[net.Edges[ei].Owner]).Distinct().ToList();
                var w = owners.FirstOrDefault(o => !reused.Contains(o)) ?? m.Add(CandidateKind.Wall);
                reused.Add(w);
                int gaps = ch.Edges.Count(ei => net.Edges[ei].Bridge);
                double width = owners[0].Width;
                w.Path = ch.NodePath.Select(i => net.Nodes[i]).ToList();
                w.Width = width;
                w.Role = RoleOf(net.Edges[ch.Edges[0]]);
                w.Confidence = owners.Max(o => o.Confidence);
                w.SourceIds = owners.SelectMany(o => o.SourceIds).Distinct().ToList();
                w.Note = $"paired faces {ctx.Mm(width):0} mm apart" +
                         (owners.Count > 1 ? $", {owners.Count} runs merged" : "") +
                         (gaps > 0 ? $" across {gaps} opening gap(s)" : "") +
                         (loops ? (w.Role == "EXT-WALLS" ? ", on the outer loop" : ", inside the loops") : "");
                walls.Add(w);
            }
            // The pairs now folded into a merged wall go; one the network could not take stays.
            var inNet = new HashSet<int>(net.Edges.Select(e => e.Owner));
            for (int i = 0; i < pairs.Count; i++)
                if (inNet.Contains(i) && !reused.Contains(pairs[i])) m.Items.Remove(pairs[i]);

            // ---- the bridged gaps: the door read beside a gap moves into it, else the gap decides
            var placed = new HashSet<Candidate>();
            foreach (int bi in bridges)
            {
                var be = net.Edges[bi];
                Point3d a = net.Nodes[be.A], b = net.Nodes[be.B];
                var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
                double gap = a.DistanceTo(b), reach = Math.Max(gap, ctx.Src(600.0));
                string role = be.Chain >= 0 ? walls[be.Chain].Role : RoleOf(be);
                var op = m.Items.Where(c => c.Kind == CandidateKind.Opening && !placed.Contains(c)
                                            && (c.HingeHint ?? c.Center).DistanceTo(mid) <= reach)
                                .OrderBy(c => (c.HingeHint ?? c.Center).DistanceTo(mid)).FirstOrDefault();
                if (op == null)
                {
                    placed.Add(CenterlineNet.GapOpening(ctx, mid, gap, be.Src, role));
                    continue;
                }
                // Centred on the gap, not on its hinge: the swing's ends go, or the build shifts it half a width again.
                op.Center = mid; op.Width = gap; op.Path.Clear();
                op.Confidence = Math.Min(0.9, op.Confidence + 0.15);
                op.Note += $" · set in the {ctx.Mm(gap):0} mm face gap";
                if (!op.SourceIds.Contains(be.Src)) op.SourceIds.Add(be.Src);
                placed.Add(op);
            }

            // ---- the loops: each is a room, named by the label inside it
            var labelled = m.Items.Where(c => c.Kind == CandidateKind.Room && c.Path.Count < 3).ToList();
            var texts = ctx.Free.Where(s => s.Kind == "text").ToList();
            int unnamed = 0;
            foreach (var face in net.Faces.Where(fc => fc.Signed > minArea))
            {
                CenterlineNet.FacePolygon(net, face, ei => net.Edges[ei].Chain >= 0 ? walls[net.Edges[ei].Chain].Width / 2.0 : 0.0,
                                          out var poly, out var offs);
                if (poly.Count < 3) continue;
                var inset = CenterlineNet.InsetLoop(poly, offs, 1200.0 / f);
                var path = inset.Count >= 3 ? inset : poly;
                var srcs = face.EdgeIdx.Select(ei => net.Edges[ei].Src).Distinct();
                var inside = labelled.Where(r => RoomGeometry.Contains(poly, r.Center)).ToList();
                Candidate room;
                if (inside.Count > 0)
                {
                    room = inside[0];
                    labelled.Remove(room);
                    room.Confidence = 0.8;
                    room.Note += " · bounded by its loop of walls";
                    if (inside.Count > 1)
                    {
                        // Two labels in one loop: the wall between them is missing from the drawing.
                        string others = string.Join("', '", inside.Skip(1).Select(r => r.Name));
                        room.Confidence = 0.5;
                        room.Note += $" — HOLDS {inside.Count} LABELS ('{room.Name}' + '{others}'): a dividing wall is missing";
                        foreach (var r in inside.Skip(1)) r.Note += $" · in the same loop as {room.Label}";
                        m.Notes.Add($"MERGED LOOP: room '{room.Name}' holds the labels '{others}' too — a dividing wall is " +
                                    "probably missing; review before building");
                    }
                }
                else
                {
                    room = m.Add(CandidateKind.Room);
                    var txt = texts.FirstOrDefault(t => RoomGeometry.Contains(poly, t.Anchor));
                    if (txt != null)
                    {
                        texts.Remove(txt);
                        ctx.Consume(txt);
                        room.Name = (txt.Text ?? "").Trim();
                        room.SourceIds.Add(txt.Id);
                        room.Confidence = 0.7;
                        room.Note = $"loop of walls named by the '{room.Name}' label";
                    }
                    else { unnamed++; room.Confidence = 0.6; room.Note = "loop of walls, unnamed"; }
                    room.Center = txt != null ? txt.Anchor : RoomGeometry.Centroid(poly);
                }
                room.Path = path;
                foreach (var sid in srcs) if (!room.SourceIds.Contains(sid)) room.SourceIds.Add(sid);
            }
            if (unnamed > 0)
                m.Notes.Add($"{unnamed} loop(s) of walls have no label inside — the room(s) stay unnamed (name them in review)");

            // The dimensions were claimed (and counted) by the dimension rule; here they are checked.
            CenterlineNet.ApplyDimensions(ctx, ctx.Shapes.Where(s => s.Kind == "dimension").ToList(), walls, net, false);
        }

        // Face lines the pair rule left over beside a wall (its face cut at a junction, or a face
        // piece with no partner) are that wall's: the wall is lengthened over them. On a wall-ish
        // layer the single-line rule took such a piece for a wall of its own (its one line as drawn),
        // which goes once its line is folded in.
        static void AbsorbFaces(ClassifyContext ctx, List<Candidate> pairs)
        {
            var single = pairs.Where(w => w.SourceIds.Count == 1
                                          && ctx.Shapes.Any(s => s.Id == w.SourceIds[0] && s.Pts.SequenceEqual(w.Path))).ToList();
            foreach (var s in ctx.Free.Concat(ctx.Shapes.Where(s => single.Any(w => w.SourceIds[0] == s.Id)))
                                 .Where(s => s.Kind == "line" || s.Kind == "polyline").ToList())
            {
                var segs = IngestClassifier.Segments(s);
                if (segs.Count != 1) continue;
                var g = segs[0];
                foreach (var w in pairs.Where(w => w.Path.Count == 2 && !single.Contains(w)).ToList())
                {
                    Point3d a = w.Path[0], b = w.Path[1];
                    double len = a.DistanceTo(b);
                    if (len < 1e-9) continue;
                    Vector3d u = (b - a) / len, n = new Vector3d(-u.Y, u.X, 0);
                    if (Math.Abs(u.DotProduct(g.Dir)) < CenterlineNet.CosCollinear) continue;
                    double oa = (g.A - a).DotProduct(n), ob = (g.B - a).DotProduct(n);
                    double half = w.Width / 2, slack = Math.Max(half * 0.2, ctx.Src(20.0));
                    if (Math.Abs(Math.Abs(oa) - half) > slack || Math.Abs(Math.Abs(ob) - half) > slack) continue;
                    double t0 = Math.Min((g.A - a).DotProduct(u), (g.B - a).DotProduct(u));
                    double t1 = Math.Max((g.A - a).DotProduct(u), (g.B - a).DotProduct(u));
                    // beside the wall or touching one of its ends within a wall width
                    if (t1 < -w.Width || t0 > len + w.Width) continue;
                    w.Path = new List<Point3d> { a + u * Math.Min(0, t0), a + u * Math.Max(len, t1) };
                    w.SourceIds.Add(s.Id);
                    ctx.Consume(s);
                    var taken = single.FirstOrDefault(o => o.SourceIds[0] == s.Id);
                    if (taken != null) { pairs.Remove(taken); ctx.Model.Items.Remove(taken); }
                    break;
                }
            }
        }

        // A face pair stops at the face of the wall it meets, half that wall's width short of its
        // centerline (or runs past it at an outer corner): each end is moved onto the centerline of
        // the wall it meets, within both half widths.
        static void MeetEnds(List<Candidate> walls, double snap)
        {
            foreach (var w in walls.Where(w => w.Path.Count == 2))
                for (int end = 0; end < 2; end++)
                {
                    Point3d p = w.Path[end], q = w.Path[1 - end];
                    double len = p.DistanceTo(q);
                    if (len < 1e-9) continue;
                    Vector3d u = (p - q) / len;
                    double bestT = double.MaxValue; bool meets = false;
                    foreach (var o in walls.Where(o => o != w))
                        for (int k = 0; k + 1 < o.Path.Count; k++)
                        {
                            Point3d oa = o.Path[k], ob = o.Path[k + 1];
                            double olen = oa.DistanceTo(ob);
                            if (olen < 1e-9) continue;
                            Vector3d v = (ob - oa) / olen;
                            double den = u.X * v.Y - u.Y * v.X;
                            if (Math.Abs(den) < 0.5) continue;   // parallel or a shallow crossing
                            Vector3d d = oa - p;
                            double t = (d.X * v.Y - d.Y * v.X) / den, s = (d.X * u.Y - d.Y * u.X) / den;
                            double reach = (w.Width + o.Width) / 2 + snap;
                            if (s < -reach || s > olen + reach) continue;
                            if (Math.Abs(t) <= snap) { meets = true; break; }
                            if (Math.Abs(t) <= reach && t > -len / 2 && Math.Abs(t) < Math.Abs(bestT)) bestT = t;
                        }
                    if (meets || bestT == double.MaxValue) continue;
                    var path = new List<Point3d>(w.Path);
                    path[end] = p + u * bestT;
                    w.Path = path;
                }
        }

        // Which source layers fed which kind of candidate, for the reviewer to check the reading.
        static void LayerMap(ClassifyContext ctx)
        {
            var layerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in ctx.Shapes) if (!layerOf.ContainsKey(s.Id)) layerOf[s.Id] = s.Layer ?? "";
            var map = new Dictionary<string, SortedDictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Count(string id, string what)
            {
                // A shape counts once, for the first kind it fed: a wall face that also bounds a
                // room or holds an opening gap is read as a wall.
                if (!layerOf.TryGetValue(id, out string layer) || !counted.Add(id)) return;
                if (!map.TryGetValue(layer, out var kinds)) map[layer] = kinds = new SortedDictionary<string, int>();
                kinds[what] = kinds.TryGetValue(what, out int n) ? n + 1 : 1;
            }
            foreach (var c in ctx.Model.Items.OrderBy(c => c.Kind))
                foreach (var id in c.SourceIds) Count(id, c.Kind.ToString().ToLowerInvariant() + "s");
            foreach (var s in ctx.Shapes.Where(s => s.Kind == "dimension")) Count(s.Id, "dimensions");
            foreach (var s in ctx.Free) Count(s.Id, "unclassified");
            if (map.Count == 0) return;
            ctx.Model.Notes.Add("layer map: " + string.Join(", ", map.OrderBy(kv => kv.Key).Select(kv =>
                (kv.Key.Length > 0 ? kv.Key : "(no layer)") + " → " +
                string.Join(" + ", kv.Value.Select(k => $"{k.Key} ({k.Value} shape(s))")))));
        }
    }
}

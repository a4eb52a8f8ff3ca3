using System;
using System.Collections.Generic;
using System.Linq;
using AA = Autodesk.AutoCAD.ApplicationServices.Application;
using AcApp = Autodesk.AutoCAD.ApplicationServices;
using DB = Autodesk.AutoCAD.DatabaseServices;
using Geo = Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Classifier for captured source shapes: runs an ordered rule pipeline over them and
    /// collects the resulting candidates; whatever no rule claims is left unclassified.
    /// </summary>
    public static class IngestClassifier
    {
        /// <summary>Rule pipeline, in order: each rule claims primitives and adopts candidates.
        /// Dimensions and solid columns come first; door arcs before walls; walls before
        /// block/text rules.</summary>
        public static List<IIngestRule> DefaultRules() => new List<IIngestRule>
        {
            new DimensionRule(),
            new ColumnRule(),
            new DoorArcRule(),
            new WallPairRule(),
            new SingleLineWallRule(),
            new BlockRule(),
            new RoomTextRule(),
        };

        /// <summary>Unclassified primitives (after the modality + default rules) are offered to
        /// the hosted model as one batch. Anything it proposes is capped at AI confidence and
        /// flagged for review. Null = offline (unclassified shapes are just listed).</summary>
        public static Func<IReadOnlyList<SourceShape>, List<Candidate>> AiAssist;

        /// <summary>Classification of the shapes: dimensions, columns, door swings, paired-face
        /// walls, single-line walls, blocks and room labels. Whatever's left lands in
        /// CandidateModel.Unclassified.</summary>
        public static CandidateModel Classify(
            List<SourceShape> shapes,
            Calibration cal,
            IEnumerable<IIngestRule> modalityRules = null,
            IEnumerable<IIngestRule> postRules = null)
        {
            var model = new CandidateModel { Cal = cal ?? new Calibration() };
            var ctx = new ClassifyContext
            {
                Shapes = shapes ?? new List<SourceShape>()
                , Model = model
            };
            // Order matters because each rule sees only what earlier rules left free. Modality
            // rules run before the defaults, and post rules get the remainder.
            foreach (var rule in (modalityRules ?? Enumerable.Empty<IIngestRule>())
                .Concat(DefaultRules())
                .Concat(postRules ?? Enumerable.Empty<IIngestRule>()))
            {
                // A throwing rule is skipped. Anything it consumed or added before throwing is
                // kept.
                try { rule.Run(ctx); }
                catch { /* a rule must never break classification */ }
            }
            // AI-assist — hosted model gets the unclassified rest to propose from (capped).
            if (AiAssist != null)
            {
                var rest = ctx.Free.ToList();
                if (rest.Count > 0)
                {
                    try
                    {
                        foreach (var p in AiAssist(rest) ?? new List<Candidate>())
                        {
                            // AI proposals never exceed 0.6 confidence, whatever the model
                            // reports.
                            p.Confidence = Math.Min(p.Confidence, 0.6);
                            // Appends the review flag. The trim drops the leading separator when
                            // there was no prior note.
                            p.Note = (p.Note + " · AI-assist — confirm in review").TrimStart(' ', '·');
                            model.Adopt(p);
                            // Marks the proposal's sources as claimed so they drop out of
                            // Unclassified. Ids the model invents are added as well.
                            foreach (var pid in p.SourceIds)
                                ctx.Consumed.Add(pid);
                        }
                    }
                    catch { /* offline / malformed answer — rest stays unclassified */ }
                }
            }
            // Whatever the rules didn't claim.
            model.Unclassified = ctx.Free.ToList();
            return model;
        }

        /// <summary>All segments (edges) of a line/polyline primitive, in world space.
        /// Closed polylines yield the closing edge too.</summary>
        internal static List<Seg> Segments(SourceShape s)
        {
            var segs = new List<Seg>();
            if (s.Kind != "line" && s.Kind != "polyline") return segs;
            int n = s.Pts.Count;
            // The closing edge is added only when the polyline is closed, has three or more
            // points, and its ends don't already coincide. This avoids a zero-length duplicate
            // edge.
            int last = (s.Closed && n >= 3 && s.Pts[0].DistanceTo(s.Pts[n - 1]) > 1e-6) ? n : n - 1;
            for (int k = 0; k < last; k++)
            {
                var a = s.Pts[k];
                var b = s.Pts[(k + 1) % n];
                // Skips degenerate edges, such as repeated vertices, so Dir never normalises a
                // zero vector.
                if (a.DistanceTo(b) <= 1e-6) continue;
                segs.Add(new Seg { A = a, B = b, SrcId = s.Id, Layer = s.Layer });
            }
            return segs;
        }

        /// <summary>Bounding-box width/height and centre of a point list.</summary>
        internal static void Bounds(IList<Geo.Point3d> pts,
            out double w, out double h, out Geo.Point3d centre)
        {
            // With an empty list, the extremes stay at MaxValue and MinValue, and the width and
            // height come out as large negatives.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts)
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }
            w = maxX - minX; h = maxY - minY;
            centre = new Geo.Point3d((minX + maxX) / 2, (minY + maxY) / 2, 0);
        }

        internal struct Seg
        {
            public Geo.Point3d A, B;
            public string SrcId, Layer;
            public double Len => A.DistanceTo(B);
            public Geo.Vector3d Dir => (B - A).GetNormal();
        }
    }

    /// <summary>Claims the dimension primitives (counting them) so they don't resurface as
    /// unclassified.</summary>
    internal sealed class DimensionRule : IIngestRule
    {
        public string Name => "dimensions";
        public void Run(ClassifyContext ctx)
        {
            foreach (var dim in ctx.Free.Where(s => s.Kind == "dimension").ToList())
            {
                ctx.Model.DimsRead++;
                ctx.Consume(dim);
            }
        }
    }

    /// <summary>Closed rectangles/circles of a column-ish size (150–1000 mm, not wider than
    /// 3:1). A filled hatch near the centre is folded in as source.</summary>
    internal sealed class ColumnRule : IIngestRule
    {
        public string Name => "columns";
        public void Run(ClassifyContext ctx)
        {
            var hatchCandidates = ctx.Free.Where(s => s.Kind == "hatch" && s.Filled).ToList();
            foreach (var s in ctx.Free.ToList())
            {
                Geo.Point3d centre; double w, d;
                bool round = s.Kind == "circle";
                if (round) { w = d = s.Radius * 2; centre = s.Center; }
                else if (s.Kind == "polyline" && s.Closed && s.Pts.Count >= 4 && s.Pts.Count <= 6)
                    IngestClassifier.Bounds(s.Pts, out w, out d, out centre);
                else continue;
                double wm = ctx.Mm(w), dm = ctx.Mm(d);
                // Both sides must fall within 150–1000 mm.
                if (wm < 150 || wm > 1000 || dm < 150 || dm > 1000) continue;
                if (Math.Max(wm, dm) > 3 * Math.Min(wm, dm)) continue; // wall-like proportions
                double conf = 0.6; string note = round ? "small circle" : "small closed rectangle";
                if (ClassifyContext.LayerHint(s, "COL")) { conf += 0.2; note += ", column-ish layer"; }
                // A filled hatch whose anchor lies within one width and one depth of the centre
                // counts as the column's fill. That window is twice the shape's own extent.
                var fill = hatchCandidates.FirstOrDefault(h =>
                    Math.Abs(h.Anchor.X - centre.X) <= w && Math.Abs(h.Anchor.Y - centre.Y) <= d);
                // The fill bonus is applied once, whether it comes from a nearby hatch or from the
                // shape itself being filled.
                if (fill != null || s.Filled) { conf += 0.1; note += ", filled"; }
                var c = ctx.Model.Add(CandidateKind.Column);
                c.Center = centre; c.SizeA = w; c.SizeB = d; c.Round = round;
                c.Confidence = Math.Min(conf, 0.95); c.Note = note;
                c.SourceIds.Add(s.Id);
                ctx.Consume(s);
                // The hatch is removed so a second column cannot claim the same fill.
                if (fill != null) { c.SourceIds.Add(fill.Id); ctx.Consume(fill); hatchCandidates.Remove(fill); }
            }
        }
    }

    /// <summary>Door swing arcs — radius 600–1500 mm, sweep 60–120°. The radius is taken as
    /// the door width.</summary>
    internal sealed class DoorArcRule : IIngestRule
    {
        public string Name => "door swings";

        public void Run(ClassifyContext ctx)
        {
            foreach (var a in ctx.Free.Where(s => s.Kind == "arc").ToList())
            {
                double rMm = ctx.Mm(a.Radius);
                // Arcs outside a 60–120° sweep or a 600–1500 mm radius are left for other rules.
                if (a.SweepDeg < 60 || a.SweepDeg > 120 || rMm < 600 || rMm > 1500) continue;
                double conf = 0.55; string note = $"door-swing arc (r {rMm:0} mm, {a.SweepDeg:0}°)";
                if (ClassifyContext.LayerHint(a, "DOOR")) { conf += 0.2; note += ", door-ish layer"; }
                var c = ctx.Model.Add(CandidateKind.Opening);
                c.Family = "door"; c.Center = a.Center; c.Width = a.Radius; // leaf length ≈ radius
                c.Path = new List<Geo.Point3d>(a.Pts);                       // the swing, for review rendering
                c.Confidence = Math.Min(conf, 0.95); c.Note = note;
                c.SourceIds.Add(a.Id);
                // The swing rotation is recorded from the arc in addition to the centre and width
                // set above.
                CenterlineNet.SetArcSwing(c, a);
                ctx.Consume(a);
            }
        }
    }

    /// <summary>Two parallel, overlapping segments ~50–600 mm apart are the two faces of a
    /// wall. Emits centerline walls with the face gap as width.</summary>
    internal sealed class WallPairRule : IIngestRule
    {
        private sealed class Pair
        {
            public IngestClassifier.Seg I, J;
            public int Ii, Ji;
            public double Gap, Overlap, T0, T1;
        }

        public string Name => "wall pairs";

        public void Run(ClassifyContext ctx)
        {
            var lineSrcs = new List<SourceShape>();
            var segs = new List<IngestClassifier.Seg>();
            foreach (var s in ctx.Free)
            {
                // Edges shorter than 80 mm are dropped before pairing. A shape with no remaining
                // edges is not a pairing source.
                var ss = IngestClassifier.Segments(s).Where(g => ctx.Mm(g.Len) >= 80).ToList();
                if (ss.Count == 0) continue;
                lineSrcs.Add(s);
                segs.AddRange(ss);
            }

            var pairs = new List<Pair>();
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                {
                    var a = segs[i]; var b = segs[j];
                    // 0.9986 is cos 3°. Anti-parallel segments pass too, because the absolute
                    // value is taken.
                    if (Math.Abs(a.Dir.DotProduct(b.Dir)) < 0.9986) continue; // within ~3 degrees of parallel
                    var n = new Geo.Vector3d(-a.Dir.Y, a.Dir.X, 0);
                    double ga = (b.A - a.A).DotProduct(n), gb = (b.B - a.A).DotProduct(n);
                    // Segments that cross a's line, or touch it with an end (sign 0 against
                    // non-zero), are rejected. The gap is only meaningful when b lies wholly on
                    // one side.
                    if (Math.Sign(ga) != Math.Sign(gb)) continue; // b must lie wholly on one side of a
                    double gap = (Math.Abs(ga) + Math.Abs(gb)) / 2;
                    double gapMm = ctx.Mm(gap);
                    // Both ends of b must sit at nearly the same distance from a. They may differ
                    // by up to 15% of the gap or 20 mm, whichever is larger, so slightly skewed
                    // faces still pair.
                    if (gapMm < 50 || gapMm > 600 || Math.Abs(Math.Abs(ga) - Math.Abs(gb)) > Math.Max(gap * 0.15, ctx.Src(20))) continue;
                    // Overlap of b's projection onto a.
                    double t0 = (b.A - a.A).DotProduct(a.Dir), t1 = (b.B - a.A).DotProduct(a.Dir);
                    if (t0 > t1) { double tmp = t0; t0 = t1; t1 = tmp; }
                    // Clamps b's projected span to a's extent [0, a.Len]; a negative result means
                    // no overlap and fails the length test below. E.g. a.Len 3000, t 2500..4200
                    // gives overlap 500.
                    double ov0 = Math.Max(0.0, t0), ov1 = Math.Min(a.Len, t1), overlap = ov1 - ov0;
                    // Requires the shared run to be at least 400 mm and 1.5× the gap, and at least
                    // half the shorter segment. A 200 mm gap therefore needs 400 mm of overlap, a
                    // 300 mm gap needs 450 mm.
                    if (ctx.Mm(overlap) < Math.Max(400, 1.5 * gapMm) || overlap < 0.5 * Math.Min(a.Len, b.Len)) continue;
                    pairs.Add(new Pair { I = a, J = b, Ii = i, Ji = j, Gap = gap, Overlap = overlap, T0 = ov0, T1 = ov1 });
                }

            var used = new bool[segs.Count];
            // Greedy matching with the longest overlap first. Each segment joins at most one wall,
            // so a face between two parallel lines goes to the stronger pairing.
            foreach (var p in pairs.OrderByDescending(p => p.Overlap))
            {
                if (used[p.Ii] || used[p.Ji]) continue;
                used[p.Ii] = used[p.Ji] = true;
                var n = new Geo.Vector3d(-p.I.Dir.Y, p.I.Dir.X, 0); // unit normal
                // The side is measured from J's start against I's normal. The offset of half the
                // gap moves I's overlap span onto the midline between the faces.
                double side = Math.Sign((p.J.A - p.I.A).DotProduct(n));
                var off = n * (side * p.Gap / 2);
                var c0 = p.I.A + p.I.Dir * p.T0 + off; // centerline = midpoint of the two faces
                var c1 = p.I.A + p.I.Dir * p.T1 + off;
                double widthMm = ctx.Mm(p.Gap);
                double conf = 0.7; string note = $"paired faces {widthMm:0} mm apart";
                if (p.I.Layer.IndexOf("WALL", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.J.Layer.IndexOf("WALL", StringComparison.OrdinalIgnoreCase) >= 0) { conf += 0.15; note += ", wall-ish layer"; }
                // A small bonus when the width is within 15 mm of a common wall thickness.
                if (new[] { 100.0, 115, 150, 200, 230, 300 }.Any(w => Math.Abs(widthMm - w) <= 15)) conf += 0.05;
                // A layer word on the first face decides the role, INT before EXT. Without one,
                // 180 mm or more reads as external.
                string role = p.I.Layer.IndexOf("INT", StringComparison.OrdinalIgnoreCase) >= 0 ? "INT-WALLS"
                    : p.I.Layer.IndexOf("EXT", StringComparison.OrdinalIgnoreCase) >= 0 ? "EXT-WALLS"
                    : widthMm >= 180 ? "EXT-WALLS" : "INT-WALLS";
                var cand = ctx.Model.Add(CandidateKind.Wall);
                cand.Path = new List<Geo.Point3d> { new Geo.Point3d(c0.X, c0.Y, 0), new Geo.Point3d(c1.X, c1.Y, 0) };
                cand.Width = p.Gap; cand.Role = role;
                cand.Confidence = Math.Min(conf, 0.95); cand.Note = note;
                cand.SourceIds.Add(p.I.SrcId);
                if (p.J.SrcId != p.I.SrcId) cand.SourceIds.Add(p.J.SrcId);
            }
            foreach (var s in lineSrcs)
            {
                var idx = Enumerable.Range(0, segs.Count).Where(k => segs[k].SrcId == s.Id).ToList();
                // The source shape is consumed only when at least half of its kept segments (those
                // of 80 mm or more) were paired. Otherwise the shape stays free, and a later
                // single-line rule can still claim it.
                if (idx.Count > 0 && idx.Count(k => used[k]) * 2 >= idx.Count) ctx.Consume(s);
            }
        }
    }

    /// <summary>Single-line rule — a wall-ish-layer line (or polyline) ≥ 800 mm counts as a
    /// centerline when nothing paired it. Width defaults to config (low confidence, flagged).</summary>
    internal sealed class SingleLineWallRule : IIngestRule
    {
        public string Name => "single-line walls";

        public void Run(ClassifyContext ctx)
        {
            foreach (var s in ctx.Free.Where(s => s.Kind == "line" || s.Kind == "polyline").ToList())
            {
                if (!ClassifyContext.LayerHint(s, "WALL", "CENTER", "CNTR")) continue;
                var segs = IngestClassifier.Segments(s);
                if (segs.Count == 0) continue;
                // Total length across all edges must reach 800 mm, so a polyline may qualify even
                // if every edge is short.
                if (ctx.Mm(segs.Sum(g => g.Len)) < 800) continue;
                var c = ctx.Model.Add(CandidateKind.Wall);
                c.Path = new List<Geo.Point3d>(s.Pts);
                // The default width is converted from mm into source units to match the widths set
                // by the paired rule.
                c.Width = ctx.Src(Config.DefaultWallWidth); c.Role = "INT-WALLS";
                c.Confidence = 0.45; c.Note = "single line — centerline assumed, width defaulted (confirm in review)";
                c.SourceIds.Add(s.Id);
                ctx.Consume(s);
            }
        }
    }

    /// <summary>Block references — a window-ish or door-ish block becomes an Opening;
    /// furniture words map onto catalog roles (0.65 base, 0.75 on a furniture-ish layer).</summary>
    internal sealed class BlockRule : IIngestRule
    {
        private static readonly (string Word, string Role)[] RoleWords =
        {
            ("SOFA", "sofa"), ("COUCH", "sofa"), ("SINGLE_BED", "bed-single"), ("BED", "bed-double"),
            ("CHAIR", "chair"), ("DINING", "table"), ("TABLE", "table"),
            ("WARDROBE", "wardrobe"), ("CUPBOARD", "wardrobe"), ("CLOSET", "wardrobe"),
            ("TOILET", "wc"), ("WC", "wc"), ("BASIN", "washbasin"), ("SINK", "sink"),
            ("BATHTUB", "bathtub"), ("TUB", "bathtub"), ("SHOWER", "shower"),
            ("FRIDGE", "fridge"), ("REFRIG", "fridge"), ("STOVE", "stove"), ("COOK", "stove"), ("HOB", "stove"),
            ("CAR", "car"), ("TREE", "plant"), ("PLANT", "plant")
        };

        public string Name => "blocks";

        public void Run(ClassifyContext ctx)
        {
            foreach (var s in ctx.Free.Where(s => s.Kind == "block").ToList())
            {
                string name = (s.Text ?? "").ToUpperInvariant();
                // Window tests run before door tests, so a block whose name has both is taken as a
                // window.
                if (name.Contains("WIN") || name.Contains("GLAZ") || ClassifyContext.LayerHint(s, "GLAZ", "WIN"))
                {
                    var c = ctx.Model.Add(CandidateKind.Opening);
                    c.Family = "window"; c.Center = s.Anchor; c.Width = ctx.Src(Config.WindowWidth);
                    c.Confidence = 0.5; c.Note = $"window-ish block '{s.Text}' — width defaulted";
                    c.SourceIds.Add(s.Id);
                    ctx.Consume(s);
                    continue;
                }
                if (name.Contains("DOOR") || ClassifyContext.LayerHint(s, "DOOR"))
                {
                    var c = ctx.Model.Add(CandidateKind.Opening);
                    c.Family = "door";
                    c.Center = s.Anchor; c.Width = ctx.Src(Config.DoorWidth);
                    c.Confidence = 0.5; c.Note = $"door-ish block '{s.Text}' — width defaulted";
                    c.SourceIds.Add(s.Id);
                    ctx.Consume(s);
                    continue;
                }
                // The first match in list order wins. SINGLE_BED is listed before BED so that
                // single beds aren't caught as doubles. Substring matching means a word like CAR
                // also fires inside longer names.
                var hit = RoleWords.FirstOrDefault(rw => name.Contains(rw.Word));
                // A default tuple has a null Role, which means no word matched. Such blocks stay
                // unclassified.
                if (hit.Role != null)
                {
                    var c = ctx.Model.Add(CandidateKind.Furniture);
                    c.Role = hit.Role; c.Center = s.Anchor; c.Rotation = s.Rotation;
                    c.Confidence = ClassifyContext.LayerHint(s, "FURN", "FIXT", "EQPM") ? 0.75 : 0.65;
                    c.Note = $"block '{s.Text}' → catalog role '{hit.Role}'";
                    c.SourceIds.Add(s.Id);
                    ctx.Consume(s);
                }
            }
        }
    }

    /// <summary>Room-name text — the label's position seeds a Room (confidence 0.7).</summary>
    internal sealed class RoomTextRule : IIngestRule
    {
        private static readonly (string Word, string Type)[] TypeWords =
        {
            ("TOILET", "toilet"), ("BATH", "toilet"), ("WC", "toilet"), ("MASTER", "master-bed"),
            ("BED", "bedroom"), ("LIVING", "living"), ("LOUNGE", "living"), ("DINING", "dining"),
            ("KITCHEN", "kitchen"), ("WASH", "toilet"),
            ("BALCONY", "balcony"), ("STUDY", "study"), ("STORE", "store"), ("OFFICE", "office"),
            ("CORRIDOR", "corridor"), ("PASSAGE", "corridor"), ("LOBBY", "corridor"), ("HALL", "corridor")
        };

        public string Name => "room labels";

        internal static string Match(string text)
        {
            string t = (text ?? "").ToUpperInvariant();
            // The first word in list order wins. TOILET, BATH and WC come first, so "MASTER BATH" maps to
            // toilet, and MASTER before BED, so "MASTER BEDROOM" maps to master-bed. No match returns null.
            return TypeWords.FirstOrDefault(tw => t.Contains(tw.Word)).Type;
        }

        public void Run(ClassifyContext ctx)
        {
            foreach (var s in ctx.Free.Where(s => s.Kind == "text").ToList())
            {
                string type = Match(s.Text);
                // Text that names no known room type is left free for later rules or the AI pass.
                if (type == null) continue;
                var c = ctx.Model.Add(CandidateKind.Room);
                c.Center = s.Anchor; c.Name = (s.Text ?? "").Trim(); c.RoomType = type;
                c.Confidence = 0.7;
                c.Note = $"label '{c.Name}' reads as a {RoomTaxonomy.Display(type)} room";
                c.SourceIds.Add(s.Id);
                ctx.Consume(s);
            }
        }
    }
}

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FentaLix
{
    /// <summary>
    /// PlanCritique — the drafter's-eye pass over an existing layout. The checks before it
    /// are local and objective: <see cref="ValidatePlan"/> (invariants), <see cref="Circulation"/>
    /// (reachability/dead ends/exits), <see cref="AdjacencyCheck"/> (program pairs),
    /// <see cref="ClearanceCheck"/> (fixture aisles). A drafter adds the *aggregate* judgements
    /// no single rule encodes — the ones a reviewer flags across a whole plan:
    ///   • GRID ITIS: near-identical room sizes across different programs (the trait that makes
    ///     a layout read as synthetic — every room the same easy slice),
    ///   • PROPORTION: strips / needles (aspect beyond the standard's MaxAspect),
    ///   • DAYLIGHT: every habitable room fronting an exterior wall with a window,
    ///   • PLUMBING: wet areas scattered apart instead of clustered back-to-back,
    ///   • ZONING: private bedrooms opening straight off the social hub with no buffer,
    ///   • CIRC SHARE: corridor band claiming more than ~12% of the floor.
    /// Rule-backed findings cite their knowledge-base id when it is present. Read-only; the
    /// failing findings light up on screen through DryRunHighlight.
    /// </summary>
    internal static class PlanCritique
    {
        private const double OpeningNearMm = 320;       // a door is "serving" a room within this
        private const double FrontageGapMax = 320;      // wall ↔ room edge counted as fronting
        private const double FrontageOverlapMin = 600;  // minimum shared edge length for frontage
        private const double WetClusterGapMax = 2500;   // wet groups further apart than this won't share a plane

        private static readonly HashSet<string> Habitable = new HashSet<string>
        { "living", "dining", "master-bed", "bedroom", "study", "kitchen" };
        private static readonly HashSet<string> DaylightMust = new HashSet<string>
        { "living", "master-bed", "bedroom" };  // hard rule: daylight + exterior air
        private static readonly HashSet<string> Wet = new HashSet<string> { "kitchen", "toilet", "shower-toilet" };

        internal static CritiqueReport Run(FloorModel m, List<KbRule> kb, List<KbAdjacency> adj)
        {
            var rep = new CritiqueReport { Floor = m.FileName };
            // Without rooms every aggregate check would find nothing, so a single failure is
            // returned and the leaf verifiers are not run.
            if (m.Rooms.Count == 0)
            {
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "rooms", Severity = CritiqueSeverity.Fail,
                    Text = "no rooms exist — run detect_rooms (or create_room) first; " +
                           "the critique judges rooms, not bare walls",
                });
                return rep;
            }

            GridItis(m, rep);
            Proportion(m, rep);
            Daylight(m, kb, rep);
            Plumbing(m, kb, rep);
            Zoning(m, kb, rep);
            CirculationShare(m, rep);

            // Leaf verifiers folded in: their findings are objective and cheap, and a critique
            // that omits them asks the drafter to run three more tools for the same plan.
            foreach (string c in Circulation.Analyze(m, kb).Violations)
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "circulation", Severity = CritiqueSeverity.Fail, Text = c,
                });
            foreach (AdjFinding v in AdjacencyCheck.Run(m, "residential", adj).Violations)
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "adjacency",
                    Severity = v.Kind == "no-door" ? CritiqueSeverity.Fail : CritiqueSeverity.Warn,
                    Text = v.A + " " + v.Kind + " " + v.B + ": " + v.Note +
                           (v.Rule.Length > 0 ? " [" + v.Rule + "]" : ""),
                });
            foreach (string c in ClearanceCheck.Run(m, kb).Violations)
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "clearance", Severity = CritiqueSeverity.Warn, Text = c,
                });
            return rep;
        }

        // -- grid itis: room sizes that betray a program-blind layout -------------------

        private static void GridItis(FloorModel m, CritiqueReport rep)
        {
            var hab = m.Rooms.Select(r => new
            {
                Room = r,
                Kind = Circulation.EffectiveType(r.Type, r.Name),
                A = Area(r),
            }).Where(r => Habitable.Contains(r.Kind) && r.A > 0).ToList();
            if (hab.Count < 3) return;

            double mean = hab.Average(r => r.A);
            // Population standard deviation divided by the mean. Example: areas 12, 12.5 and 13 m2
            // have mean 12.5, deviation about 0.41 and spread about 3%, well under the 10%
            // threshold. Dividing by the mean is safe because only areas above zero are kept.
            double spread = Math.Sqrt(hab.Sum(r => Math.Pow(r.A - mean, 2)) / hab.Count) / mean;
            if (spread < 0.10)
            {
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "grid", Severity = CritiqueSeverity.Fail,
                    Text = $"all {hab.Count} habitable rooms are near the same size (spread " +
                           $"{spread:P0} of the {mean:0.0} m2 mean) — an equal grid, not a program: " +
                           "living/master should be the largest, kitchen/study compact; for a " +
                           "residential brief regenerate with generate_layout instead of hand-slicing",
                });
                // Once the whole set reads as a grid, the finer ±5% cluster check would only
                // repeat the point, so it is skipped.
                return;
            }
            // The subtler reviewer tell: different programs measuring the same ±5%.
            foreach (var seed in hab)
            {
                // The ±5% band is taken relative to each seed, so membership is not symmetric: a
                // 10.0 m2 room takes in 10.5, while a 10.5 seed reaches up to about 11.0. The seed
                // counts itself, so three members means the seed plus two others.
                var cluster = hab.Where(r => Math.Abs(r.A - seed.A) <= 0.05 * seed.A).ToList();
                if (cluster.Count < 3 || cluster.Select(c => c.Kind).Distinct().Count() < 2) continue;
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "grid", Severity = CritiqueSeverity.Fail,
                    At = seed.Room.Centroid,
                    Text = $"{cluster.Count} rooms of different programs measure within 5% of " +
                           $"{seed.A:0.0} m2 ({string.Join(", ", cluster.Select(c => c.Room.Name))}) — " +
                           "size rooms to their use, not to a grid",
                });
                // Only the first qualifying cluster is reported, so overlapping clusters do not
                // repeat the same finding.
                break;
            }
        }

        // -- proportion: needle strips a main space must never be ---------------------

        private static void Proportion(FloorModel m, CritiqueReport rep)
        {
            foreach (RoomInfo r in m.Rooms)
            {
                string kind = KindOf(r);
                if (kind.Length == 0 || kind == "corridor") continue;
                double narrow = Circulation.MinDimension(r.Boundary);
                // Rooms less than 1 mm across in their narrowest direction are skipped, which also
                // keeps the aspect ratio from dividing by zero.
                if (narrow < 1) continue;                     // degenerate rooms aren't measurable here
                double length = LongDimension(r.Boundary);
                double maxAspect;
                // Kinds that ResidentialProgram has no standard for make Std throw. Such rooms are
                // skipped instead of aborting the whole critique.
                try { maxAspect = ResidentialProgram.Std(kind).MaxAspect; }
                catch { continue; }
                double aspect = length / narrow;
                // The 0.01 tolerance keeps a room sized exactly at MaxAspect from warning through
                // floating-point rounding.
                if (aspect <= maxAspect + 0.01) continue;
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "proportion", Severity = CritiqueSeverity.Warn,
                    At = r.Centroid,
                    Text = $"'{r.Name}' is {length:0}x{narrow:0} mm (aspect {aspect:0.0} " +
                           $"vs {maxAspect:0.0} max for a {kind}) — a strip, not a room; square " +
                           "it up with edit_wall",
                });
            }
        }

        // -- daylight & air: every habitable room on the envelope, most with glass -----

        private static void Daylight(FloorModel m, List<KbRule> kb, CritiqueReport rep)
        {
            var balconies = m.Rooms
                .Where(r => Circulation.EffectiveType(r.Type, r.Name) == "balcony").ToList();
            foreach (RoomInfo r in m.Rooms)
            {
                string kind = Circulation.EffectiveType(r.Type, r.Name);
                if (!Habitable.Contains(kind)) continue;
                var must = DaylightMust.Contains(kind) ? CritiqueSeverity.Fail : CritiqueSeverity.Warn;
                bool frontage = HasExteriorFrontage(m, r);
                // A balcony is a valid daylight route: sliding door in the sheet + exterior
                // window in the screen wall.
                bool dayOk = balconies.Any(b => m.Openings.Any(o =>
                    IsDoor(o) && Near(o.Center, r.Boundary) && Near(o.Center, b.Boundary)));
                bool glazed = m.Openings.Any(o =>
                    string.Equals(o.Family, "window", StringComparison.OrdinalIgnoreCase)
                    && Near(o.Center, r.Boundary)
                    && m.Walls.Any(w => w.Id == o.WallId
                        && w.Role.StartsWith("EXT", StringComparison.OrdinalIgnoreCase)));
                // No frontage and no balcony route is reported as the harsher finding; the "no
                // window" case is reached only when frontage exists. Rooms in DaylightMust fail,
                // the other habitable rooms warn.
                if (!frontage && !dayOk)
                    rep.Findings.Add(new CritiqueFinding
                    {
                        Aspect = "daylight", Severity = must,
                        At = r.Centroid,
                        Text = Cite(kb, "ROOM-02", $"'{r.Name}' has no exterior wall at all — " +
                                                  "daylight is impossible there; move it to the " +
                                                  "envelope (regenerate the layout or edit_wall)"),
                    });
                else if (!glazed && !dayOk)
                    rep.Findings.Add(new CritiqueFinding
                    {
                        Aspect = "daylight", Severity = must,
                        At = r.Centroid,
                        Text = Cite(kb, "ROOM-02", $"'{r.Name}' fronts the exterior but has no window " +
                                                  "— add_window on its exterior wall"),
                    });
            }
        }

        // -- plumbing: wet rooms want one stack ---------------------------------------

        private static void Plumbing(FloorModel m, List<KbRule> kb, CritiqueReport rep)
        {
            var wet = m.Rooms.Where(r =>
                Wet.Contains(Circulation.EffectiveType(r.Type, r.Name)) ||
                (r.Name ?? "").ToLowerInvariant().Contains("utility")).ToList();
            if (wet.Count < 2) return;
            // Cluster by near-shared walls (union-find; adjacency is what shares a plumbing
            // plane), then judge the clusters apart.
            var cluster = Enumerable.Range(0, wet.Count).ToArray();
            // Find with path halving: each step points i at its grandparent, so repeated lookups
            // flatten the chains. The loop ends at the index that is its own parent, the cluster
            // representative.
            Func<int, int> cl = i => { while (cluster[i] != i) i = cluster[i] = cluster[cluster[i]]; return i; };
            for (int i = 0; i < wet.Count; i++)
                for (int j = i + 1; j < wet.Count; j++)
                    if (RoomsShareWall(wet[i], wet[j])) cluster[cl(i)] = cl(j);
            // Groups are keyed by the representative found after every union is done, so two rooms
            // joined through a third land in the same group even when they share no wall.
            var groups = Enumerable.Range(0, wet.Count).GroupBy(cl).ToList();
            if (groups.Count <= 1) return;
            foreach (var g in groups)
            {
                // With at least two groups, Min always has another group to measure against. A
                // group is flagged only when even its nearest other wet group lies beyond
                // WetClusterGapMax, so two distant clusters each get their own finding.
                double gap = groups.Where(o => o.Key != g.Key)
                    .Min(o => GroupGap(g.Select(i => wet[i]), o.Select(i => wet[i])));
                if (gap <= WetClusterGapMax) continue;
                RoomInfo first = wet[g.First()];
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "plumbing", Severity = CritiqueSeverity.Warn,
                    At = first.Centroid,
                    Text = Cite(kb, "ADJ-04", "wet rooms are scattered: " +
                        $"{Names(g.Select(i => wet[i]))} " +
                        $"sit {gap / 1000:0.0} m from every other wet area — cluster toilets " +
                        "back-to-back and near the kitchen/utility so plumbing shares one plane"),
                });
            }
        }

        // -- zoning: private reached through the social hub, directly -----------------

        private static void Zoning(FloorModel m, List<KbRule> kb, CritiqueReport rep)
        {
            var graph = Circulation.Build(m);
            foreach (CircEdge e in graph.Edges)
            {
                CircNode a = graph.Nodes[e.A], b = graph.Nodes[e.B];
                if (a.Kind != CircNodeKind.Room || b.Kind != CircNodeKind.Room) continue;
                bool bedA = IsBed(a.Type), bedB = IsBed(b.Type);
                if (!((bedA && (b.Type == "living" || b.Type == "dining")) ||
                      (bedB && (a.Type == "living" || a.Type == "dining")))) continue;
                rep.Findings.Add(new CritiqueFinding
                {
                    Aspect = "zoning", Severity = CritiqueSeverity.Warn,
                    At = e.At,
                    Text = Cite(kb, "ADJ-03", $"'{(bedA ? a.Name : b.Name)}' opens directly off the " +
                        $"{(bedA ? b.Type : a.Type)} — no privacy buffer; reach bedrooms from a " +
                        "corridor/hall instead"),
                });
            }
        }

        // -- circulation share: a corridor band compensating for weak placement --------

        private static void CirculationShare(FloorModel m, CritiqueReport rep)
        {
            // Method-group Area applies the same m² fallback as the other checks. A total under 1
            // m2 would make the share meaningless, so the check stops there.
            double total = m.Rooms.Sum(Area);
            if (total < 1) return;
            double circ = m.Rooms.Where(r => Circulation.EffectiveType(r.Type, r.Name) == "corridor").Sum(Area);
            double share = circ / total;
            // Shares of 12% or less pass. Above 12% a warning is added, and above 18% it becomes a
            // failure.
            if (share <= 0.12) return;
            rep.Findings.Add(new CritiqueFinding
            {
                Aspect = "circulation-share",
                Severity = share > 0.18 ? CritiqueSeverity.Fail : CritiqueSeverity.Warn,
                At = m.Rooms.FirstOrDefault(r => Circulation.EffectiveType(r.Type, r.Name) == "corridor")
                      ?.Centroid,
                Text = $"circulation consumes {share:P0} of the floor ({circ:0.0} of {total:0.0} m2) — a " +
                       "corridor should be a compact stub off the living/dining hub (~5-10%); " +
                       "absorb the band into the rooms (edit_wall) or regenerate with generate_layout",
            });
        }

        // -- small shared helpers ------------------------------------------------------

        private static bool IsBed(string t) => t == "bedroom" || t == "master-bed";
        private static bool IsDoor(OpeningInfo o) =>
            string.Equals(o.Family, "door", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// AreaM2 is preferred when it is positive. Otherwise the area comes from the boundary in
        /// mm² and is divided by 1e6 to give m².
        /// </summary>
        private static double Area(RoomInfo r) => r.AreaM2 > 0 ? r.AreaM2 : RoomGeometry.Area(r.Boundary) / 1e6;
        private static string Names(IEnumerable<RoomInfo> rooms) =>
            string.Join(", ", rooms.Select(r => "'" + r.Name + "'"));

        private static double LongDimension(IList<Point3d> p)
        {
            if (p == null || p.Count < 3) return 0;
            // This is the longer side of the axis-aligned bounding box. A rotated room therefore
            // measures its box, not its true long edge.
            double w = p.Min(x => x.X), e = p.Max(x => x.X), s = p.Min(x => x.Y), n = p.Max(x => x.Y);
            return Math.Max(e - w, n - s);
        }

        /// Room kind for the per-type standards: the mapped program kind when there is one
        /// (so a "Master Suite" is judged as 'master-bed'), else its raw type; non-standard
        /// room types (garage, balcony, …) are skipped by the caller.
        private static string KindOf(RoomInfo r)
        {
            string eff = Circulation.EffectiveType(r.Type, r.Name);
            // Store rooms whose name contains "utilit" are judged against the utility standard.
            // The stem matches both "utility" and "utilities".
            if (eff == "store") return (r.Name ?? "").ToLowerInvariant().Contains("utilit") ? "utility" : "store";
            // An empty string tells Proportion to skip the room.
            if (!ResidentialProgram.StandardKinds.Contains(eff, StringComparer.OrdinalIgnoreCase)) return "";
            return eff;
        }

        /// <summary>
        /// An opening counts as near a room when it lies inside the boundary or within
        /// OpeningNearMm of an edge. Boundaries with fewer than three points never match.
        /// </summary>
        private static bool Near(Point3d p, IList<Point3d> boundary) =>
            boundary.Count >= 3 && (RoomGeometry.Contains(boundary, p)
                || RoomGeometry.DistanceToEdges(boundary, p) < OpeningNearMm);

        private static bool HasExteriorFrontage(FloorModel m, RoomInfo r)
        {
            foreach (WallInfo w in m.Walls.Where(w => w.Role.StartsWith("EXT", StringComparison.OrdinalIgnoreCase)))
                for (int i = 0; i + 1 < w.Centerline.Count; i++)
                    for (int j = 0; j < r.Boundary.Count; j++)
                        if (PlacementGeometry.ParallelClose(r.Boundary[j], r.Boundary[(j + 1) % r.Boundary.Count],
                            w.Centerline[i], w.Centerline[i + 1],
                            FrontageGapMax, FrontageOverlapMin))
                            return true;
            return false;
        }

        private static bool RoomsShareWall(RoomInfo a, RoomInfo b)
        {
            for (int i = 0; i < a.Boundary.Count; i++)
                for (int j = 0; j < b.Boundary.Count; j++)
                    if (PlacementGeometry.ParallelClose(a.Boundary[i], a.Boundary[(i + 1) % a.Boundary.Count],
                        b.Boundary[j], b.Boundary[(j + 1) % b.Boundary.Count], 500, FrontageOverlapMin))
                        return true;
            return false;
        }

        /// Gap between two room groups' bounding boxes (mm).
        private static double GroupGap(IEnumerable<RoomInfo> a, IEnumerable<RoomInfo> b)
        {
            (double ax0, double ay0, double ax1, double ay1) = Bounds(a);
            (double bx0, double by0, double bx1, double by1) = Bounds(b);
            // The per-axis gap is zero when the boxes overlap on that axis. The result is the
            // diagonal distance between corners, or the straight gap when the boxes overlap on one
            // axis. Example: dx 3000 and dy 4000 give 5000 mm.
            double dx = Math.Max(0, Math.Max(bx0 - ax1, ax0 - bx1));
            double dy = Math.Max(0, Math.Max(by0 - ay1, ay0 - by1));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        internal static (double, double, double, double) Bounds(IEnumerable<RoomInfo> rooms)
        {
            var pts = rooms.SelectMany(r => r.Boundary).ToList();
            // Min and Max throw on an empty point list. GroupGap only passes non-empty groups, but
            // each room's boundary must also supply at least one point.
            return (pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
        }

        /// Bracket a finding with the rule-book id when the loaded KB has one.
        private static string Cite(List<KbRule> kb, string id, string finding) =>
            kb != null && kb.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))
                ? "[" + id + "] " + finding : finding;
    }

    /// <summary>Runs (and shares) the PlanCritique across the active document's floors.</summary>
    internal static class CritiqueRunner
    {
        internal static string Run(string floorSpec)
        {
            List<KbRule> kb;
            List<KbAdjacency> adj;
            string err;
            // A knowledge base that fails to load becomes an empty list, so the critique still
            // runs and Cite simply adds no ids.
            try { kb = RulesKb.LoadFrom(RulesKb.KbPath(), out err); } catch { kb = new List<KbRule>(); }
            try { adj = RulesKb.LoadAdjacencyFrom(RulesKb.KbPath(), out err); } catch { adj = new List<KbAdjacency>(); }
            var sb = new StringBuilder();
            var highlight = new List<Point3d>();
            Txn.Run((tr, db) =>
            {
                var targets = new List<FloorTarget>();
                // When a floor was requested but the drawing has no floors, a default target is
                // used so the request still yields a report instead of a resolve error.
                if (!string.IsNullOrWhiteSpace(floorSpec) && FloorReader.All(tr, db).Count == 0)
                    targets.Add(new FloorTarget());
                else if (!string.IsNullOrWhiteSpace(floorSpec))
                {
                    FloorTarget t = FloorReader.Resolve(tr, db, floorSpec, out string rerr);
                    // A failed resolve writes the error and returns from the transaction callback,
                    // so no floor is read. The highlight list stays empty.
                    if (t == null) { sb.Append("error: ").Append(rerr); return; }
                    targets.Add(t);
                }
                else
                {
                    targets = FloorReader.All(tr, db);
                    if (targets.Count == 0) targets.Add(new FloorTarget());
                }
                foreach (FloorTarget t in targets)
                {
                    CritiqueReport rep = PlanCritique.Run(FloorReader.Read(tr, db, t), kb, adj);
                    sb.AppendLine(rep.Summary());
                    // Failure points are in floor-local coordinates and are moved by the target's
                    // Shift so they land on the drawn floor.
                    highlight.AddRange(rep.FailPoints.Select(p => p + t.Shift));
                }
            });
            if (highlight.Count > 0)
                try { DryRunHighlight.Show(highlight, 5000); } catch { }
            return sb.ToString().TrimEnd();
        }
    }

    public class CritiqueCommands
    {
        [CommandMethod("CCCRITIQUE")]
        public void CcCritique()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // An empty spec critiques every floor in the active document.
            doc.Editor.WriteMessage("\n" + CritiqueRunner.Run("") + "\n");
        }
    }
}

/*
 * Checks whether a floor plan's circulation works by turning rooms, doors and the first stair into
 * a graph and scoring paths from the outside. Build makes node 0 the outside, one node per room, a
 * single shared node for space no room covers, and a stair node. Each door whose two sides land on
 * different nodes becomes an edge carrying its width. Analyze runs a widest-path search from the
 * outside, then repeats it with private rooms barred to find rooms reachable only through them. It
 * then tests corridor widths, dead ends, door widths and stair reachability against thresholds
 * read from the rules list, and every failure except the missing entrance also adds a point to
 * mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // ============================================================
    // The CIRCULATION ANALYZER.
    //
    // Builds an adjacency graph from READ model data only (rooms + openings
    // + walls — never the device layers), then proves the plan works:
    //   reachable, no trap, no dead end, corridors/doors/stair wide enough.
    // A failure carries the violation text AND the fail point, so the
    // engine can stamp a red marker on drawing and preview at once.
    // ============================================================
    internal static class Circulation
    {
        /// <summary>
        /// A room reached only through one of these types is a privacy trap; Build copies
        /// membership onto each node's Private flag.
        /// </summary>
        static readonly HashSet<string> PrivateTypes = new HashSet<string>
            { "bedroom", "master-bed", "toilet", "shower-toilet" };
        /// <summary>
        /// Toilet types get the lower door minimum and are the only rooms that qualify for the
        /// en-suite exception.
        /// </summary>
        static readonly HashSet<string> ToiletTypes = new HashSet<string>
            { "toilet", "shower-toilet" };
        /// <summary>
        /// Nodes of these types are tested for width and dead ends, and their bounding width also
        /// caps the bottleneck of every path that passes through them.
        /// </summary>
        static readonly HashSet<string> CorridorTypes = new HashSet<string>
            { "corridor", "lobby", "foyer", "stair-core" };

        /// <summary>
        /// This is added to half the wall thickness, so with a 200 mm wall each probe sits 250 mm
        /// from the door centre.
        /// </summary>
        const double ProbeBeyondFace = 150;   // mm past the inner wall face
        /// <summary>
        /// A stair whose centroid lies within this distance of a room's edges is linked to that
        /// room even when it is not inside it.
        /// </summary>
        const double StairSnapMm = 500;

        internal static bool IsPrivateType(string type)
            => PrivateTypes.Contains(type);

        // Case-insensitive type resolution: an unknown/absent TYPE is
        // re-derived from the NAME before taxonomy classification.
        internal static string EffectiveType(string type, string name)
        {
            // A recognised type wins over the name. An unrecognised, non-blank type survives only
            // if the name matches no keyword, through the final line.
            if (!string.IsNullOrWhiteSpace(type)
                && RoomTaxonomy.IsKnownRoomType(type))
                return type;
            // Order matters: the toilet words are tested first, so "Master Bathroom" is a toilet,
            // and "master" before "bed", so "Master Bedroom" resolves to master-bed rather than bedroom.
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("toilet") || n.Contains("bath")
                || n.Contains("wc")) return "toilet";
            if (n.Contains("master")) return "master-bed";
            if (n.Contains("bed")) return "bedroom";
            if (n.Contains("kitchen")) return "kitchen";
            if (n.Contains("corridor") || n.Contains("passage")
                || n.Contains("lobby") || n.Contains("foyer")
                || n.Contains("hall")) return "corridor";
            if (n.Contains("living")) return "living";
            if (n.Contains("dining")) return "dining";
            // A blank type with no keyword match in the name becomes "other".
            return string.IsNullOrWhiteSpace(type) ? "other" : type;
        }

        /// <summary>
        /// Node 0 is always the outside because it is added first; rooms follow in model order, and
        /// untraced and stair nodes are appended later, so their indices depend on the data.
        /// </summary>
        internal static CircGraph Build(FloorModel m)
        {
            var g = new CircGraph();
            g.Nodes.Add(new CircNode { Kind = CircNodeKind.Outside, Name = "outside" });
            var roomIndex = new List<int>();
            foreach (var r in m.Rooms)
            {
                string et = EffectiveType(r.Type, r.Name);
                g.Nodes.Add(new CircNode
                {
                    Kind = CircNodeKind.Room, Name = r.Name, Type = et,
                    Private = PrivateTypes.Contains(et),
                    Corridor = CorridorTypes.Contains(et),
                    WidthMm = MinDimension(r.Boundary), At = r.Centroid,
                });
                // roomIndex translates a position in m.Rooms into a node index; SideNode and the
                // stair link both rely on this mapping.
                roomIndex.Add(g.Nodes.Count - 1);
            }

            // Doors: probe ±150 mm normal from the wall center; whichever
            // side falls in a room (or outside the footprint) is a node.
            foreach (var o in m.Openings)
            {
                // Only openings whose family is "door", in any case, create edges; windows and
                // other families are ignored.
                if (!string.Equals(o.Family, "door",
                        StringComparison.OrdinalIgnoreCase)) continue;
                var host = m.Walls.FirstOrDefault(w => w.Id == o.WallId);
                // A door whose host wall is missing or has no segment cannot be oriented, so it is
                // dropped.
                if (host == null || host.Centerline.Count < 2) continue;
                Vector3d nrm = WallNormalAt(host, o.Center);
                // Example: a 200 mm wall gives reach 250 mm, so a door centred on the wall line
                // probes 150 mm beyond each face.
                double reach = host.Width / 2.0 + ProbeBeyondFace;
                Point3d sideA = o.Center + nrm * reach;
                Point3d sideB = o.Center - nrm * reach;
                int a = SideNode(g, m, roomIndex, sideA, host);
                int b = SideNode(g, m, roomIndex, sideB, host);
                // Both probes resolve to the outside when neither lands in a room and the host
                // wall is exterior; without this step the door would be dropped as a self-loop.
                if (a == 0 && b == 0)
                {
                    // already exterior — but if it probes landing inside
                    // the footprint, give that side its own node
                    if (InsideWallExtents(m, sideA)) a = UntracedNode(g);
                    else if (InsideWallExtents(m, sideB)) b = UntracedNode(g);
                }
                // This also drops doors with both sides in uncovered space, because every such
                // side maps to the one shared untraced node.
                if (a == b) continue; // both probes hit the same node
                // Entrance is set for any edge touching the outside node; the stair edge built
                // below never sets it.
                g.Edges.Add(new CircEdge
                {
                    A = a, B = b, WidthMm = o.Width, At = o.Center,
                    Entrance = a == 0 || b == 0,
                });
            }

            // The stair: free-standing stairs stand in open/corridor
            // space — snap to the overlapping or nearest room, flagged.
            if (m.Stairs.Count > 0)
            {
                // Only the first stair in the model is analysed; any others are ignored.
                var st = m.Stairs[0];
                g.Nodes.Add(new CircNode
                {
                    Kind = CircNodeKind.Stair, Name = "stair",
                    WidthMm = st.Width, At = st.Centroid,
                });
                g.StairIndex = g.Nodes.Count - 1;
                int link = -1;
                // The first room in model order that contains the centroid or lies within
                // StairSnapMm of it wins, even when a later room actually contains the centroid.
                for (int r = 0; r < m.Rooms.Count; r++)
                    if (RoomGeometry.Contains(m.Rooms[r].Boundary, st.Centroid)
                        || RoomGeometry.DistanceToEdges(
                            m.Rooms[r].Boundary, st.Centroid) < StairSnapMm)
                    {
                        link = roomIndex[r];
                        break;
                    }
                // With no room in range the stair node has no edges, which Analyze reports as
                // unknown rather than unreachable.
                if (link >= 0)
                    g.Edges.Add(new CircEdge
                    {
                        A = g.StairIndex, B = link, WidthMm = st.Width,
                        At = st.Centroid,
                    });
            }
            return g;
        }

        /// <summary>
        /// Room containment is tested first, in model order. Only a probe in no room falls back to
        /// the outside, for a wall whose role starts with "EXT", or to the shared untraced node for
        /// any other role.
        /// </summary>
        static int SideNode(CircGraph g, FloorModel m, List<int> roomIndex,
            Point3d probe, WallInfo host)
        {
            for (int r = 0; r < m.Rooms.Count; r++)
                if (RoomGeometry.Contains(m.Rooms[r].Boundary, probe))
                    return roomIndex[r];
            // beyond an exterior wall face = the outside node
            if (host.Role.StartsWith("EXT", StringComparison.OrdinalIgnoreCase))
                return 0;
            return UntracedNode(g);
        }

        /// <summary>
        /// Creates the untraced node on first use and returns the same index afterwards, so all
        /// uncovered areas on the floor merge into one node and can link rooms that lie far apart.
        /// </summary>
        static int UntracedNode(CircGraph g)
        {
            if (g.UntracedIndex < 0)
            {
                g.Nodes.Add(new CircNode { Kind = CircNodeKind.Untraced,
                    Name = "(untraced space)" });
                g.UntracedIndex = g.Nodes.Count - 1;
            }
            return g.UntracedIndex;
        }

        // is p between the walls' overall X/Y extents?
        static bool InsideWallExtents(FloorModel m, Point3d p)
        {
            // The box is recomputed from every wall centerline point on each call. With no points
            // the minimum stays above the maximum, and the first test returns false.
            double minX = double.MaxValue, minY = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue;
            foreach (var w in m.Walls)
                foreach (var pt in w.Centerline)
                {
                    if (pt.X < minX) minX = pt.X;
                    if (pt.X > maxX) maxX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                    if (pt.Y > maxY) maxY = pt.Y;
                }
            return minX <= maxX && p.X >= minX && p.X <= maxX
                && p.Y >= minY && p.Y <= maxY;
        }

        // The normal of the wall segment nearest the door (OpeningInfo
        // carries no rotation — the engine places at opening.angle +90).
        static Vector3d WallNormalAt(WallInfo w, Point3d at)
        {
            double best = double.MaxValue;
            Vector3d dir = Vector3d.XAxis;
            // Zero-length segments are skipped; if every segment is degenerate, the default X
            // direction yields a Y-axis normal.
            for (int i = 0; i + 1 < w.Centerline.Count; i++)
            {
                var a = w.Centerline[i]; var b = w.Centerline[i + 1];
                double d = SegDist(a, b, at);
                if (d < best && a.DistanceTo(b) > 1e-6)
                {
                    best = d; dir = (b - a).GetNormal();
                }
            }
            // Rotates the direction 90 degrees counter-clockwise; which side it points to does not
            // matter, because Build probes both sides.
            return new Vector3d(-dir.Y, dir.X, 0);
        }

        static double SegDist(Point3d a, Point3d b, Point3d q)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // Projects q onto the line and clamps t to the segment. Example: a=(0,0), b=(1000,0),
            // q=(1500,300) gives t=1.5, clamped to 1, so the distance to (1000,0) is 583.
            double t = len2 < 1e-9 ? 0
                : ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double px = a.X + t * dx, py = a.Y + t * dy;
            return Math.Sqrt((q.X - px) * (q.X - px) + (q.Y - py) * (q.Y - py));
        }

        // Narrowest bounding dimension — the corridor "width".
        internal static double MinDimension(IList<Point3d> boundary)
        {
            // Fewer than three points give 0, which later turns off both the corridor width test
            // and the corridor cap in WidestPaths.
            if (boundary == null || boundary.Count < 3) return 0;
            double minX = boundary.Min(p => p.X), maxX = boundary.Max(p => p.X);
            double minY = boundary.Min(p => p.Y), maxY = boundary.Max(p => p.Y);
            // Only the axis-aligned bounding box is used. Example: the sample Passage spanning x
            // 3100–5900 and y 100–900 gives min(2800, 800) = 800.
            return Math.Min(maxX - minX, maxY - minY);
        }

        // ---------------- the analysis ----------------
        internal static CirculationReport Analyze(FloorModel m,
            List<KbRule> kb)
        {
            var g = Build(m);
            var rep = new CirculationReport { Floor = m.FileName };
            // Each threshold falls back to its default when the rules list lacks the rule or the
            // key.
            double corridorMin = KbVal(kb, "CIRC-02", "min_width_mm", 900);
            double doorEntr = KbVal(kb, "CIRC-05", "entrance_min_mm", 900);
            double doorInt = KbVal(kb, "CIRC-05", "internal_min_mm", 750);
            double doorToilet = KbVal(kb, "CIRC-05", "toilet_min_mm", 700);

            // ---- entrance ----
            var entranceDoor = g.Edges.Where(e => e.Entrance)
                .OrderByDescending(e => e.WidthMm).FirstOrDefault();
            // The widest entrance door is reported and any others are only counted. The
            // missing-entrance violation adds no fail point, so Violations and FailPoints are not
            // index-aligned.
            if (entranceDoor != null)
                rep.Entrance = string.Format(
                    "door {0:0} mm on an exterior wall @({1:0},{2:0})",
                    entranceDoor.WidthMm, entranceDoor.At.X, entranceDoor.At.Y)
                    + (g.Edges.Count(e => e.Entrance) > 1
                        ? string.Format(" (+{0} more exterior door(s))",
                            g.Edges.Count(e => e.Entrance) - 1) : "");
            else
                rep.Violations.Add(Cite(kb, "CIRC-01",
                    "no entrance: no door on any exterior wall — every "
                    + "room is unreachable from outside"));

            // ---- widest paths from the outside node ----
            var (width, parent) = WidestPaths(g, null, -1);

            // width[i] holds the widest bottleneck from the outside to node i, or -1 if there is
            // none, and parent chains back to the outside. Only room nodes are reported.
            for (int i = 0; i < g.Nodes.Count; i++)
            {
                var n = g.Nodes[i];
                if (n.Kind != CircNodeKind.Room) continue;
                var finding = new RoomFinding
                {
                    Room = n.Name, Type = n.Type,
                    Reachable = width[i] > 0,
                    NarrowestMm = width[i] > 0 ? width[i] : 0,
                    Route = width[i] > 0 ? RouteNames(g, parent, i)
                        : new List<string>(),
                    Centroid = n.At,
                };
                if (!finding.Reachable)
                {
                    // A room with edges but no path is sealed off along with its neighbours; a
                    // room with no edges has no usable door at all.
                    bool intermediary = g.Degree(i) > 0;
                    rep.Violations.Add(Cite(kb, "CIRC-01",
                        "'" + n.Name + "' is unreachable from the entrance"
                        + (intermediary
                            ? " — its doors connect to space with no path from outside"
                            : " — no door on its boundary at all")));
                    rep.FailPoints.Add(n.At);
                }
                else
                {
                    // ---- privacy trap: reachable only via private ----
                    var (wPriv, _) = WidestPaths(g,
                        nb => nb.Private, i);
                    // The second search bars private nodes except this room, so a private room can
                    // still be its own endpoint. Example: in the through-room sample, Bedroom 1 is
                    // reached only via Bedroom 2 and the Toilet, both barred, so it stays
                    // unreachable.
                    finding.ThroughPrivate = wPriv[i] <= 0;
                    if (finding.ThroughPrivate)
                    {
                        // Every edge at this room counts as a door, including a stair link.
                        var doors = g.EdgesAt(i).ToList();
                        // A TOILET whose ONLY door is to its own bedroom
                        // is the study's en-suite pattern — legitimate,
                        // recorded as an en-suite, not an error.
                        finding.EnSuite = ToiletTypes.Contains(n.Type)
                            && doors.Count == 1
                            && g.Nodes[doors[0].A == i ? doors[0].B
                                : doors[0].A].Private;
                        // Example: in the healthy sample the Toilet's only door leads to Bedroom
                        // 1, a private bedroom, so it is an en-suite and raises nothing.
                        if (!finding.EnSuite)
                        {
                            rep.Violations.Add(Cite(kb, "CIRC-01",
                                "'" + n.Name + "' is reachable ONLY through a "
                                + "private room (route: " + string.Join(" -> ",
                                    finding.Route) + ")"));
                            rep.FailPoints.Add(n.At);
                        }
                    }
                }
                // Every room gets a finding, reachable or not.
                rep.Rooms.Add(finding);

                // ---- corridor geometry ----
                if (n.Corridor)
                {
                    // A width of 0 means the boundary could not be measured, so it is not flagged.
                    if (n.WidthMm > 0 && n.WidthMm < corridorMin)
                    {
                        rep.Violations.Add(Cite(kb, "CIRC-02",
                            string.Format("corridor '{0}' is {1:0} mm wide — "
                                + "under the {2:0} mm minimum",
                                n.Name, n.WidthMm, corridorMin)));
                        rep.FailPoints.Add(n.At);
                    }
                    // Example: in the dead-end sample, the Passage's only door leads to Room A, so
                    // Degree is 1 and it is flagged.
                    if (g.Degree(i) <= 1)
                    {
                        rep.Violations.Add(Cite(kb, "CIRC-03",
                            string.Format("corridor '{0}' is a dead end "
                                + "({1} door(s))", n.Name, g.Degree(i))));
                        rep.FailPoints.Add(n.At);
                    }
                }
            }

            // ---- door clear widths ----
            foreach (var e in g.Edges.Where(x => x.WidthMm > 0))
            {
                bool toilet = ToiletTypes.Contains(g.Nodes[e.A].Type)
                    || ToiletTypes.Contains(g.Nodes[e.B].Type);
                // Entrance takes precedence over toilet. Example: the 750 mm Bedroom 1–Toilet door
                // passes the 700 mm toilet minimum, but a 750 mm entrance would fail the 900 mm
                // minimum.
                double min = e.Entrance ? doorEntr : (toilet ? doorToilet : doorInt);
                if (e.WidthMm < min)
                {
                    rep.Violations.Add(Cite(kb, "CIRC-05",
                        (e.Entrance ? "entrance" : toilet ? "toilet" : "internal")
                        + " door " + string.Format("@({0:0},{1:0}) is {2:0} mm "
                            + "— under the {3:0} mm minimum",
                            e.At.X, e.At.Y, e.WidthMm, min)));
                    rep.FailPoints.Add(e.At);
                }
            }

            // ---- stair reachability ----
            if (g.StairIndex >= 0)
            {
                rep.StairPresent = true;
                // This uses the first, unrestricted search; Math.Max turns an unreachable -1 into
                // 0.
                rep.StairReachable = width[g.StairIndex] > 0;
                rep.StairNarrowestMm = Math.Max(0, width[g.StairIndex]);
                if (g.Degree(g.StairIndex) == 0)
                    // no traced room covers the stair:
                    // unknown != unreachable — never a data violation
                    rep.StairNote = "the stair stands in space no traced "
                        + "room covers — its reachability is UNKNOWN "
                        + "(trace/create the room around it to analyze)";
                else if (!rep.StairReachable)
                {
                    rep.Violations.Add(Cite(kb, "CIRC-04",
                        "the stair is not reachable from the entrance on this floor"));
                    rep.FailPoints.Add(g.Nodes[g.StairIndex].At);
                }
            }
            return rep;
        }

        // Dijkstra for the BOTTLENECK (widest minimum-width path) from the
        // outside node, skipping `exclude` nodes (except `target` itself).
        static (double[] width, int[] parent) WidestPaths(CircGraph g,
            Func<CircNode, bool> exclude, int target)
        {
            // Each step fixes the unfinished node with the largest width and relaxes its
            // neighbours to min(through, door width). The outside starts at MaxValue, so the first
            // door sets the bottleneck. Nodes left at -1 are never picked, so unreachable nodes
            // keep -1.
            int n = g.Nodes.Count;
            var width = new double[n];
            var parent = new int[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { width[i] = -1; parent[i] = -1; }
            width[0] = double.MaxValue;
            for (int step = 0; step < n; step++)
            {
                int best = -1;
                for (int i = 0; i < n; i++)
                    if (!done[i] && width[i] > 0
                        && (best < 0 || width[i] > width[best])) best = i;
                if (best < 0) break;
                done[best] = true;
                double through = width[best];
                // A corridor's own width applies only when leaving it, so width[corridor] excludes
                // it but every node beyond is capped. Example: in the narrow-corridor sample, Room
                // B gets min(800, 900) = 800.
                if (g.Nodes[best].Corridor && g.Nodes[best].WidthMm > 0)
                    through = Math.Min(through, g.Nodes[best].WidthMm);
                foreach (var e in g.EdgesAt(best))
                {
                    int nb = e.A == best ? e.B : e.A;
                    if (done[nb]) continue;
                    // target is exempt so the search can end at a barred room; -1 exempts nothing.
                    if (exclude != null && nb != target
                        && exclude(g.Nodes[nb])) continue;
                    double w = Math.Min(through, e.WidthMm);
                    // The strict comparison keeps the first parent found when two routes tie.
                    if (w > width[nb]) { width[nb] = w; parent[nb] = best; }
                }
            }
            return (width, parent);
        }

        static List<string> RouteNames(CircGraph g, int[] parent, int node)
        {
            var route = new List<string>();
            int cur = node;
            int guard = 0;
            // guard caps the walk at Nodes.Count+1 steps. A normal chain ends at the outside,
            // whose parent is -1, so the route starts with "outside".
            while (cur >= 0 && guard++ <= g.Nodes.Count)
            {
                route.Add(g.Nodes[cur].Name);
                cur = parent[cur];
            }
            route.Reverse();
            return route;
        }

        static double KbVal(List<KbRule> kb, string id, string key,
            double fallback)
        {
            // The first rule with a case-insensitive id match is used; a null list or a missing
            // key gives the fallback.
            var r = kb == null ? null
                : kb.FirstOrDefault(x => string.Equals(x.Id, id,
                    StringComparison.OrdinalIgnoreCase));
            return r != null && r.Values.TryGetValue(key, out double v)
                ? v : fallback;
        }

        static string Cite(List<KbRule> kb, string id, string finding)
        {
            bool known = kb != null && kb.Any(x => string.Equals(
                x.Id, id, StringComparison.OrdinalIgnoreCase));
            // The rule tag is added only when the rules list contains that id, so an empty list
            // gives untagged text.
            return (known ? "[" + id + "] " : "") + finding;
        }
    }
}

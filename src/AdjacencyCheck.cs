using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The ADJACENCY check — the desired vs actual relation matrix: re-read an already
    /// analysed plan (the <see cref="FloorModel"/>), apply every adjacency rule the knowledge
    /// base holds for the building type, and judge the pairs from the plan GRAPH (room-to-room
    /// doors, plus "share a wall"):
    ///   "near": the pair is CONNECTED BY A DOOR (or shares a wall).
    ///   any other kind: the pair is NOT joined by a direct door — a lobby/passage must sit
    ///           between the two rooms. A pair whose rooms the plan doesn't carry is
    ///           reported NOT APPLICABLE, never silently judged.
    /// </summary>
    internal sealed class AdjFinding
    {
        public bool Applicable;
        public bool Ok;
        public string Kind = "", A = "", B = "", Rule = "", Note = "";
    }
    internal sealed class AdjacencyReport
    {
        public string Building = "";
        public List<AdjFinding> Findings = new List<AdjFinding>();
        /// <summary>
        /// Not-applicable findings are never violations, even though Ok stays false for them.
        /// </summary>
        public IEnumerable<AdjFinding> Violations => Findings.Where(f => f.Applicable && !f.Ok);
        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine("ADJACENCY CHECK — building type '" + Building + "' (desired matrix from the KB vs the actual plan):");
            foreach (AdjFinding f in Findings)
            {
                string rule = f.Rule.Length > 0 ? " [" + f.Rule + "]" : "";
                s.AppendLine(!f.Applicable
                    ? "  " + f.A + " " + f.Kind + " " + f.B + ": not applicable — the plan has no " + f.Note
                    : "  " + f.A + " " + f.Kind + " " + f.B + ": "
                      + (f.Ok ? "OK" : "VIOLATED") + " — " + f.Note + rule);
            }
            // An empty report means no rule matched the building type, which is why this line is
            // printed.
            if (!Findings.Any())
                s.AppendLine("  (the KB has no adjacency matrix for this building type)");
            return s.ToString();
        }
    }

    /// <summary>
    /// Runs the KB's adjacency matrix for one building type against a plan; every finding,
    /// passed or not, goes into the report.
    /// </summary>
    internal static class AdjacencyCheck
    {
        // "Share a wall" = the two rooms have near-PARALLEL boundary edges that overlap along
        // a common stretch, separated by at most the wall zone.
        private const double SharedWallGapMax = 500, SharedWallOverlapMin = 600;

        internal static AdjacencyReport Run(FloorModel m, string building, List<KbAdjacency> matrix)
        {
            var r = new AdjacencyReport { Building = building };
            // Pairs carry the nodes' Type, compared below to the KB names with plain ordinal
            // equality.
            CircGraph g = Circulation.Build(m);
            // The room-to-room door links of the circulation graph; a door that does not join
            // two rooms is not "adjacency".
            var pairs = new List<(string A, string B, Point3d At)>();
            foreach (CircEdge e in g.Edges)
            {
                CircNode a = g.Nodes[e.A], b = g.Nodes[e.B];
                if (a.Kind == CircNodeKind.Room && b.Kind == CircNodeKind.Room)
                    pairs.Add((a.Type, b.Type, e.At));
            }
            // Room types go through the same EffectiveType mapping SharesWall uses, so presence
            // and wall tests agree.
            var rooms = new HashSet<string>(m.Rooms.Select(rm => Circulation.EffectiveType(rm.Type, rm.Name)));

            // The building type is compared case-insensitively; rule room names are not.
            foreach (KbAdjacency want in matrix.Where(x => string.Equals(x.Building, building, StringComparison.OrdinalIgnoreCase)))
            {
                var f = new AdjFinding { Kind = want.Kind, A = want.A, B = want.B, Rule = want.Rule };
                bool aOk = rooms.Contains(want.A), bOk = rooms.Contains(want.B);
                if (!aOk || !bOk)
                {
                    f.Applicable = false;
                    // When both rooms are missing, only A is named.
                    f.Note = (!aOk ? want.A : want.B) + " room";
                    r.Findings.Add(f);
                    continue;
                }
                f.Applicable = true;
                if (want.Kind == "near")
                {
                    // Wanted-near pair: OK when a door joins the two rooms directly or,
                    // failing that, when they share a wall.
                    bool direct = pairs.Any(p => Match(p.A, p.B, want.A, want.B));
                    // The wall test runs only when there is no direct door, because it is the
                    // costly all-edges scan.
                    bool wall = !direct && SharesWall(m, want.A, want.B);
                    f.Ok = direct || wall;
                    f.Note = f.Ok
                        ? (direct ? "connected by a door" : "they share a wall")
                        : "no shared wall and no connecting door between them";
                }
                else // any other kind — the pair must NOT be joined by a direct door
                {
                    (string A, string B, Point3d At) hit = pairs.FirstOrDefault(p => Match(p.A, p.B, want.A, want.B));
                    // A default tuple has a null A, so a null A means no door joined the pair.
                    f.Ok = hit.A == null;
                    f.Note = f.Ok ? "no direct door between them"
                        : $"a door @({hit.At.X:0},{hit.At.Y:0}) opens the {want.A} directly into the {want.B} — " +
                          "interpose a lobby/passage";
                }
                r.Findings.Add(f);
            }
            return r;
        }

        private static bool Match(string a, string b, string wantA, string wantB)
        {
            // The order does not matter: a door from B to A satisfies a rule written A to B.
            return (a == wantA && b == wantB) || (a == wantB && b == wantA);
        }

        /// <summary>Do a type-A room and a type-B room of this plan share a wall segment
        /// (near-parallel edges at most SharedWallGapMax apart, overlapping by at least
        /// SharedWallOverlapMin)?</summary>
        private static bool SharesWall(FloorModel m, string typeA, string typeB)
        {
            var ra = m.Rooms.Where(r => Circulation.EffectiveType(r.Type, r.Name) == typeA).ToList();
            var rb = m.Rooms.Where(r => Circulation.EffectiveType(r.Type, r.Name) == typeB).ToList();
            // This compares every edge of every type-A room with every edge of every type-B room;
            // the modulo closes each polygon with the last-to-first edge.
            foreach (RoomInfo a in ra)
                foreach (RoomInfo b in rb)
                    for (int i = 0; i < a.Boundary.Count; i++)
                        for (int j = 0; j < b.Boundary.Count; j++)
                            if (PlacementGeometry.ParallelClose(a.Boundary[i], a.Boundary[(i + 1) % a.Boundary.Count],
                                    b.Boundary[j], b.Boundary[(j + 1) % b.Boundary.Count],
                                    SharedWallGapMax, SharedWallOverlapMin))
                                return true;
            return false;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// One node of the circulation graph: a traced room, the outside, the stair or the
    /// untraced space (Kind). WidthMm is the room's narrowest span (the stair's width).
    /// </summary>
    internal sealed class CircNode
    {
        public CircNodeKind Kind;
        public string Name = "", Type = "";
        public bool Private, Corridor;
        public double WidthMm;
        public Point3d At;
    }

    /// <summary>
    /// One edge: a door (or the stair's link to its room) between node indexes A and B,
    /// WidthMm wide. Entrance = one side is the outside node.
    /// </summary>
    internal sealed class CircEdge
    {
        public int A, B;
        public double WidthMm;
        public Point3d At;
        public bool Entrance;
    }

    /// <summary>
    /// The adjacency graph Circulation.Build makes of a floor. StairIndex and UntracedIndex
    /// stay -1 until that node is added.
    /// </summary>
    internal sealed class CircGraph
    {
        public List<CircNode> Nodes = new List<CircNode>();
        public List<CircEdge> Edges = new List<CircEdge>();
        public int StairIndex = -1;
        public int UntracedIndex = -1;

        // Edges are undirected, so a node's edges are those naming it at either end.
        public IEnumerable<CircEdge> EdgesAt(int node) => Edges.Where(e => e.A == node || e.B == node);
        public int Degree(int node) => EdgesAt(node).Count();
    }

    /// <summary>
    /// How one room is reached from the entrance: the widest route, its bottleneck, and
    /// whether it only passes through private rooms (an en-suite toilet being the allowed case).
    /// </summary>
    internal sealed class RoomFinding
    {
        public string Room = "", Type = "";
        public bool Reachable, ThroughPrivate, EnSuite;
        public double NarrowestMm;
        public List<string> Route = new List<string>();
        public Point3d Centroid;
    }

    /// <summary>
    /// The circulation check's result for one floor: the entrance (empty when there is none),
    /// the violations with their rule ids, one finding per room, the stair, and the points to
    /// mark.
    /// </summary>
    internal sealed class CirculationReport
    {
        public string Floor = "";
        public string Entrance = "";
        public List<string> Violations = new List<string>();
        public List<RoomFinding> Rooms = new List<RoomFinding>();
        public bool StairPresent, StairReachable;
        public double StairNarrowestMm;
        public string StairNote = "";
        public List<Point3d> FailPoints = new List<Point3d>();

        public string Summary()
        {
            var s = new StringBuilder();
            s.AppendLine("CIRCULATION — floor " + Floor + ":");
            s.AppendLine("  entrance: " + (Entrance.Length > 0 ? Entrance : "NONE"));
            foreach (RoomFinding r in Rooms)
            {
                string how = !r.Reachable ? "UNREACHABLE"
                    : $"reachable, narrowest {r.NarrowestMm:0} mm via " + string.Join(" -> ", r.Route)
                      + (r.EnSuite ? " (en-suite)" : r.ThroughPrivate ? " (ONLY through a private room)" : "");
                s.AppendLine($"  '{r.Room}' ({r.Type}): {how}");
            }
            // A stair no room covers is reported by its note, not as unreachable.
            if (StairPresent)
                s.AppendLine("  stair: " + (StairNote.Length > 0 ? StairNote
                    : StairReachable ? $"reachable, narrowest {StairNarrowestMm:0} mm" : "NOT reachable"));
            s.AppendLine(Violations.Count == 0 ? "  violations: none"
                : "  violations:\n" + string.Join("\n", Violations.Select(v => "    " + v)));
            return s.ToString();
        }
    }
}

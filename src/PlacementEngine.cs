using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // Recommendation scoring. One row per
    // candidate with the weighted breakdown, ordered by percent.
    internal static class PlacementEngine
    {
        internal static List<ScoredPlacement> Score(
            FloorModel m, List<KbRule> kb, string element,
            double w, double d, IList<Point3d> candidates,
            IList<Point3d> otherFloorStairs = null)
        {
            // Circulation is analyzed once per call and shared by every candidate.
            CirculationReport circ = Circulation.Analyze(m, kb);
            // Circulation core: the centroid of the door centres (none when
            // the floor has no doors).
            List<Point3d> doors = m.Openings
                .Where(o => string.Equals(o.Family, "door", StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Center).ToList();
            // The core is only meaningful when doors exist. Otherwise null is passed below and the
            // centrality item is dropped, so it does not fall back to the origin.
            Point3d core = doors.Count > 0
                ? new Point3d(doors.Average(p => p.X), doors.Average(p => p.Y), 0)
                : Point3d.Origin;
            // Half the floor's span diagonal normalizes centrality.
            double normDist = PlanHalfDiagonal(m);
            List<(List<double> X, List<double> Y)> grid = ColumnGrid(m);

            var rows = new List<ScoredPlacement>();
            foreach (Point3d c in candidates)
                rows.Add(ScoreOne(m, kb, element, w, d, c, circ,
                    doors.Count > 0 ? core : (Point3d?)null, normDist, grid, otherFloorStairs));
            return rows.OrderByDescending(r => r.Percent).ToList();
        }

        private static ScoredPlacement ScoreOne(FloorModel m, List<KbRule> kb,
            string element, double w, double d, Point3d at, CirculationReport circ,
            Point3d? core, double normDist,
            List<(List<double> X, List<double> Y)> grid, IList<Point3d> otherStairs)
        {
            var row = new ScoredPlacement { At = at, W = w, D = d };
            RoomInfo room = m.Rooms.FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, at));
            // A point in no room is marked infeasible and scored only out of 30; Candidates
            // filters it out.
            if (room == null)
            {
                row.Feasible = false;
                row.Breakdown.Add(new ScoreItem { Aspect = "location", Pts = 0, Max = 30,
                    Note = "not inside any traced room — cannot judge; pick a point inside a room" });
                row.MaxTotal = 30;
                return row;
            }
            row.Room = room.Name;
            string type = Circulation.EffectiveType(room.Type, room.Name);
            RoomFinding rf = circ.Rooms.FirstOrDefault(f => f.Room == room.Name);

            // location (30) — private rooms and rooms unreachable from the
            // entrance score nothing.
            var loc = new ScoreItem { Aspect = "location", Max = 30 };
            if (Circulation.IsPrivateType(type))
                loc.Note = $"inside private '{room.Name}' ({type}) — a {element} belongs on circulation, not in a private room [STAIR-05]";
            else if (rf != null && !rf.Reachable)
                loc.Note = $"'{room.Name}' is itself unreachable from the entrance [CIRC-01]";
            else
            {
                loc.Pts = 30;
                loc.Note = $"in '{room.Name}' ({type}), reachable from the entrance"
                         + (rf != null ? $", narrowest approach {rf.NarrowestMm:0} mm" : "") + " [STAIR-05]";
            }
            row.Breakdown.Add(loc);

            // circulation core (20) — closer to the core scores higher
            if (core.HasValue)
            {
                double dist = at.DistanceTo(core.Value);
                row.Breakdown.Add(new ScoreItem { Aspect = "centrality", Max = 20,
                    Pts = 20 * Math.Max(0, 1 - dist / Math.Max(1, normDist)),
                    Note = $"{dist:0} mm from the circulation core (door centre of mass)" });
            }

            var comp = new ScoreItem { Aspect = "fit", Max = 20 };
            (bool fits, double margin, double fitW, double fitD) =
                BestFit(room.Boundary, at, w, d);
            // The row keeps the orientation that fit (or the given one if neither did), and the
            // opening test below uses it.
            row.W = fitW; row.D = fitD;                 // the orientation that fits
            row.Feasible = fits;
            if (!fits)
                comp.Note = $"the {w:0}x{d:0} footprint does not fit inside '{room.Name}' at this point (either orientation)";
            else
            {
                // A bare fit earns 10, and full marks come at 300 mm of margin. A 150 mm margin
                // gives 15.
                comp.Pts = 10 + 10 * Math.Min(1, margin / 300);
                comp.Note = $"fits as {fitW:0}x{fitD:0}, {margin:0} mm clear of the room's walls";
            }
            row.Breakdown.Add(comp);

            var block = new ScoreItem { Aspect = "openings", Max = 15, Pts = 15, Note = "blocks no door or window [STAIR-07]" };
            // Opening checks run only when the footprint fits. An infeasible row keeps the default
            // 15 points here.
            if (fits)
            {
                Point3d[] fp = PlacementGeometry.RectCorners(at, fitW, fitD, 0);
                foreach (OpeningInfo o in m.Openings)
                {
                    double dist = PlacementGeometry.RectToPoint(fp, o.Center);
                    // Nearer than the opening's own width counts as blocking. That finding ends
                    // the loop, so a later "tight" result cannot override it.
                    if (dist < o.Width)
                    { block.Pts = 0; block.Note = $"BLOCKS the {o.Width:0} mm {o.Family} @({o.Center.X:0},{o.Center.Y:0}) " +
                                                  $"({dist:0} mm away) [STAIR-07]"; break; }
                    // The guard keeps a "tight" result from replacing a block; repeated tight hits
                    // keep the first note.
                    if (dist < o.Width + 300 && block.Pts > 7)
                    { block.Pts = 7; block.Note = $"tight to the {o.Width:0} mm {o.Family} @({o.Center.X:0},{o.Center.Y:0}) " +
                                                  $"({dist:0} mm) [STAIR-07]"; }
                }
            }
            row.Breakdown.Add(block);

            if (grid.Count > 0)
            {
                List<double> colsX = grid[0].X, colsY = grid[0].Y;
                // Within 200 mm of a grid line on either axis scores full;
                // beyond that the score decays to nothing over 1300 mm.
                double dx = colsX.Count > 0 ? colsX.Min(x => Math.Abs(x - at.X)) : double.MaxValue;
                double dy = colsY.Count > 0 ? colsY.Min(y => Math.Abs(y - at.Y)) : double.MaxValue;
                // Only the nearer axis counts. 700 mm off gives 10 × (1 − 500/1300) ≈ 6.2.
                double off = Math.Min(dx, dy);   // distance to the NEAREST grid line (either axis)
                row.Breakdown.Add(new ScoreItem { Aspect = "grid", Max = 10,
                    Pts = off <= 200 ? 10 : 10 * Math.Max(0, 1 - (off - 200) / 1300),
                    Note = $"{off:0} mm off the nearest column grid line [STRUCT-01]" });
            }

            // stacking over the other floor's stair (STAIR-06)
            if (otherStairs != null && otherStairs.Count > 0)
            {
                double nearest = otherStairs.Min(p => p.DistanceTo(at));
                row.Breakdown.Add(new ScoreItem { Aspect = "stacking", Max = 15,
                    Pts = nearest <= 500 ? 15 : 15 * Math.Max(0, 1 - nearest / 5000),
                    Note = nearest <= 500
                        ? $"stacks over the other floor's stair ({nearest:0} mm off) [STAIR-06]"
                        : $"{nearest:0} mm away from the other floor's stair position [STAIR-06]" });
            }

            row.Total = row.Breakdown.Sum(x => x.Pts);
            // MaxTotal includes only the items actually added, so rows with and without core, grid
            // or stacking data have different maxima.
            row.MaxTotal = row.Breakdown.Sum(x => x.Max);
            return row;
        }

        // Both orientations: a long thin footprint fits a corridor its
        // aspect ratio rejects. Among feasible orientations the larger margin
        // wins; a tie keeps the given orientation.
        private static (bool Fits, double Margin, double W, double D) BestFit(
            IList<Point3d> room, Point3d at, double w, double d)
        {
            (bool fits, double margin) a = FitMargin(room, at, w, d);
            (bool fits, double margin) b = Math.Abs(w - d) < 1 ? a : FitMargin(room, at, d, w);
            if (a.fits && (!b.fits || a.margin >= b.margin)) return (true, a.margin, w, d);
            if (b.fits) return (true, b.margin, d, w);
            return (false, 0, w, d);
        }

        // Corners + edge midpoints inside the room (concave pockets reject
        // points the corners alone would accept); margin = worst edge gap.
        private static (bool fits, double margin) FitMargin(IList<Point3d> room, Point3d at, double w, double d)
        {
            Point3d[] c = PlacementGeometry.RectCorners(at, w, d, 0);
            double margin = double.MaxValue;
            foreach (Point3d p in c.Concat(PlacementGeometry.EdgeMids(c)))
            {
                if (!RoomGeometry.Contains(room, p)) return (false, 0);
                margin = Math.Min(margin, RoomGeometry.DistanceToEdges(room, p));
            }
            return (true, margin);
        }

        // ---------------------------------------------------------------
        // Candidate generation. Each traced room that is not private yields
        // one point per boundary edge long enough for the footprint plus
        // 600 mm, plus the centroid; only feasible rows are kept, top N.
        // ---------------------------------------------------------------
        internal static List<ScoredPlacement> Candidates(FloorModel m, List<KbRule> kb,
            string element, double w, double d, IList<Point3d> otherFloorStairs = null, int top = 5)
        {
            var cands = new List<Point3d>();
            foreach (RoomInfo r in m.Rooms)
            {
                if (Circulation.IsPrivateType(Circulation.EffectiveType(r.Type, r.Name))) continue;
                for (int i = 0; i < r.Boundary.Count; i++)
                {
                    // The index wraps so the closing edge from the last vertex back to the first
                    // is included.
                    Point3d a = r.Boundary[i], b = r.Boundary[(i + 1) % r.Boundary.Count];
                    // Edges shorter than the long side plus 600 mm get no candidate.
                    if (a.DistanceTo(b) < Math.Max(w, d) + 600) continue;
                    Point3d mid = a + (b - a) * 0.5;
                    Vector3d n = (b - a).GetNormal();
                    // Step half the short side plus 150 mm off the edge midpoint,
                    // toward whichever side lies inside the room.
                    Vector3d vn = new Vector3d(-n.Y, n.X, 0);
                    double sd = (Math.Min(w, d) / 2) + 150;
                    Point3d c = mid + vn * sd;
                    // The inward side of the edge depends on the winding order, so the left normal
                    // is tried first and the opposite side is used if that point is not inside.
                    cands.Add(RoomGeometry.Contains(r.Boundary, c) ? c : mid - vn * sd);
                }
                // The centroid is added without checking it lies inside; a concave room may put it
                // outside, and Score then marks it infeasible.
                cands.Add(r.Centroid);
            }
            return Score(m, kb, element, w, d, cands, otherFloorStairs)
                .Where(s => s.Feasible).Take(top).ToList();
        }

        // Half the diagonal of the plan's bounding box (every room and wall
        // point) — the centrality normalizer.
        private static double PlanHalfDiagonal(FloorModel m)
        {
            var all = m.Rooms.SelectMany(r => r.Boundary)
                .Concat(m.Walls.SelectMany(w => w.Centerline)).ToList();
            if (all.Count == 0) return 1;
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
            double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            // Never below 1, so the centrality division stays finite even for a one-point plan.
            return Math.Max(1, Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)) / 2);
        }

        // Column origins clustered per axis (structural grid; no grid → empty).
        private static List<(List<double> X, List<double> Y)> ColumnGrid(FloorModel m)
        {
            // At least two columns are needed to form a grid; otherwise the grid item is not
            // scored.
            if (m.Columns.Count < 2) return new List<(List<double>, List<double>)>();
            return new List<(List<double>, List<double>)>
            {
                (Cluster(m.Columns.Select(c => c.Center.X)), Cluster(m.Columns.Select(c => c.Center.Y)))
            };
        }

        private static List<double> Cluster(IEnumerable<double> vals)
        {
            var outp = new List<double>();
            foreach (double v in vals.OrderBy(x => x))
                if (outp.Count == 0 || Math.Abs(outp[outp.Count - 1] - v) >= 100) outp.Add(v);
            return outp;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // Deep check of the clearances. Door
    // swings clear 90° on at least one hinge/side, parallel walls keep a
    // material band, walls stay off the site lines, and furniture keeps
    // walking clearance from each other. Findings are prefixed with the KB
    // rule id when the kb holds it, "[CLR-02] door @(…) …".
    internal static class ClearanceCheck
    {
        // Default minimum gap between parallel walls and furniture; also the
        // overlap length handed to ParallelGap.
        private const double SharedOverlapMin = 600;

        /// <summary>
        /// Runs the four clearance checks in a fixed order, so violations and their fail points
        /// come out grouped by check: doors, walls, setbacks, furniture. A null kb still works,
        /// with defaults and uncited findings.
        /// </summary>
        internal static ClearanceReport Run(FloorModel m, List<KbRule> kb)
        {
            var rep = new ClearanceReport();

            DoorSwings(m, kb, rep);
            WallOffsets(m, kb, rep);
            Setbacks(m, kb, rep);
            FurnitureGaps(m, kb, rep);

            return rep;
        }

        // ---------------------------------------------------------------
        // CLR-02 — for each door, probe 150 mm past each wall face for a
        // room; from either hinge the leaf must stay inside that room at
        // every 15° step up to 90°. One clear hinge/side passes. No room
        // found on either side reports nothing.
        // ---------------------------------------------------------------
        private static void DoorSwings(FloorModel m, List<KbRule> kb, ClearanceReport rep)
        {
            foreach (OpeningInfo o in m.Openings.Where(x =>
                string.Equals(x.Family, "door", StringComparison.OrdinalIgnoreCase)))
            {
                WallInfo wall = m.Walls.FirstOrDefault(w => w.Id == o.WallId);
                // Walls with fewer than two centerline points give no direction, and a zero-width
                // door has no leaf to swing, so both are skipped without a finding.
                if (wall == null || wall.Centerline.Count < 2 || o.Width <= 0) continue;
                Vector3d along = PlacementGeometry.WallDirAt(wall, o.Center);
                // The wall direction turned 90° in plan; multiplying by side = ±1 chooses which
                // face of the wall is probed.
                Vector3d perp = new Vector3d(-along.Y, along.X, 0);

                bool anyRegion = false, anyClear = false;
                foreach (double side in new[] { 1.0, -1.0 })
                {
                    // The probe sits 150 mm beyond the wall face, so it lands in the room on that
                    // side and not inside the wall itself. For a 200 mm wall it is 250 mm from the
                    // centerline.
                    Point3d probe = o.Center + perp * side * (wall.Width / 2 + 150);
                    RoomInfo room = m.Rooms.FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, probe));
                    if (room == null) continue;
                    anyRegion = true;
                    // The hinge line lies on the wall face, not the centerline, so the swing is
                    // measured from where the leaf actually turns.
                    Point3d hinge0 = o.Center + perp * side * (wall.Width / 2);
                    foreach (double hs in new[] { 1.0, -1.0 })
                    {
                        Point3d hinge = hinge0 + along * hs * (o.Width / 2);
                        // With the hinge at one end of the opening, the closed leaf points back
                        // across the opening (−hs) and swings toward the room side.
                        if (SwingClear(room.Boundary, hinge, along * -hs, perp * side, o.Width))
                        { anyClear = true; break; }
                    }
                    // One clear hinge/side combination is enough to pass, so the outer loop stops
                    // too.
                    if (anyClear) break;
                }
                // A door with no room on either side (e.g. an exterior door facing an untraced
                // area) is left unreported, since it cannot be judged.
                if (anyRegion && !anyClear)
                {
                    rep.Violations.Add(Cite(kb, "CLR-02",
                        $"door @({o.Center.X:0},{o.Center.Y:0}) ({o.Width:0} mm) cannot swing open 90° on any " +
                        "hinge or side — the swing hits a wall; widen the space or relocate the door"));
                    rep.FailPoints.Add(o.Center);
                }
            }
        }

        // The leaf tip and the point at half the leaf length must sit inside
        // the room at every 15° step from closed to 90° open.
        private static bool SwingClear(IList<Point3d> room, Point3d hinge,
            Vector3d leafDir, Vector3d intoRoom, double width)
        {
            // The 0° (closed) pose is not tested; the leaf then lies in the wall opening, which is
            // outside the room polygon.
            for (int deg = 15; deg <= 90; deg += 15)
            {
                double a = deg * Math.PI / 180.0;
                Vector3d d = leafDir * Math.Cos(a) + intoRoom * Math.Sin(a);
                // Testing the midpoint as well catches a corner jutting between the hinge and the
                // tip that the tip alone would pass. For a 900 mm door the points are 900 mm and
                // 450 mm from the hinge.
                if (!RoomGeometry.Contains(room, hinge + d * width)) return false;
                if (!RoomGeometry.Contains(room, hinge + d * (width * 0.5))) return false;
            }
            return true;
        }

        // ---------------------------------------------------------------
        // CLR-04 — parallel wall pairs whose faces sit closer than the kb
        // min_parallel_gap_mm leave a sliver. A touching pair (≤ 5 mm)
        // stays quiet.
        // ---------------------------------------------------------------
        private static void WallOffsets(FloorModel m, List<KbRule> kb, ClearanceReport rep)
        {
            // SharedOverlapMin is used twice: as the default gap here, and below as the overlap
            // length ParallelGap needs, which does not change with the kb value.
            double minGap = KbVal(kb, "CLR-04", "min_parallel_gap_mm", SharedOverlapMin);
            for (int i = 0; i < m.Walls.Count; i++)
            for (int j = i + 1; j < m.Walls.Count; j++)
            {
                WallInfo a = m.Walls[i], b = m.Walls[j];
                // Every segment pair of every wall pair is compared, O(walls² × segments²). Each
                // pair is visited once because j starts at i + 1.
                for (int k = 0; k + 1 < a.Centerline.Count; k++)
                for (int l = 0; l + 1 < b.Centerline.Count; l++)
                {
                    double axis = PlacementGeometry.ParallelGap(
                        a.Centerline[k], a.Centerline[k + 1],
                        b.Centerline[l], b.Centerline[l + 1], SharedOverlapMin);
                    // A negative result means the segments are not a parallel pair with enough
                    // overlap.
                    if (axis < 0) continue;
                    // Converts the centerline spacing to the clear face-to-face distance. Axis 800
                    // with walls 200 and 100 gives 650.
                    double faceGap = axis - (a.Width + b.Width) / 2;
                    // Touching (≤5mm) pairs are not reported.
                    if (faceGap <= 5 || faceGap >= minGap) continue;
                    Point3d mid = a.Centerline[k] + (a.Centerline[k + 1] - a.Centerline[k]) * 0.5;
                    rep.Violations.Add(Cite(kb, "CLR-04",
                        $"parallel walls near ({mid.X:0},{mid.Y:0}) leave a {faceGap:0} mm sliver — " +
                        $"under the {minGap:0} mm minimum; merge them or absorb the offset"));
                    rep.FailPoints.Add(mid);
                }
            }
        }

        // ---------------------------------------------------------------
        // CLR-01 — exterior walls vs site boundary: report the minimum
        // setback; any wall point outside the lot is a violation.
        // ---------------------------------------------------------------
        private static void Setbacks(FloorModel m, List<KbRule> kb, ClearanceReport rep)
        {
            // A boundary with fewer than three points is not a polygon, so there is nothing to
            // check.
            if (m.SiteBoundary.Count < 3) return;
            double side = KbVal(kb, "CLR-01", "side_mm", 1500);
            double minSet = double.MaxValue;
            Point3d at = Point3d.Origin;
            bool outside = false;
            // Only walls whose Role starts with "EXT" count; interior walls never set the setback.
            foreach (WallInfo w in m.Walls.Where(x => x.Role.StartsWith("EXT", StringComparison.OrdinalIgnoreCase)))
            {
                for (int k = 0; k + 1 < w.Centerline.Count; k++)
                    foreach (double f in new[] { 0.0, 0.5, 1.0 })
                    {
                        // Each segment is sampled at its two ends and its midpoint, so a segment
                        // crossing the boundary only between these points is not seen.
                        Point3d p = w.Centerline[k] + (w.Centerline[k + 1] - w.Centerline[k]) * f;
                        if (!RoomGeometry.Contains(m.SiteBoundary, p))
                        { outside = true; at = p; break; }
                        // Setback is measured from the wall face, so half the wall width is taken
                        // off the edge distance.
                        double setback = RoomGeometry.DistanceToEdges(m.SiteBoundary, p) - w.Width / 2;
                        if (!outside && setback < minSet) { minSet = setback; at = p; }
                    }
            }
            if (outside)
            {
                rep.Violations.Add(Cite(kb, "CLR-01",
                    $"the building crosses the site boundary near ({at.X:0},{at.Y:0})"));
                rep.FailPoints.Add(at);
            }
            else if (minSet < double.MaxValue)
            {
                rep.Notes.Add($"minimum setback to the site boundary: {minSet:0} mm (near {at.X:0},{at.Y:0})");
                if (minSet < side)
                {
                    rep.Violations.Add(Cite(kb, "CLR-01",
                        $"setback {minSet:0} mm near ({at.X:0},{at.Y:0}) — under the {side:0} mm side minimum " +
                        "(check front/rear against the local bylaws too)"));
                    rep.FailPoints.Add(at);
                }
            }
        }

        // Items meant to sit together — never flagged as a "walking" gap.
        private static readonly HashSet<string> Accent = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "chair", "bedside-table", "coffee-table", "plant", "shoe-rack", "showcase", "console" };
        private static readonly HashSet<string> Mounted = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "tv", "mirror", "kitchen-overhead" };
        private static readonly HashSet<string> KitchenRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "kitchen-base", "sink", "hob", "fridge" };
        private static readonly HashSet<string> BathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "wc", "washbasin", "shower", "bathtub" };

        /// <summary>
        /// Symmetric in a and b. An accent or mounted item pairs with anything; kitchen and bath
        /// items pair only within their own set; a wardrobe pairs with any "bed-" family.
        /// </summary>
        private static bool Companions(string a, string b)
        {
            if (Accent.Contains(a) || Accent.Contains(b) || Mounted.Contains(a) || Mounted.Contains(b)) return true;
            if (KitchenRun.Contains(a) && KitchenRun.Contains(b)) return true;
            if (BathSet.Contains(a) && BathSet.Contains(b)) return true;
            if (a.Equals("wardrobe", StringComparison.OrdinalIgnoreCase) && b.StartsWith("bed-", StringComparison.OrdinalIgnoreCase)) return true;
            if (b.Equals("wardrobe", StringComparison.OrdinalIgnoreCase) && a.StartsWith("bed-", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------------------------------------------------------------
        // CLR-03 — every pair of placed
        // furniture blocks keeps the walking gap: a companion set stands
        // together; pairs under 5 mm touch/overlap, pairs tighter than
        // min_gap_mm name the measured gap.
        // ---------------------------------------------------------------
        private static void FurnitureGaps(FloorModel m, List<KbRule> kb, ClearanceReport rep)
        {
            double minGap = KbVal(kb, "CLR-03", "min_gap_mm", SharedOverlapMin);
            // Blocks with no footprint are left out, since there is no rectangle to measure.
            List<ComponentInfo> items = m.Components.Where(c => c.W > 0 && c.D > 0).ToList();
            for (int a = 0; a < items.Count; a++)
            for (int b = a + 1; b < items.Count; b++)
            {
                // Companion pairs may stand closer than the walking gap, so they are never
                // checked.
                if (Companions(items[a].Family, items[b].Family)) continue;
                Point3d[] ca = PlacementGeometry.RectCorners(items[a].Position, items[a].W, items[a].D, items[a].Rotation);
                Point3d[] cb = PlacementGeometry.RectCorners(items[b].Position, items[b].W, items[b].D, items[b].Rotation);
                double gap = PlacementGeometry.RectGap(ca, cb);
                // Under 5 mm reads as touching/overlapping; otherwise the
                // measured gap is named.
                if (gap >= minGap) continue;
                string pair = $"{items[a].Family} and {items[b].Family} near " +
                              $"({items[a].Position.X:0},{items[a].Position.Y:0})";
                rep.Violations.Add(Cite(kb, "CLR-03", gap < 5
                    ? $"{pair} touch/overlap"
                    : $"{pair} leave only a {gap:0} mm gap — under the {minGap:0} mm walking minimum"));
                // Only the first item's position is marked, so one item crowded by several others
                // gets several identical fail points.
                rep.FailPoints.Add(items[a].Position);
            }
        }

        // ---------------------------------------------------------------
        // Shared helpers
        // ---------------------------------------------------------------
        private static double KbVal(List<KbRule> kb, string id, string key, double fallback)
        {
            // Ids match without regard to case; when ids repeat, the first rule wins.
            KbRule r = kb == null ? null : kb.FirstOrDefault(x =>
                string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            return r != null && r.Values.TryGetValue(key, out double v) ? v : fallback;
        }

        private static string Cite(List<KbRule> kb, string id, string finding)
        {
            bool exists = kb != null && kb.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // The rule id prefix is added only when the kb holds that rule, so findings without a
            // kb carry no tag.
            return (exists ? "[" + id + "] " : "") + finding;
        }
    }
}

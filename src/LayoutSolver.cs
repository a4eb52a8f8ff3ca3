/*
 * Builds a residential floor plan from a room program and an envelope size, then checks, orients
 * and furnishes it. Solve runs SolveCore with the 0.5 m grid preference and reruns it without the
 * grid if that pass throws. SolveCore works in a frame where the entrance faces south and the
 * outer south-west corner is the origin. In that frame it stacks a public band of living, dining
 * and kitchen columns, a seam wall, a corridor stub, and a private band of bedrooms and a toilet
 * column, all into one LayoutPlan. Openings refer to walls by their index in plan.Walls, so walls
 * are only ever appended. After windows and validation, Transform maps the plan into the requested
 * orientation, furniture is placed, and PlanCritique runs on the ToFloorModel conversion before
 * the plan is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Deterministic plan generator: brief → slicing partition → kb-checked → critique-verified.
    /// </summary>
    internal static class LayoutSolver
    {
        /// <summary>
        /// Exterior wall thickness. The clear interior is the envelope minus two of these, so a
        /// 9000 mm frontage leaves 8540 mm.
        /// </summary>
        internal const double ExtWallMm = 230;
        /// <summary>
        /// Internal wall thickness. Each slice boundary consumes one of these, and half of it
        /// (57.5) offsets a boundary to the wall centreline. It also equals half of ExtWallMm,
        /// which the exterior-centreline maths relies on.
        /// </summary>
        internal const double IntWallMm = 115;
        /// <summary>
        /// Minimum balcony depth. The actual depth is the larger of this and a quarter of the
        /// living width, snapped to 5 mm.
        /// </summary>
        private const double BalconyDepth = 1200;
        /// <summary>
        /// Lower bound on the corridor depth. It wins over the knowledge-base preferred width
        /// whenever that width is smaller.
        /// </summary>
        private const double StubDepth = 1250;
        /// <summary>
        /// Clear distance kept between a wall corner and a door leaf. Door centres and hinge hints
        /// are offset by it.
        /// </summary>
        private const double Jamb = 240;

        /// <summary>
        /// Try the 0.5 m rounding preference FIRST. Only if the grid leaves no honest fit does it
        /// fall back to mm packing, and the dropped preference is noted on the plan.
        /// </summary>
        internal static LayoutPlan Solve(List<ProgramRow> program, double wMm, double dMm,
                                         char entrance, double baseX, double baseY,
                                         List<KbRule> kb, List<KbAdjacency> adj)
        {
            // The catch takes any InvalidOperationException, including ones unrelated to rounding
            // such as a bad entrance letter, a store row or a missing required row. Those are
            // thrown again by the second pass and reach the caller from there.
            try
            {
                return SolveCore(program, wMm, dMm, entrance, baseX, baseY, kb, adj, round: true);
            }
            catch (InvalidOperationException)
            {
                // Second pass without grid snapping. Widths fall back to 5 mm flooring, and any
                // exception it raises propagates unchanged.
                var plan = SolveCore(program, wMm, dMm, entrance, baseX, baseY, kb, adj, round: false);
                // The note is added only on the fallback path, so a plan without it came out of
                // the rounded pass.
                plan.Notes.Add("dims: the 0.5 m rounding preference was dropped — rounded dims could not honestly satisfy this brief");
                return plan;
            }
        }

        /// <summary>
        /// All geometry here lives in the south-entry working frame. The round flag only decides
        /// whether TryGrid may snap slice widths and band seams to 500 mm multiples.
        /// </summary>
        private static LayoutPlan SolveCore(List<ProgramRow> program, double wMm, double dMm,
                                            char entrance, double baseX, double baseY,
                                            List<KbRule> kb, List<KbAdjacency> adj, bool round)
        {
            // Normalising first lets a lowercase letter pass. Transform's switch relies on the
            // value being one of the four uppercase letters.
            entrance = char.ToUpperInvariant(entrance);
            if (entrance != 'S' && entrance != 'N' && entrance != 'E' && entrance != 'W')
                throw new InvalidOperationException("error: entrance must be S, N, E or W — the envelope edge the plan fronts");

            // frontage + depth of the SOUTH-ENTRY working orientation
            double frontage = (entrance == 'E' || entrance == 'W') ? dMm : wMm;
            // For an east or west entry the plan is built rotated, so frontage and depth swap. For
            // example, W=9000 and D=12000 with entrance E gives frontage 12000 and depth 9000.
            double depth = (entrance == 'E' || entrance == 'W') ? wMm : dMm;
            double intEnv = frontage - 2 * ExtWallMm;      // interior frontage
            double depEnv = depth - 2 * ExtWallMm;         // interior depth
            // Clear floor area in m2. For example, a 9000x12000 envelope gives 8540 × 11540 / 1e6
            // ≈ 98.6 m2.
            double clearArea = intEnv * depEnv / 1e6;

            double minClear = ResidentialProgram.MinClearAreaM2(program);
            // Three checks guard the envelope: both outer dimensions must be at least 4 m, and the
            // clear area must reach the program's minimum.
            if (frontage < 4000 || depth < 4000 || clearArea < minClear)
            {
                // The derived footprint is used only to suggest a size in the error text.
                var (fw, fd) = ResidentialProgram.DeriveFootprint(program, ExtWallMm);
                // Math.Max keeps the reported clear area from going negative when an envelope is
                // thinner than two exterior walls.
                throw new InvalidOperationException(
                    "error: a " + wMm.ToString("0") + "x" + dMm.ToString("0") + " mm envelope gives "
                    + Math.Max(0.0, clearArea).ToString("0.0") + " m2 clear but this " +
                    "program needs at least " + minClear.ToString("0.0") + " m2 — pass width_mm/depth_mm of about " + fw.ToString("0") + "x" + fd.ToString("0") + " " +
                    "(or omit both to use that derived footprint), or reduce the brief (fewer bhk/extras)");
            }

            var plan = new LayoutPlan();
            // The knowledge-base lookup falls back to 1000 mm when the CIRC-02 rule or its key is
            // absent. StubDepth then lifts the result to at least 1250 mm.
            double corridorW = KbVal(kb, "CIRC-02", "preferred_width_mm", 1000);  // shallow stub: the dining hub distributes
            double corridor = Math.Max(StubDepth, corridorW);

            // First throws InvalidOperationException when no row matches. That makes living,
            // kitchen and master-bed required rows, and a missing one goes through Solve's retry
            // like any other refusal.
            var living = program.First(r => r.Kind == "living");
            var dining = program.FirstOrDefault(r => r.Kind == "dining");   // open extension of the living
            var kitchen = program.First(r => r.Kind == "kitchen");
            var utility = program.FirstOrDefault(r => r.Kind == "utility");
            var balcony = program.FirstOrDefault(r => r.Kind == "balcony");

            // The solver hard-refuses a store rather than silently dropping it.
            if (program.Any(r => r.Kind == "store"))
                throw new InvalidOperationException("error: the generated scheme does not place a walk-in store yet — regenerate without 'store', then enclose one manually (draw_wall off the corridor + create_room type store)");

            // ---- classify program by realm ----
            var master = program.First(r => r.Kind == "master-bed");
            // Bedrooms keep program order. That order fixes their left-to-right order in the
            // private band.
            var bedrooms = program.Where(r => r.Kind == "bedroom").ToList();
            var study = program.FirstOrDefault(r => r.Kind == "study");
            var toilets = program.Where(r => r.Kind == "toilet").ToList();
            // A toilet is classified by AttachedTo: an empty value marks the common toilet, the
            // master's name marks the master suite, and a name starting "Bedroom" marks the
            // bedroom suite. Only the first toilet in each class gets a room below, while nToilets
            // counts every toilet row.
            var commonToilet = toilets.FirstOrDefault(t => t.AttachedTo.Length == 0);
            var masterSuite = toilets.FirstOrDefault(t => t.AttachedTo == master.Name);
            var bedSuite = toilets.FirstOrDefault(t => t.AttachedTo.StartsWith("Bedroom", StringComparison.Ordinal));

            // Public band columns: living (flagship), optional open dining extension, kitchen+utility.
            var pubRows = new List<(ProgramRow r, double targetM2, double minW)>
            {
                (living, living.TargetM2 * 1.35 + (balcony != null ? balcony.TargetM2 : 0), living.MinWmm)
            };
            // Dining, when present, becomes the middle column.
            if (dining != null) pubRows.Add((dining, dining.TargetM2, dining.MinWmm));
            // The utility is carved out of the kitchen column, so that column is sized for kitchen
            // plus utility area.
            pubRows.Add((kitchen, kitchen.TargetM2 + (utility != null ? utility.TargetM2 : 0), kitchen.MinWmm));
            // There is one partition wall between each pair of columns. Index 0 (living) is passed
            // as the flagship, so its width is never grid-snapped and absorbs the rounding slack.
            double[] xs = SliceWidths(intEnv - (pubRows.Count - 1) * IntWallMm, pubRows.Select(r => (r.targetM2, r.minW)).ToArray(), "public band (living/dining/kitchen)", round, 0);
            // bandDepth is the clear depth minus the seam wall, and it is split between the living
            // band and the private band. For example, depEnv 11540 gives 11425.
            double bandDepth = depEnv - IntWallMm;                 // depth shared by the living band and the bedroom band

            // The public and private area totals set the seam height in proportion, before
            // clamping.
            double pubAreaTotal = living.TargetM2 + (dining != null ? dining.TargetM2 : 0) + kitchen.TargetM2 + (utility != null ? utility.TargetM2 : 0) + (balcony != null ? balcony.TargetM2 : 0);
            double privAreaTotal = master.TargetM2 + bedrooms.Sum(b => b.TargetM2) + (study != null ? study.TargetM2 : 0) + toilets.Sum(t => t.TargetM2);

            // The balcony strip is cut from the living column's south end. A 4200 mm living gives
            // 1200 mm, and a 5600 mm living gives 1400 mm.
            double bDepth = (balcony != null ? Snap(Math.Max(BalconyDepth, xs[0] / 4.0)) : 0);
            // bOffs equals the balcony depth plus two internal walls (230), which is where the
            // living starts above the balcony. Adding it to the seam limits keeps the living's own
            // depth unchanged.
            double bOffs = (balcony != null ? bDepth + ExtWallMm : 0);

            // ---- private band: master + extra beds (+ study) share the band ABOVE the living band ----
            var privRows = new List<(ProgramRow r, double targetM2, double minW)>();
            privRows.Add((master, master.TargetM2, master.MinWmm));
            foreach (var b in bedrooms) privRows.Add((b, b.TargetM2, b.MinWmm));
            if (study != null) privRows.Add((study, study.TargetM2, study.MinWmm));
            int nToilets = toilets.Count;
            // Minimum private-band depth from the seam: at least 3000 mm and the widest
            // private-zone minimum width.
            double reachMin = Math.Max(3000, program.Where(x => x.Zone == RoomZone.Private).Max(x => x.MinWmm));
            // Stacked toilets need 1200 mm each plus walls plus the corridor. Two toilets with a
            // 1250 corridor need 2400 + 230 + 1250 = 3880 mm.
            if (nToilets > 0)
                reachMin = Math.Max(reachMin, 1200 * nToilets + nToilets * IntWallMm + corridor);
            // With three or more private rows, a middle room sits above the corridor and needs its
            // minimum width plus the corridor and a wall in depth.
            if (privRows.Count >= 3)
                reachMin = Math.Max(reachMin, privRows[1].minW + corridor + IntWallMm);
            // The living band is never shallower than 3 m, plus any balcony offset.
            double privMinOffset = 3000 + bOffs;
            // Proportional seam. For example, bandDepth 11425 with 40 m2 public and 60 m2 private
            // gives 4570 mm plus bOffs.
            double privOffset = bandDepth * pubAreaTotal / (pubAreaTotal + privAreaTotal) + bOffs;
            // The seam is clamped to 3000–4800 mm plus bOffs and snapped to 5 mm.
            privOffset = Snap(Clamp(privOffset, privMinOffset, 4800 + bOffs));
            // The private band's reach minimum wins over the living preference: the seam is pulled
            // down and floored to 5 mm.
            if (privOffset > bandDepth - reachMin) privOffset = Math.Floor((bandDepth - reachMin) / 5) * 5;
            // If pulling the seam down breaks the living minimum, the depth cannot hold both
            // bands.
            if (privOffset < privMinOffset)
            {
                var (fw, fd) = ResidentialProgram.DeriveFootprint(program, ExtWallMm);
                throw new InvalidOperationException(
                    "error: depth " + dMm.ToString("0") + " mm cannot stack a " + privMinOffset.ToString("0") + " mm living band and a " + reachMin.ToString("0") + " mm " +
                    "bedroom band — use a footprint of about " + fw.ToString("0") + "x" + fd.ToString("0") + " mm, or omit width_mm/depth_mm " +
                    "to derive one");
            }
            // 0.5 m rounding preference: the band seam snaps on the grid when the reach constraints still hold.
            if (round && TryGrid(privOffset, privMinOffset, Math.Min(4800 + bOffs, bandDepth - reachMin), out double privSnap))
                privOffset = privSnap;
            // Reach is the private depth above the seam, and it includes the corridor.
            double reach = bandDepth - privOffset;
            // The corridor and its north wall come off the reach, leaving the depth of the rooms
            // that stand above the corridor.
            double privDepth = reach - corridor - IntWallMm;      // room depth above the corridor stub

            // ---- coordinates ----
            double inY0 = ExtWallMm;                                  // interior bottom edge
            // The seam centreline sits half a wall above the living top. With privOffset 4500 it
            // lies at 230 + 4500 + 57.5 = 4787.5.
            double seamY = ExtWallMm + privOffset + IntWallMm / 2;    // living/bedroom band seam (wall centreline)
            double livTop = seamY - IntWallMm / 2;                    // living band top edge
            // The corridor floor and the master's and end room's south edges start one full wall
            // above the living top.
            double corrY0 = ExtWallMm + privOffset + IntWallMm;       // corridor / private band bottom edge
            double corrWallY = corrY0 + corridor + IntWallMm / 2;     // corridor north wall centreline
            double privY0 = corrY0 + corridor + IntWallMm;            // rooms above the corridor start here
            double inY1 = depth - ExtWallMm;                          // interior top edge
            // The exterior wall centreline lies 115 mm in from the outer face, which numerically
            // equals IntWallMm.
            double extC = IntWallMm;                                  // exterior wall centreline offset
            double livX0 = ExtWallMm;
            double livX1 = ExtWallMm + xs[0];                         // x boundary after first public column
            double livWallX = livX1 + IntWallMm / 2;
            // With a balcony, the living's south wall runs at balWallY, and the balcony lies
            // outside the exterior loop.
            double balWallY = balcony != null ? inY0 + bDepth + IntWallMm : 0;   // living's south wall behind the balcony

            // extLoop keeps the index of the exterior polyline. Windows, the entrance and the
            // balcony door are hosted on it.
            int extLoop;
            if (balcony != null)
            {
                // The loop starts at the living partition, goes round the perimeter and returns
                // along balWallY. That leaves the balcony corner outside the enclosed area.
                extLoop = AddWall(plan, ExtWallMm, "EXT-WALLS",
                    P(livWallX, extC), P(frontage - extC, extC), P(frontage - extC, depth - extC),
                    P(extC, depth - extC), P(extC, balWallY), P(livWallX, balWallY), P(livWallX, extC));
                // A 100 mm open polyline along the balcony's west and south sides closes the notch
                // as a railing.
                AddWall(plan, 100, "INT-WALLS", P(extC, balWallY), P(extC, extC), P(livWallX, extC));   // balcony railing
            }
            else
            {
                // Closed rectangle: the first and last points coincide.
                extLoop = AddWall(plan, ExtWallMm, "EXT-WALLS",
                    P(extC, extC), P(frontage - extC, extC), P(frontage - extC, depth - extC), P(extC, depth - extC), P(extC, extC));
            }
            // HorizontalWallAt and the hub opening rely on the seam being a single two-point horizontal
            // wall spanning the full frontage.
            int seamWall = AddWall(plan, IntWallMm, "INT-WALLS", P(extC, seamY), P(frontage - extC, seamY));

            // colX holds each public column's left interior edge. For example, xs {4000, 2500,
            // 1810} gives 230, 4345, 6960 and an end value of 8770, which is frontage 9000 minus
            // 230.
            var colX = new double[pubRows.Count + 1];
            colX[0] = ExtWallMm;
            for (int i = 0; i < pubRows.Count; i++)
            {
                // Every column but the last is followed by a partition, so the final entry lands
                // on the east interior face.
                colX[i + 1] = colX[i] + xs[i] + (i < pubRows.Count - 1 ? IntWallMm : 0);
                if (i < pubRows.Count - 1)
                {
                    double wx = colX[i] + xs[i] + IntWallMm / 2;
                    // With a balcony, the living/next-column partition stops at balWallY because
                    // the exterior loop already bounds the notch.
                    double wy0 = balcony != null && i == 0 ? balWallY : extC;
                    AddWall(plan, IntWallMm, "INT-WALLS", P(wx, wy0), P(wx, seamY));
                }
            }

            // livY0 starts at the interior south face and moves above the balcony wall when a
            // balcony exists.
            double livY0 = inY0;
            if (balcony != null)
            {
                livY0 = balWallY + IntWallMm;
                // The balcony room is not created through AddRoom, so its note reports only its
                // actual area, with no target comparison.
                plan.Rooms.Add(new LayoutRoom
                {
                    Name = balcony.Name,
                    Type = balcony.Type,
                    Boundary = Rect(extC + 50, extC + 50, livWallX - IntWallMm, balWallY - IntWallMm),
                    Note = "open balcony behind the railing, " + string.Format("{0:0.0} m2", (livWallX - IntWallMm - extC - 50) * (balWallY - IntWallMm - extC - 50) / 1e6)
                });
                // The French door is centred on the living column in the loop segment along
                // balWallY, which is why extLoop hosts it.
                AddDoor(plan, extLoop, P((livX0 + livX1) / 2, balWallY), 1800, living.Name, balcony.Name,
                    P((livX0 + livX1) / 2, balWallY - 400), null, "french door to the balcony", "double-swing");
            }

            AddRoom(plan, living, livX0, livX1, livY0, livTop);
            // Dining spans the full public-band depth in column 1.
            if (dining != null) AddRoom(plan, dining, colX[1], colX[1] + xs[1], inY0, livTop);

            double kitX0 = colX[pubRows.Count - 1];            // kitchen column x0
            double kitX1 = kitX0 + xs[pubRows.Count - 1];      // kitchen column x1
            double kitY0 = inY0;
            if (utility != null)
            {
                // Utility sits in front of the kitchen; the kitchen takes the remaining y range.
                double ukD = privOffset - IntWallMm - kitchen.MinWmm;
                // The check runs before sizing because the clamp below needs utility.MinWmm ≤ ukD.
                if (ukD < utility.MinWmm)
                    throw new InvalidOperationException("error: the public band (" + privOffset.ToString("0") + " mm deep) cannot stack a " + utility.MinWmm.ToString("0") + " mm utility " +
                        "in front of a " + kitchen.MinWmm.ToString("0") + " mm kitchen — deepen depth_mm, or omit width_mm/" +
                        "depth_mm to derive a fitting footprint");
                // Utility depth equals its target area over the kitchen column width. For example,
                // 3 m2 over 2000 mm gives 1500 mm, clamped to [MinWmm, ukD].
                double ukOff = Snap(Clamp(utility.TargetM2 * 1e6 / xs[pubRows.Count - 1], utility.MinWmm, ukD));
                // The grid snap is applied to the kitchen's depth, not the utility's, and is kept
                // only if the resulting utility depth still fits ukD.
                if (round && TryGrid(privOffset - IntWallMm - ukOff, kitchen.MinWmm, privOffset - IntWallMm - utility.MinWmm, out double ukSnap) && privOffset - IntWallMm - ukSnap <= ukD)
                    ukOff = privOffset - IntWallMm - ukSnap;
                double ukY = inY0 + ukOff + IntWallMm / 2;
                // The wall starts half a wall west of the kitchen column so it meets the
                // partition's centreline, and it runs to the east exterior centreline.
                int utilWall = AddWall(plan, IntWallMm, "INT-WALLS", P(kitX0 - IntWallMm / 2, ukY), P(frontage - extC, ukY));
                AddRoom(plan, utility, kitX0, kitX1, inY0, inY0 + ukOff);
                kitY0 = inY0 + ukOff + IntWallMm;
                // The 750 mm door's centre sits Jamb plus half its width in from the kitchen
                // column's east edge.
                AddDoor(plan, utilWall, P(kitX1 - Jamb - 375, ukY), 750, kitchen.Name, utility.Name,
                    P(kitX1 - Jamb - 375, ukY - 400), P(kitX1 - Jamb, ukY), "kitchen to utility", "");
            }
            // The kitchen takes whatever lies between the utility wall (or the south face) and the
            // living top.
            AddRoom(plan, kitchen, kitX0, kitX1, kitY0, livTop);

            // ---- wet column: toilets stacked above the corridor stub ----
            double wetW = 0, wetPitch = 0;
            if (nToilets > 0)
            {
                // wetPitch is the depth of each stacked toilet: the rooms' depth minus walls
                // between toilets, split evenly. With reach 6800, corridor 1250 and two toilets it
                // is (6800 − 1250 − 115 − 115) / 2 = 2660 mm.
                wetPitch = (reach - corridor - IntWallMm - (nToilets - 1) * IntWallMm) / nToilets;
                // The required depth in the message adds the 3000 mm reach floor to the toilet
                // stack.
                if (wetPitch < 1200)
                    throw new InvalidOperationException("error: " + nToilets + " stacked toilets over the corridor stub need at least " +
                        (1200 * nToilets + nToilets * IntWallMm + corridor + 3000).ToString("0") + " mm of depth behind the living " +
                        "band — deepen the footprint or reduce toilets");

                var wt = toilets[0];
                // Column width is the first toilet's target area over the pitch, but at least
                // pitch / MaxAspect, clamped to [MinWmm, 2400]. For example, 4 m2 over 2660 mm
                // gives 1504, which snaps to 1505.
                wetW = Snap(Clamp(Math.Max(wt.TargetM2 * 1e6 / wetPitch, wetPitch / wt.MaxAspect), wt.MinWmm, 2400));
                // A 1505 mm width snaps to 1500 if that still clears both the minimum width and
                // the aspect bound.
                if (round && TryGrid(wetW, Math.Max(wt.MinWmm, wetPitch / wt.MaxAspect), 2400, out double wetSnap))
                    wetW = wetSnap;
            }
            // Private band sliced LAST so the wet column can take its fixed width first.
            var privMins = new double[privRows.Count];
            for (int i = 0; i < privRows.Count; i++)
            {
                // Depth-limited boxes above the corridor must reach their minimum AREA, not just width.
                bool depthLimited = i > 0 && i < privRows.Count - 1;
                privMins[i] = depthLimited
                    ? Math.Max(privRows[i].minW, Math.Ceiling(privRows[i].r.MinM2 * 1e6 / privDepth / 5) * 5)
                    : privRows[i].minW;
            }
            // The wall count is one between each pair of private rows, plus one east of the wet
            // column when toilets exist.
            int nPrivRooms = privRows.Count - 1 + (nToilets > 0 ? 1 : 0);
            // No flagship here, so every width but the last may be grid-snapped, and the wet
            // column's width is removed first.
            double[] privWs = SliceWidths(intEnv - wetW - nPrivRooms * IntWallMm,
                privRows.Select((r, i) => (r.targetM2, privMins[i])).ToArray(), "bedroom band (master/bedrooms/study)", round);
            double pl0 = ExtWallMm;
            double pl1 = pl0 + privWs[0];

            // Master: full depth from the corridor floor to the north wall.
            AddWall(plan, IntWallMm, "INT-WALLS", P(pl1 + IntWallMm / 2, seamY), P(pl1 + IntWallMm / 2, depth - extC));
            // The master spans the corridor depth too, so the corridor starts east of it.
            AddRoom(plan, master, pl0, pl1, corrY0, inY1);
            pl0 = pl1 + IntWallMm;

            double wetX0 = 0, wetX1 = 0;
            if (nToilets > 0)
            {
                wetX0 = pl0;
                wetX1 = wetX0 + wetW;
                // When the master and one other row are the only private rows, the room after the
                // wet column is the full-depth end room. The wet column's east wall then starts at
                // the seam. When the master is the only private row, no wall is drawn here.
                bool ctStacked = privRows.Count == 2; // the wet column closes the corridor's east end
                if (privRows.Count > 1)
                    AddWall(plan, IntWallMm, "INT-WALLS", P(wetX1 + IntWallMm / 2, ctStacked ? seamY : corrWallY), P(wetX1 + IntWallMm / 2, depth - extC));
                pl0 = wetX1 + IntWallMm;
                // The stack order from the corridor up is common toilet, bedroom suite, master
                // suite. The lowest one borders the corridor wall where the common toilet's door
                // goes.
                var ctList = new List<ProgramRow>();
                if (commonToilet != null) ctList.Add(commonToilet);
                if (bedSuite != null) ctList.Add(bedSuite);
                if (masterSuite != null) ctList.Add(masterSuite);
                double cu0 = privY0;
                for (int k1 = 0; k1 < ctList.Count; k1++)
                {
                    // The topmost toilet takes the remainder up to the north interior face instead
                    // of one pitch.
                    double vtop = k1 == ctList.Count - 1 ? inY1 : cu0 + wetPitch;
                    AddRoom(plan, ctList[k1], wetX0, wetX1, cu0, vtop);
                    if (k1 < ctList.Count - 1)
                        AddWall(plan, IntWallMm, "INT-WALLS", P(wetX0 - IntWallMm / 2, vtop + IntWallMm / 2), P(wetX1 + IntWallMm / 2, vtop + IntWallMm / 2));
                    double dt = (cu0 + vtop) / 2;
                    // The master suite opens west into the master through the master's east wall,
                    // which VerticalWallAt finds by its x. The hinge is capped at the divider
                    // above.
                    if (ReferenceEquals(ctList[k1], masterSuite))
                        AddDoor(plan, VerticalWallAt(plan, wetX0 - IntWallMm / 2), P(wetX0 - IntWallMm / 2, dt), 750, master.Name, ctList[k1].Name,
                            P(wetX0 + 400, dt), P(wetX0 - IntWallMm / 2, Math.Min(vtop + IntWallMm / 2, dt + 375 + Jamb)),
                            "en-suite from the master bedroom", "");
                    else if (!ReferenceEquals(ctList[k1], commonToilet))
                        AddDoor(plan, VerticalWallAt(plan, wetX1 + IntWallMm / 2), P(wetX1 + IntWallMm / 2, dt), 750, "Bedroom 2", ctList[k1].Name,
                            P(wetX1 - 400, dt), P(wetX1 + IntWallMm / 2, Math.Min(vtop + IntWallMm / 2, dt + 375 + Jamb)),
                            "en-suite from bedroom 2", "");
                    // The next toilet starts one wall above the current one's top edge.
                    cu0 = vtop + IntWallMm;
                }
            }

            // Remaining private rooms: the middle ones sit above the corridor, the last one runs full depth.
            var aboveCorridor = new List<(ProgramRow row, double x0, double x1)>();
            // Index 0 is the master, already placed, so the loop starts at the first row after it.
            for (int i = 1; i < privRows.Count; i++)
            {
                double x0 = pl0;
                double x1 = x0 + privWs[i];
                if (i != privRows.Count - 1)
                {
                    // A middle room's east wall drops to the seam when the next room is the
                    // full-depth end room, so that wall closes the corridor's east end. Otherwise
                    // it stops at the corridor's north wall.
                    bool nextIsLast = i + 1 == privRows.Count - 1;
                    AddWall(plan, IntWallMm, "INT-WALLS", P(x1 + IntWallMm / 2, nextIsLast ? seamY : corrWallY), P(x1 + IntWallMm / 2, depth - extC));
                    AddRoom(plan, privRows[i].r, x0, x1, privY0, inY1);
                    aboveCorridor.Add((privRows[i].r, x0, x1));
                }
                else
                {
                    // The last row runs full depth from the corridor floor.
                    AddRoom(plan, privRows[i].r, x0, x1, corrY0, inY1);
                }
                // The next room starts one wall east of this room's edge.
                pl0 = x1 + IntWallMm;
            }
            (ProgramRow row, double x0, double x1)? endRoom = privRows.Count < 2
                ? ((ProgramRow, double, double)?)null
                : (privRows[privRows.Count - 1].r, frontage - ExtWallMm - privWs[privRows.Count - 1], frontage - ExtWallMm);

            // ---- corridor stub ----
            double corrX0 = pl1 + IntWallMm;
            // With no end room the corridor runs to the east interior face.
            double corrX1 = endRoom.HasValue ? endRoom.Value.x0 - IntWallMm : frontage - ExtWallMm;
            // The north wall extends half a wall to meet the end room's wall, or a full wall to
            // reach the exterior centreline at frontage − 115.
            AddWall(plan, IntWallMm, "INT-WALLS", P(corrX0 - IntWallMm / 2, corrWallY), P(corrX1 + (endRoom.HasValue ? IntWallMm / 2 : IntWallMm), corrWallY));
            plan.Rooms.Add(new LayoutRoom
            {
                Name = "Corridor",
                Type = "corridor",
                Boundary = Rect(corrX0, corrY0, corrX1, corrY0 + corridor),
                Note = string.Format("compact circulation stub, {0:0} mm clear — the dining hub distributes", corridor)
            });

            // ---- doors ----
            if (balcony == null)
                AddDoor(plan, extLoop, P(livX0 + xs[0] / 2, extC), 1000, "", living.Name,
                    P(livX0 + xs[0] / 2, 630), null, "main entrance", "");
            else
                AddDoor(plan, extLoop, P(extC, livY0 + Jamb + 500), 1000, "", living.Name,
                    P(630, livY0 + Jamb + 500), P(extC, livY0 + Jamb), "main entrance (side — the balcony fronts the plan)", "");

            // The hub is the room that opens onto the corridor and the kitchen: dining when
            // present, else living.
            var hub = dining ?? living;
            double hubX0 = dining != null ? colX[1] : livX0;
            double hubX1 = dining != null ? colX[1] + xs[1] : livX1;
            if (dining != null)
                AddDoor(plan, VerticalWallAt(plan, livX1 + IntWallMm / 2), P(livX1 + IntWallMm / 2, (livY0 + livTop) / 2), 1500, living.Name, dining.Name,
                    null, null, "cased opening — living opens to the dining", "opening");

            // The opening must fit inside the x-range shared by the corridor and the hub column.
            double ovX0 = Math.Max(corrX0, hubX0);
            double ovX1 = Math.Min(corrX1, hubX1);
            // Two 240 mm jambs come off the overlap, the result is floored to 5 mm and capped at
            // 1200. An overlap of 2000 mm gives 1200; an overlap of 1400 mm gives 920 and throws.
            double openW = Math.Min(1200, Math.Floor((ovX1 - ovX0 - 480) / 5) * 5);
            if (openW < 1000)
                throw new InvalidOperationException("error: solver defect — the " + hub.Name + "↔corridor overlap is " + (ovX1 - ovX0).ToString("0") + " mm, too short " +
                    "for a cased opening; report this brief");
            // The opening is hosted on seamWall by its stored index.
            AddDoor(plan, seamWall, P((ovX0 + ovX1) / 2, seamY), openW, hub.Name, "Corridor", null, null,
                "cased opening — open connection to the corridor stub", "opening");

            // The door is 1000 mm wide, so its centre sits Jamb plus half its width below the
            // living top.
            double kitDoorY = livTop - Jamb - 500;
            AddDoor(plan, VerticalWallAt(plan, kitX0 - IntWallMm / 2), P(kitX0 - IntWallMm / 2, kitDoorY), 1000, hub.Name, kitchen.Name,
                P(kitX0 + 400, kitDoorY), P(kitX0 - IntWallMm / 2, livTop - Jamb),
                dining != null ? "kitchen off the dining hub" : "kitchen off the living/dining room", "");

            // The master and end-room doors sit at mid corridor depth on their vertical walls.
            // Their hinges go at the corridor's north corner.
            double corrMidY = corrY0 + corridor / 2;
            AddDoor(plan, VerticalWallAt(plan, pl1 + IntWallMm / 2), P(pl1 + IntWallMm / 2, corrMidY), 900, "Corridor", master.Name,
                P(pl1 - 400, corrMidY), P(pl1 + IntWallMm / 2, corrY0 + corridor + IntWallMm / 2 - Jamb), master.Name + " off the corridor", "");
            if (endRoom.HasValue)
                AddDoor(plan, VerticalWallAt(plan, corrX1 + IntWallMm / 2), P(corrX1 + IntWallMm / 2, corrMidY), 900, "Corridor", endRoom.Value.row.Name,
                    P(corrX1 + IntWallMm + 400, corrMidY), P(corrX1 + IntWallMm / 2, corrY0 + corridor + IntWallMm / 2 - Jamb), endRoom.Value.row.Name + " off the corridor", "");
            // Middle rooms open off the corridor north wall, with the 900 mm door starting Jamb in
            // from the room's west edge.
            foreach (var side in aboveCorridor)
                AddDoor(plan, HorizontalWallAt(plan, corrWallY, true), P(side.x0 + Jamb + 450, corrWallY), 900, "Corridor", side.row.Name,
                    P(side.x0 + Jamb + 450, corrWallY + 400), P(side.x0 + Jamb, corrWallY), side.row.Name + " off the corridor", "");
            // The common toilet is the bottom of the wet stack, so its door shares the corridor
            // north wall.
            if (commonToilet != null)
                AddDoor(plan, HorizontalWallAt(plan, corrWallY, true), P(wetX0 + Jamb + 375, corrWallY), 750, "Corridor", commonToilet.Name,
                    P(wetX0 + Jamb + 375, corrWallY + 400), P(wetX0 + Jamb, corrWallY), "common toilet off the corridor", "");

            // AddWindows matches room edges against working-frame exterior faces, so it must run
            // before Transform.
            AddWindows(plan, extLoop, frontage, depth);
            Validate(plan, program, wMm, dMm);
            // Transform remaps walls, openings and rooms but not furniture, so furnishing has to
            // follow it.
            Transform(plan, entrance, wMm, dMm, baseX, baseY);
            Furnish(plan);

            // Any Fail finding throws. In the rounded pass this also sends Solve to the unrounded
            // retry.
            var report = PlanCritique.Run(ToFloorModel(plan), kb, adj);
            if (report.Findings.Any(f => f.Severity == CritiqueSeverity.Fail))
                throw new InvalidOperationException("error: solver self-check failed — this is a solver defect, report it:\n" + report.Summary());
            plan.Notes.Add(string.Format("self-check: {0} (score {1}/100)", report.Verdict, report.Score));
            return plan;
        }

        /// <summary>
        /// Foyer pieces are placed first, beside the main entrance. Each typed room then gets a
        /// furnishing request whose boundary is the room and whose obstacles are nearby door swings
        /// and the foyer pieces. Roles with no catalog entry and items the solver could not fit
        /// become plan notes.
        /// </summary>
        internal static void Furnish(LayoutPlan plan)
        {
            MelbelixTypes.RegisterAll();
            var foyerRects = new List<Vec2[]>();
            // The entrance is found by its note prefix, so the notes written in SolveCore must
            // keep starting with "main entrance".
            var entry = plan.Openings.FirstOrDefault(o => o.Note.StartsWith("main entrance", StringComparison.Ordinal));
            if (entry != null) PlaceFoyer(plan, entry, foyerRects);

            foreach (var room in plan.Rooms)
            {
                var tpl = FurnishingTemplates.For(room.Type);
                if (tpl == null) continue;
                var req = new SolveRequest { GridGapX = tpl.GridGapX, GridGapY = tpl.GridGapY };
                req.Boundary.AddRange(room.Boundary.Select(p => new Vec2(p.X, p.Y)));
                Vec2 centroid = Geo2.Centroid(req.Boundary);

                // keep door swings clear
                foreach (var door in plan.Openings.Where(x => x.Family == "door"))
                {
                    // Doors sit on wall centrelines, outside every room rectangle. The 320 mm
                    // distance test catches doors in walls bounding this room.
                    if (RoomGeometry.Contains(room.Boundary, door.Center) || RoomGeometry.DistanceToEdges(room.Boundary, door.Center) < 320)
                    {
                        Vec2 along = WallDirAt(plan, door);
                        Vec2 across = along.Perp;
                        var c = new Vec2(door.Center.X, door.Center.Y);
                        // The swing side is whichever normal of the host wall points toward the
                        // room centroid.
                        Vec2 into = (centroid - c).Dot(across) >= 0 ? across : across * -1;
                        double half = door.WidthMm / 2;
                        // Cased openings reserve 600 mm of clear depth; hinged doors reserve a
                        // square as deep as the door is wide.
                        double sweep = door.Note.Contains("cased") ? 600 : door.WidthMm;
                        req.Obstacles.Add(new[] { c - along * half, c + along * half, c + along * half + into * sweep, c - along * half + into * sweep });
                    }
                }
                // Foyer rectangles block only the room that holds or borders the entrance.
                if (entry != null && plan.Openings.Contains(entry))
                {
                    if (RoomGeometry.Contains(room.Boundary, entry.Center) || RoomGeometry.DistanceToEdges(room.Boundary, entry.Center) < 320)
                        req.Obstacles.AddRange(foyerRects);
                }

                foreach (var item in FurnishingTemplates.EffectiveItems(tpl))
                {
                    var type = PresetRouting.Resolve(item.Role);
                    if (type == null)
                    {
                        plan.Notes.Add(room.Name + ": no catalog entry for '" + item.Role + "' — skipped");
                        continue;
                    }
                    req.Items.Add(new SolveItem
                    {
                        Role = item.Role,
                        TypeKey = type.Key,
                        Layer = type.FurnitureLayer,
                        IsPreset = type.IsPreset,
                        Rule = item.Rule,
                        Hint = type.Hint,
                        Priority = item.Priority,
                        Count = item.Count,
                        Clearance = item.Clearance,
                        W = type.Footprint.Width,
                        D = type.Footprint.Depth,
                        FaceInto = item.FaceInto
                    });
                }
                // Rooms whose template resolves no catalog items are not sent to the solver.
                if (req.Items.Count == 0) continue;

                var result = FurnishingSolver.Solve(req, 0);
                foreach (var placed in result.Placed)
                    plan.Furniture.Add(new LayoutFurniture { Role = placed.Role, Center = P(placed.Center.X, placed.Center.Y), Rotation = placed.Rotation, Room = room.Name });
                foreach (string skipped in result.Skipped)
                    plan.Notes.Add(room.Name + ": " + skipped + " skipped — no clear spot (add manually if wanted)");
            }
        }

        /// <summary>
        /// Tries the shoe rack and then the showcase against the wall beside the entrance: first on
        /// one side along the wall, then on the other. A piece is kept only if all four corners
        /// fall inside the entry room.
        /// </summary>
        private static void PlaceFoyer(LayoutPlan plan, LayoutOpening entry, List<Vec2[]> foyerRects)
        {
            var room = plan.Rooms.FirstOrDefault(r => r.Name == entry.ToRoom && r.Boundary.Count >= 3);
            if (room == null) return;

            Vec2 along = WallDirAt(plan, entry);
            var c = new Vec2(entry.Center.X, entry.Center.Y);
            // inward is the wall normal that points toward the room centroid.
            Vec2 into = (Geo2.Centroid(room.Boundary.Select(p => new Vec2(p.X, p.Y)).ToList()) - c).Dot(along.Perp) >= 0
                ? along.Perp : along.Perp * -1;
            // The rotation turns the piece so its width runs along the wall and its depth faces
            // into the room.
            double rot = Math.Atan2(into.Y, into.X) + Math.PI / 2;
            // Each side starts half the door width plus a jamb from the door centre.
            double[] offsets = { entry.WidthMm / 2 + Jamb, entry.WidthMm / 2 + Jamb };

            foreach (var (role, label) in new[] { ("shoe-rack", "shoe rack"), ("showcase", "showcase") })
            {
                var type = PresetRouting.Resolve(role);
                if (type == null) continue;
                bool placed = false;
                for (int side = 0; side < 2 && !placed; side++)
                {
                    Vec2 dir = side == 0 ? along : along * -1;
                    // The centre is pushed in 115 mm (the exterior centreline to the room face)
                    // plus half the depth plus a 5 mm gap.
                    Vec2 centre = c + dir * (offsets[side] + type.Footprint.Width / 2) + into * (IntWallMm + type.Footprint.Depth / 2 + 5);
                    Point3d[] corners = PlacementGeometry.RectCorners(P(centre.X, centre.Y), type.Footprint.Width, type.Footprint.Depth, rot);
                    if (corners.All(q => RoomGeometry.Contains(room.Boundary, q)))
                    {
                        plan.Furniture.Add(new LayoutFurniture { Role = role, Center = P(centre.X, centre.Y), Rotation = rot, Room = room.Name });
                        foyerRects.Add(corners.Select(q => new Vec2(q.X, q.Y)).ToArray());
                        // Advancing that side's offset by the width plus 100 mm places a second
                        // piece on the same side beyond the first.
                        offsets[side] += type.Footprint.Width + 100;
                        placed = true;
                    }
                }
                if (!placed)
                    plan.Notes.Add("foyer: no wall run for the " + label + " beside the entrance — skipped");
            }
        }

        /// <summary>
        /// Returns the unit direction of the host wall's segment nearest the opening centre.
        /// Zero-length segments are skipped, and (1, 0) is returned when none qualifies.
        /// </summary>
        private static Vec2 WallDirAt(LayoutPlan plan, LayoutOpening o)
        {
            var path = plan.Walls[o.HostWall].Path;
            double best = double.MaxValue;
            var dir = new Vec2(1, 0);
            for (int i = 0; i + 1 < path.Count; i++)
            {
                double dist = PlacementGeometry.SegDist(path[i], path[i + 1], o.Center);
                var seg = new Vec2(path[i + 1].X - path[i].X, path[i + 1].Y - path[i].Y);
                if (dist < best && seg.Length > 1e-6)
                {
                    best = dist;
                    dir = seg.Unit;
                }
            }
            return dir;
        }

        /// <summary>
        /// Converts the plan into the model PlanCritique reads. Each call assigns fresh Guids, and
        /// wall indexes map to ids in list order.
        /// </summary>
        internal static FloorModel ToFloorModel(LayoutPlan plan)
        {
            var model = new FloorModel();
            var wallIds = new List<Guid>();
            foreach (var w in plan.Walls)
            {
                var wi = new WallInfo { Id = Guid.NewGuid(), Role = w.Role, Width = w.WidthMm };
                wi.Centerline.AddRange(w.Path);
                model.Walls.Add(wi);
                wallIds.Add(wi.Id);
            }
            foreach (var r in plan.Rooms)
            {
                model.Rooms.Add(new RoomInfo
                {
                    Id = Guid.NewGuid(),
                    Name = r.Name,
                    Type = r.Type,
                    Boundary = r.Boundary.ToList(),
                    AreaM2 = RoomGeometry.Area(r.Boundary) / 1e6,
                    Centroid = RoomGeometry.Centroid(r.Boundary)
                });
            }
            foreach (var o in plan.Openings)
            {
                model.Openings.Add(new OpeningInfo
                {
                    Id = Guid.NewGuid(),
                    Family = o.Family,
                    Width = o.WidthMm,
                    WallId = o.HostWall >= 0 && o.HostWall < wallIds.Count ? wallIds[o.HostWall] : Guid.Empty,
                    Center = o.Center
                });
            }
            foreach (var f in plan.Furniture)
            {
                // A role with no catalog entry still adds a component, with an empty TypeKey and
                // zero footprint.
                var type = PresetRouting.Resolve(f.Role);
                model.Components.Add(new ComponentInfo
                {
                    Id = Guid.NewGuid(),
                    Family = f.Role,
                    TypeKey = type?.Key ?? "",
                    Position = f.Center,
                    Rotation = f.Rotation,
                    W = type != null ? type.Footprint.Width : 0,
                    D = type != null ? type.Footprint.Depth : 0
                });
            }
            return model;
        }

        /// <summary>
        /// Exports every wall, opening, room and furniture piece as an accepted candidate with
        /// confidence 1, and copies the plan notes.
        /// </summary>
        internal static CandidateModel ToCandidates(LayoutPlan plan, string sourceDesc)
        {
            var model = new CandidateModel { Cal = new Calibration(), SourceDesc = sourceDesc };
            model.Notes.AddRange(plan.Notes);
            foreach (var w in plan.Walls)
            {
                var c = model.Add(CandidateKind.Wall);
                c.Path = w.Path.ToList();
                c.Width = w.WidthMm;
                c.Role = w.Role;
                c.Confidence = 1;
                c.Status = CandidateStatus.Accepted;
                c.Note = "generated layout";
            }
            foreach (var o in plan.Openings)
            {
                var c = model.Add(CandidateKind.Opening);
                c.Center = o.Center;
                c.Family = o.Family;
                c.TypeKey = o.TypeKey;
                c.Width = o.WidthMm;
                c.SwingHint = o.SwingHint;
                c.HingeHint = o.HingeHint;
                c.Confidence = 1;
                c.Status = CandidateStatus.Accepted;
                // An opening with an empty note is labelled by its room pair instead.
                c.Note = o.Note.Length > 0 ? o.Note : o.FromRoom + "↔" + o.ToRoom;
            }
            foreach (var r in plan.Rooms)
            {
                var c = model.Add(CandidateKind.Room);
                c.Path = r.Boundary.ToList();
                c.Center = RoomGeometry.Centroid(r.Boundary);
                c.Name = r.Name;
                c.RoomType = r.Type;
                c.Confidence = 1;
                c.Status = CandidateStatus.Accepted;
                c.Note = r.Note;
            }
            foreach (var f in plan.Furniture)
            {
                var c = model.Add(CandidateKind.Furniture);
                c.Role = f.Role;
                c.Center = f.Center;
                c.Rotation = f.Rotation;
                c.Confidence = 1;
                c.Status = CandidateStatus.Accepted;
                c.Note = f.Room;
            }
            return model;
        }

        private static Point3d P(double x, double y) => new Point3d(x, y, 0);

        /// <summary>
        /// Rounds to the nearest 5 mm. Math.Round sends exact midpoints to even, so 1352.5 becomes
        /// 1350 and 1357.5 becomes 1360.
        /// </summary>
        private static double Snap(double v) => Math.Round(v / 5) * 5;

        /// <summary>
        /// When lo exceeds hi, lo wins.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

        /// <summary>
        /// The rule id match ignores case. A null list, a missing rule or a missing key all return
        /// the fallback.
        /// </summary>
        private static double KbVal(List<KbRule> kb, string id, string key, double fallback)
        {
            var rule = kb?.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (rule == null || !rule.Values.TryGetValue(key, out double v)) return fallback;
            return v;
        }

        /// <summary>
        /// The returned index is what openings store as HostWall, and it stays valid because walls
        /// are only appended.
        /// </summary>
        private static int AddWall(LayoutPlan plan, double width, string role, params Point3d[] pts)
        {
            plan.Walls.Add(new LayoutWall { WidthMm = width, Role = role, Path = pts.ToList() });
            return plan.Walls.Count - 1;
        }

        /// <summary>
        /// Returns the first two-point vertical wall within 1 mm of x, in insertion order.
        /// Multi-point loops are never matched. A miss throws, which Solve treats like any other
        /// refusal.
        /// </summary>
        private static int VerticalWallAt(LayoutPlan plan, double x)
        {
            for (int i = 0; i < plan.Walls.Count; i++)
            {
                var path = plan.Walls[i].Path;
                if (path.Count == 2 && Math.Abs(path[0].X - path[1].X) < 1e-6 && Math.Abs(path[0].X - x) < 1)
                    return i;
            }
            throw new InvalidOperationException(string.Format("solver defect: no vertical wall at x={0:0}", x));
        }

        /// <summary>
        /// Matches the first two-point horizontal wall within 1 mm of y. The bool parameter takes
        /// no part in the match.
        /// </summary>
        private static int HorizontalWallAt(LayoutPlan plan, double y, bool horizontal)
        {
            for (int i = 0; i < plan.Walls.Count; i++)
            {
                var path = plan.Walls[i].Path;
                if (path.Count == 2 && Math.Abs(path[0].Y - path[1].Y) < 1e-6 && Math.Abs(path[0].Y - y) < 1)
                    return i;
            }
            throw new InvalidOperationException(string.Format("solver defect: no horizontal wall at y={0:0}", y));
        }

        private static void AddDoor(LayoutPlan plan, int host, Point3d center, double width, string from, string to,
                                    Point3d? swingInto, Point3d? hinge, string note, string typeKey = "")
        {
            plan.Openings.Add(new LayoutOpening
            {
                Center = center,
                WidthMm = width,
                Family = "door",
                TypeKey = typeKey,
                FromRoom = from,
                ToRoom = to,
                HostWall = host,
                SwingHint = swingInto,
                HingeHint = hinge,
                Note = note
            });
        }

        /// <summary>
        /// The note compares the actual area with the target. For a 12 m2 target, 9.6 m2 is below
        /// 85 % (10.2) and marked footprint-bound, and 17.5 m2 is above 140 % (16.8) and marked as
        /// surplus.
        /// </summary>
        private static void AddRoom(LayoutPlan plan, ProgramRow row, double x0, double x1, double y0, double y1)
        {
            double area = (x1 - x0) * (y1 - y0) / 1e6;
            string note = area < row.TargetM2 * 0.85
                ? string.Format("{0:0.0} m2 vs target {1:0.0} — footprint-bound", area, row.TargetM2)
                : area > row.TargetM2 * 1.4
                    ? string.Format("{0:0.0} m2 — absorbs the footprint surplus (target {1:0.0})", area, row.TargetM2)
                    : string.Format("{0:0.0} m2 (target {1:0.0})", area, row.TargetM2);
            plan.Rooms.Add(new LayoutRoom { Name = row.Name, Type = row.Type, Boundary = Rect(x0, y0, x1, y1), Note = note });
        }

        /// <summary>
        /// Corners run counter-clockwise when x0 &lt; x1 and y0 &lt; y1.
        /// </summary>
        private static List<Point3d> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<Point3d> { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
        }

        /// <summary>
        /// Gives each habitable room, toilet or room named "Utility" one window on its longest
        /// exterior edge that holds no door on the exterior loop. Habitable rooms get a daylight
        /// window; the others get a ventilator. width and depth are working-frame extents, compared
        /// against interior faces.
        /// </summary>
        private static void AddWindows(LayoutPlan plan, int extLoop, double width, double depth)
        {
            var habitableTypes = new HashSet<string> { "living", "dining", "master-bed", "bedroom", "study", "kitchen" };
            var wetTypes = new HashSet<string> { "toilet" };
            foreach (var room in plan.Rooms)
            {
                bool habitable = habitableTypes.Contains(room.Type);
                bool wet = wetTypes.Contains(room.Type) || room.Name == "Utility";
                if (!habitable && !wet) continue;

                // room edges that lie on the exterior wall, with their outward normal
                var edges = new List<(Point3d a, Point3d b, Point3d outward)>();
                for (int i = 0; i < room.Boundary.Count; i++)
                {
                    var a = room.Boundary[i];
                    var b = room.Boundary[(i + 1) % room.Boundary.Count];
                    // An edge counts as exterior when it lies on an interior face of the exterior
                    // wall; the outward normal records which one.
                    if (Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.X - ExtWallMm) < 1)
                        edges.Add((a, b, P(-1, 0)));
                    else if (Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.X - (width - ExtWallMm)) < 1)
                        edges.Add((a, b, P(1, 0)));
                    else if (Math.Abs(a.Y - b.Y) < 1e-6 && Math.Abs(a.Y - ExtWallMm) < 1)
                        edges.Add((a, b, P(0, -1)));
                    else if (Math.Abs(a.Y - b.Y) < 1e-6 && Math.Abs(a.Y - (depth - ExtWallMm)) < 1)
                        edges.Add((a, b, P(0, 1)));
                }
                if (edges.Count == 0) continue;

                var free = edges
                    .Where(e => !plan.Openings.Any(o => o.Family == "door" && o.HostWall == extLoop && DoorOnEdge(o.Center, e.a, e.b)))
                    .OrderByDescending(e => e.a.DistanceTo(e.b))
                    .ToList();
                if (free.Count == 0)
                {
                    plan.Notes.Add(room.Name + ": the entrance holds its exterior frontage — no window added");
                    continue;
                }

                var edge = free[0];
                double len = edge.a.DistanceTo(edge.b);
                double winW = room.Type == "master-bed" ? 1500 : habitable ? 1200 : 600;
                // Each window keeps 600 mm clear at both ends. A 2000 mm edge shrinks a 1200
                // window to 800; a 1700 mm edge gives 600, which still fails the check and is
                // skipped.
                if (len < winW + 1200) winW = Math.Max(600, Snap(len - 1200));
                if (len < winW + 1200)
                {
                    plan.Notes.Add(room.Name + ": exterior frontage too short for a window — add one manually if needed");
                    continue;
                }
                var mid = P((edge.a.X + edge.b.X) / 2, (edge.a.Y + edge.b.Y) / 2);
                // The window centre moves outward by half the exterior wall, onto the loop's
                // centreline.
                var centre = P(mid.X + edge.outward.X * ExtWallMm / 2, mid.Y + edge.outward.Y * ExtWallMm / 2);
                plan.Openings.Add(new LayoutOpening
                {
                    Center = centre,
                    WidthMm = winW,
                    Family = "window",
                    FromRoom = room.Name,
                    ToRoom = "",
                    HostWall = extLoop,
                    Note = habitable ? "daylight window" : "ventilator"
                });
            }
        }

        /// <summary>
        /// Projects the door onto the edge: a match means it lies within 230 mm across the edge and
        /// up to 600 mm beyond either end. A door on the centreline 115 mm outside the room face
        /// passes.
        /// </summary>
        private static bool DoorOnEdge(Point3d door, Point3d a, Point3d b)
        {
            double len = a.DistanceTo(b);
            if (len < 1e-6) return false;
            var dir = new Vector3d((b.X - a.X) / len, (b.Y - a.Y) / len, 0);
            double along = (door.X - a.X) * dir.X + (door.Y - a.Y) * dir.Y;
            double off = -(door.X - a.X) * dir.Y + (door.Y - a.Y) * dir.X;
            return Math.Abs(off) < ExtWallMm && along > -600 && along < len + 600;
        }

        /// <summary>
        /// Only rooms named after a program row are checked; rooms such as the corridor are
        /// skipped. Tolerances are 0.05 m2 on area and 1 mm on the narrow side.
        /// </summary>
        private static void Validate(LayoutPlan plan, List<ProgramRow> program, double wMm, double dMm)
        {
            var problems = new List<string>();
            foreach (var r in plan.Rooms)
            {
                var row = program.FirstOrDefault(p => p.Name == r.Name);
                if (row == null) continue;
                double area = RoomGeometry.Area(r.Boundary) / 1e6;
                double minDim = Circulation.MinDimension(r.Boundary);
                if (area < row.MinM2 - 0.05)
                    problems.Add(string.Format("{0}: {1:0.0} m2 under its {2:0.0} m2 minimum", r.Name, area, row.MinM2));
                if (minDim < row.MinWmm - 1 && row.Kind != "store")
                    problems.Add(string.Format("{0}: {1:0} mm narrow side under its {2:0} mm minimum", r.Name, minDim, row.MinWmm));
            }
            if (problems.Count > 0)
            {
                var (fw, fd) = ResidentialProgram.DeriveFootprint(program, ExtWallMm);
                throw new InvalidOperationException(
                    string.Format("error: the {0:0}x{1:0} mm footprint cannot fit this program honestly — ", wMm, dMm)
                    + string.Join("; ", problems)
                    + string.Format(". Use about {0:0}x{1:0} mm (or omit width_mm/depth_mm), ", fw, fd)
                    + "or reduce the brief.");
            }
        }

        /// <summary>
        /// Maps working-frame points into the real envelope. N rotates 180° inside the envelope, E
        /// sends the working south edge to the east (x ↦ wMm − y), and W sends it to the west. S
        /// only translates. With E and wMm 9000, (230, 230) becomes (8770, 230) before the base
        /// offset.
        /// </summary>
        private static void Transform(LayoutPlan plan, char entrance, double wMm, double dMm, double baseX, double baseY)
        {
            Func<Point3d, Point3d> map;
            switch (entrance)
            {
                case 'N':
                    map = p => P(wMm - p.X + baseX, dMm - p.Y + baseY);
                    break;
                case 'E':
                    map = p => P(wMm - p.Y + baseX, p.X + baseY);
                    break;
                case 'W':
                    map = p => P(p.Y + baseX, dMm - p.X + baseY);
                    break;
                default:
                    map = p => P(p.X + baseX, p.Y + baseY);
                    break;
            }
            foreach (var w in plan.Walls)
                for (int i = 0; i < w.Path.Count; i++)
                    w.Path[i] = map(w.Path[i]);
            foreach (var o in plan.Openings)
            {
                o.Center = map(o.Center);
                if (o.SwingHint.HasValue) o.SwingHint = map(o.SwingHint.Value);
                if (o.HingeHint.HasValue) o.HingeHint = map(o.HingeHint.Value);
            }
            foreach (var r in plan.Rooms)
                for (int i = 0; i < r.Boundary.Count; i++)
                    r.Boundary[i] = map(r.Boundary[i]);
        }

        /// <summary>
        /// Splits <paramref name="avail"/> among the items in proportion to their targets, never below
        /// their minimum widths. Widths (bar the flagship) snap to the 0.5 m grid when allowed; the last
        /// item takes the remainder.
        /// </summary>
        private static double[] SliceWidths(double avail, (double target, double minW)[] items, string what, bool round, int flagship = -1)
        {
            double minSum = items.Sum(i => i.minW);
            if (minSum > avail + 1)
                throw new InvalidOperationException(string.Format("error: the {0} needs at least {1:0} mm of clear width but only ", what, minSum)
                    + string.Format("{0:0} mm is available — widen the footprint or reduce the brief", avail));

            var w = new double[items.Length];
            var fixedAt = new bool[items.Length];
            bool changed;
            // For example, avail 8310 with targets 25.6, 10 and 12 and minimums 3000, 2400 and
            // 2400: dining first gets 1747 and is fixed at 2400. Kitchen then gets 1886 and is
            // fixed. Living then gets 3510.
            do
            {
                double free = avail - Enumerable.Range(0, items.Length).Where(i => fixedAt[i]).Sum(i => w[i]);
                double targets = Enumerable.Range(0, items.Length).Where(i => !fixedAt[i]).Sum(i => items[i].target);
                changed = false;
                for (int i = 0; i < items.Length; i++)
                {
                    if (fixedAt[i]) continue;
                    w[i] = free * items[i].target / targets;
                    if (w[i] < items[i].minW)
                    {
                        w[i] = items[i].minW;
                        fixedAt[i] = true;
                        changed = true;
                    }
                }
            } while (changed);

            // Continuing the example, hi for dining is 8310 − 3510 − 2400 = 2400. The grid value
            // 2500 exceeds it, so dining floors to 2400, and the kitchen's remainder is 2400.
            double used = 0;
            for (int i = 0; i < w.Length - 1; i++)
            {
                double restMin = 0;
                for (int j = i + 1; j < items.Length; j++) restMin += items[j].minW;
                double hi = avail - used - restMin;
                if (round && i != flagship && TryGrid(w[i], items[i].minW, hi, out double snapped))
                    w[i] = snapped;
                else
                    w[i] = Math.Max(items[i].minW, Math.Floor(Math.Min(w[i], hi) / 5) * 5);
                used += w[i];
            }
            // The last item absorbs every mm left over from snapping and flooring.
            w[w.Length - 1] = avail - used;
            if (w[w.Length - 1] < items[items.Length - 1].minW - 1)
                throw new InvalidOperationException(string.Format("error: the {0} does not fit its minimum widths into {1:0} mm — widen the footprint", what, avail));
            return w;
        }

        /// <summary>
        /// Snaps to the nearest 500 mm multiple, accepted only within 200 mm of v and inside [lo,
        /// hi]. 3680 gives 3500; 3720 is rejected because it is 220 mm away.
        /// </summary>
        private static bool TryGrid(double v, double lo, double hi, out double snapped)
        {
            snapped = Math.Round(v / 500) * 500;
            return Math.Abs(snapped - v) <= 200.000000001 && snapped >= lo - 1e-9 && snapped <= hi + 1e-9;
        }
    }
}

/*
 * Runs the layout evaluation cases. Each Case registers a named check whose lambda returns null to
 * pass, or a string that says what went wrong, often through Expect. Most cases build a programme
 * from a brief and solve it into a plan with LayoutSolver or LayoutSample. They then measure
 * rooms, openings, walls and furniture directly, or through the Circulation, PlanCritique and
 * ClearanceCheck analysers, which take the CircKb and AdjKb rule sets. Other cases build small
 * FloorModel fixtures by hand to show the critic fires on bad plans. Cases that touch shared state
 * (the AutoCAD working database, the TypeCatalog registry, temp files) restore it in finally
 * blocks or by unregistering what they added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix {
    internal static partial class EvalHarness {
        /// <summary>
        /// Every check sits inside its own Case lambda. A failing case reports its message, and the
        /// later cases still run.
        /// </summary>
        private static void LayoutPureCases(Result r) {
            // Plan kinds that count as habitable for the anti-grid case. Rooms are matched by
            // Circulation.EffectiveType, not by raw type, so a room typed loosely still lands in
            // the right bucket.
            var habitable = new System.Collections.Generic.HashSet<string> {
                "living", "dining", "master-bed", "bedroom", "study", "kitchen"
            };

            // ---------------------------------------------- 1. ResidentialProgram
            Case(r, "layout: 2BHK brief -> full program (hub, wet rooms, en-suite as data)", () => {
                // A bare two-bedroom brief with no extras or toilet count must still expand to
                // exactly nine named rows.
                var rows = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 2 });
                bool named = new[] { "Living", "Dining", "Kitchen", "Utility", "Master Bedroom",
                    "Bedroom 2", "Common Toilet", "Master Toilet", "Balcony" }
                    .All(n => rows.Exists(x => x.Name == n));
                // First() throws if no row of this kind exists. A missing master bedroom therefore
                // fails the case as an exception, not as a false Expect.
                var master = rows.First(x => x.Kind == "master-bed");
                var bed2 = rows.First(x => x.Kind == "bedroom");
                var mToilet = rows.First(x => x.Name == "Master Toilet");
                // The master toilet must be attached to the master bedroom as data, and every
                // row's Type must be one the taxonomy knows. An invented type fails the whole
                // programme.
                return Expect(named && rows.Count == 9 && master.TargetM2 > bed2.TargetM2 &&
                    mToilet.AttachedTo == "Master Bedroom" && rows.TrueForAll(x => RoomTaxonomy.IsKnownRoomType(x.Type)),
                    "program: " + string.Join(", ", rows.ConvertAll(x => x.Name)));
            });

            Case(r, "layout: program standards never undercut the KB ROOM-01 minima", () => {
                // The KB entry's numeric thresholds come from its Values dictionary by key. A
                // missing key throws, so a renamed KB field surfaces as a case error.
                var b = CircKb().First(x => x.Id == "ROOM-01");
                double habM2 = b.Values["habitable_min_m2"], habDim = b.Values["habitable_min_dim_mm"];
                // Each standards row is compared against the legal floor for its class: habitable
                // rooms by area and narrowest width, the kitchen by its own pair, the toilet by
                // area only. The last clause also requires every kind's target area to be at least
                // its minimum.
                bool ok = new[] { "living", "bedroom", "master-bed" }.All(k =>
                    ResidentialProgram.Std(k).MinM2 >= habM2 && ResidentialProgram.Std(k).MinWmm >= habDim) &&
                    ResidentialProgram.Std("kitchen").MinM2 >= b.Values["kitchen_min_m2"] &&
                    ResidentialProgram.Std("kitchen").MinWmm >= b.Values["kitchen_min_width_mm"] &&
                    ResidentialProgram.Std("toilet").MinM2 >= b.Values["bath_min_m2"] &&
                    ResidentialProgram.StandardKinds.All(k => ResidentialProgram.Std(k).TargetM2 >= ResidentialProgram.Std(k).MinM2);
                return Expect(ok, "a standards row sits under the KB legal minimum it must respect");
            });

            Case(r, "layout: garbage briefs fail closed with teaching errors", () => {
                // Throws returns the exception message, or null when nothing was thrown. Each bad
                // brief must both throw and name the offending field, such as "bhk", "extra" or
                // "toilets", in its message.
                string zeroBhk = Throws(() => ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 0 }));
                string badExtra = Throws(() => ResidentialProgram.Synthesize(
                    new ResidentialBrief { Bhk = 2, Extras = { "swimming-pool" } }));
                string badToilet = Throws(() => ResidentialProgram.Synthesize(
                    new ResidentialBrief { Bhk = 2, Toilets = 4 }));
                return Expect(zeroBhk != null && zeroBhk.Contains("bhk") && badExtra != null && badExtra.Contains("extra") &&
                    badToilet != null && badToilet.Contains("toilets"), "bhk0='" + Trunc(zeroBhk ?? "NO THROW") +
                    "' extra='" + Trunc(badExtra ?? "NO THROW") + "' toilets='" + Trunc(badToilet ?? "NO THROW") + "'");
            });

            // -------------------------------------------------------- 2. footprint
            Case(r, "layout: a footprint-less brief derives one that actually solves", () => {
                var rows = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 2 });
                // 230 is the wall band width passed to the derivation. The same 230 appears twice
                // in the 460 below, once for each side of the footprint.
                var (w, d) = ResidentialProgram.DeriveFootprint(rows, 230);
                // The clear area inside the 230mm band must cover the target programme by a real margin.
                double ratio = (w - 460) * (d - 460) / 1e6 / rows.Sum(x => x.TargetM2);
                // Solving the derived footprint proves it is usable, not just large enough: at
                // least nine rooms must come out.
                var plan = LayoutSolver.Solve(rows, w, d, 'S', 0, 0, CircKb(), AdjKb());
                return Expect(ratio >= 1.2 && ratio <= 1.6 && plan.Rooms.Count >= 9,
                    $"clear/target ratio {ratio:0.00}, rooms {plan.Rooms.Count}");
            });

            // ------------------------------------------------------ 3. 2BHK solve
            Case(r, "layout: sample 2BHK — every program room placed at/above its floor", () => {
                // Each solve and each synthesis builds a fresh brief from Brief2Bhk, so the plan
                // and the target rows come from the same inputs.
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                var target = ResidentialProgram.Synthesize(LayoutSample.Brief2Bhk());
                foreach (var row in target) {
                    var placed = plan.Rooms.Find(x => x.Name == row.Name);
                    // A programme row with no room of the same name in the plan fails at once.
                    // Rooms are matched by Name, so a renamed room counts as unplaced.
                    if (placed == null) {
                        return $"program room '{row.Name}' was not placed";
                    }
                    double areaM2 = RoomGeometry.Area(placed.Boundary) / 1e6;
                    double minDim = Circulation.MinDimension(placed.Boundary);
                    // Area is converted from mm2 to m2, and a 0.05 m2 tolerance absorbs rounding.
                    // A 9.46 m2 room against a 9.5 m2 floor passes; 9.44 m2 does not.
                    if (areaM2 < row.MinM2 - 0.05) {
                        return $"{row.Name}: {areaM2:0.0} m2 under its {row.MinM2:0.0} m2 floor";
                    }
                    // The narrowest dimension is allowed to fall only 1 mm short of the row's
                    // minimum width.
                    if (minDim < row.MinWmm - 1) {
                        return $"{row.Name}: {minDim:0} mm under its {row.MinWmm:0} mm floor";
                    }
                }
                // Passing the per-room checks is not enough: the plan must also contain a room
                // typed corridor.
                return Expect(plan.Rooms.Exists(x => x.Type == "corridor"), "no corridor room in the plan");
            });

            Case(r, "layout: 2BHK circulation — entrance, corridor >= 1000, zero violations", () => {
                // The solved plan is turned into a FloorModel so the same Circulation analyser
                // used on drawn plans can judge it.
                var model = LayoutSolver.ToFloorModel(LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0));
                var report = Circulation.Analyze(model, CircKb());
                var cor = model.Rooms.First(x => x.Type == "corridor");
                double corMin = Circulation.MinDimension(cor.Boundary);
                // 999 rather than 1000 leaves a 1 mm tolerance for the corridor's narrowest
                // dimension. The Entrance must be non-empty, so a plan with no detected entrance
                // fails even with zero violations.
                return Expect(report.Violations.Count == 0 && report.Entrance.Length > 0 &&
                    corMin >= 999, $"violations={report.Violations.Count} corridor={corMin:0}: " +
                    Trunc(string.Join(" | ", report.Violations)));
            });

            // ------------------------------------------------------ 4. anti-grid
            Case(r, "layout: anti-grid — sizes follow the program, never an equal grid", () => {
                var model = LayoutSolver.ToFloorModel(LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0));
                // Rooms are reduced to (effective type, name, area) tuples. Only those whose
                // effective type is in the habitable set take part in the spread measure.
                var hab = model.Rooms
                    .Select(x => (p: Circulation.EffectiveType(x.Type, x.Name), x.Name, area: x.AreaM2))
                    .Where(x => habitable.Contains(x.p)).ToList();
                double mean = hab.Average(x => x.area);
                // Coefficient of variation: population standard deviation over mean. For areas 10,
                // 20 and 30 m2 the mean is 20, the deviation is about 8.16 and cv is about 0.41.
                // An equal grid gives 0, below the 0.1 floor.
                double cv = Math.Sqrt(hab.Sum(x => Math.Pow(x.area - mean, 2)) / hab.Count) / mean;
                double master = hab.First(x => x.p == "master-bed").area;
                double bed2 = hab.First(x => x.Name == "Bedroom 2").area;
                // The single largest habitable room must be the living or the dining room, not a
                // bedroom.
                var biggest = hab.OrderByDescending(x => x.area).First();
                return Expect(cv >= 0.1 && master > bed2 && (biggest.p == "living" || biggest.p == "dining"),
                    $"cv={cv:0.00} master={master:0.0} bed2={bed2:0.0} biggest={biggest.p}");
            });

            Case(r, "layout: toilets stack back-to-back in ONE wet column, a plumbing hop from the kitchen", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                var common = RoomBounds(plan, "Common Toilet");
                var master = RoomBounds(plan, "Master Toilet");
                var kitchen = RoomBounds(plan, "Kitchen");
                // The two shafts share one column instead of sitting side by side.
                bool sameColumn = Math.Abs(common.xMin - master.xMin) < 1 && Math.Abs(common.xMax - master.xMax) < 1;
                // One shaft starts 115 mm past the other's end, on either side.
                bool backToBack = Math.Abs(master.yMin - common.yMax - 115) < 1 ||
                    Math.Abs(common.yMin - master.yMax - 115) < 1;
                // Per-axis gap between two boxes, clamped to zero when they overlap on that axis.
                // A kitchen ending at x 3000 and a toilet starting at x 4200 gives x = 1200.
                double x = Math.Max(0, Math.Max(kitchen.xMin - common.xMax, common.xMin - kitchen.xMax));
                double shaftYMin = Math.Min(common.yMin, master.yMin);
                double shaftYMax = Math.Max(common.yMax, master.yMax);
                // The y gap is measured against the combined span of both toilets, treating the
                // stack as one shaft.
                double y = Math.Max(0, Math.Max(kitchen.yMin - shaftYMax, shaftYMin - kitchen.yMax));
                // The hop is the straight-line gap between the kitchen box and the shaft box. With
                // x 1200 and overlapping y spans it is 1200 mm, within the 2500 mm limit.
                double hopMm = Math.Sqrt(x * x + y * y);
                // The critic must raise no plumbing finding of any severity, in addition to the
                // geometric checks.
                var crit = PlanCritique.Run(LayoutSolver.ToFloorModel(plan), CircKb(), AdjKb());
                return Expect(sameColumn && backToBack && hopMm <= 2500 &&
                    crit.Findings.All(f => f.Aspect != "plumbing"),
                    $"sameColumn={sameColumn} backToBack={backToBack} kitchenGap={hopMm:0}");
            });

            // -------------------------------------------- 5. windows and openings
            Case(r, "layout: every habitable room lights from its own frontage (or its balcony)", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                var balcony = plan.Rooms.First(x => x.Type == "balcony").Boundary;
                foreach (var name in new[] { "Living", "Dining", "Kitchen", "Master Bedroom", "Bedroom 2" }) {
                    var b = plan.Rooms.First(x => x.Name == name).Boundary;
                    // A window counts for a room if its centre lies inside the room or within 320
                    // mm of the room's edges. The tolerance lets a window whose centre sits on the
                    // wall axis still belong to the room.
                    bool window = plan.Openings.Any(o => o.Family == "window" &&
                        (RoomGeometry.Contains(b, o.Center) || RoomGeometry.DistanceToEdges(b, o.Center) < 320));
                    // As an alternative, a door within 320 mm of both this room and the balcony
                    // counts as daylight through the balcony.
                    bool balconyDoor = plan.Openings.Any(o => o.Family == "door" &&
                        RoomGeometry.DistanceToEdges(b, o.Center) < 320 && RoomGeometry.DistanceToEdges(balcony, o.Center) < 320);
                    if (!window && !balconyDoor) {
                        return $"'{name}' has neither a window nor a balcony door on its boundary";
                    }
                }
                // Reaching the end means every listed room had a window or a balcony door.
                return null;
            });

            Case(r, "layout: opening centers sit ON one wall axis, clear of every other", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                foreach (var o in plan.Openings) {
                    // Distances from the opening centre to every wall path, sorted, so index 0 is
                    // the host wall and index 1 is the next nearest.
                    var distances = plan.Walls.Select(w => PointToPath(w.Path, o.Center)).OrderBy(x => x).ToList();
                    // Openings must sit within 1 mm of their host wall's axis.
                    if (distances[0] > 1) {
                        return $"{o.Family} @({o.Center.X:0},{o.Center.Y:0}) is {distances[0]:0} mm OFF its wall axis";
                    }
                    // The second-nearest wall must be at least 600 mm away, so host lookup by
                    // nearest wall cannot pick the wrong one. distances[1] assumes the plan has at
                    // least two walls.
                    if (distances[1] < 600) {
                        return $"{o.Family} @({o.Center.X:0},{o.Center.Y:0}) is only {distances[1]:0} mm from a " +
                            "second wall — FindHostWall could mis-host it";
                    }
                }
                return null;
            });

            Case(r, "layout: impossible footprint fails closed teaching the minimum", () => {
                var rows = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 2 });
                // A 6000 x 5000 footprint is too small for the two-bedroom programme. The solver
                // must throw, and its message must state a minimum and name the width_mm field.
                string err = Throws(() => LayoutSolver.Solve(rows, 6000, 5000, 'S', 0, 0, CircKb(), AdjKb()));
                return Expect(err != null && err.Contains("needs at least") && err.Contains("width_mm"), "small footprint did not teach: " + Trunc(err ?? "NO THROW"));
            });

            Case(r, "layout: determinism — one brief always solves to the identical plan", () => {
                // Sig is compared as a string, so any difference in the rendered plan, even in
                // ordering, counts as non-determinism.
                string a = Sig(LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0));
                string b = Sig(LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0));
                return Expect(a == b, "two solves of the same brief differ");
            });

            // ------------------------------------------------- 6. critique proof
            Case(r, "critique: the solver's own output passes its own critic", () => {
                var rules = CircKb();
                var adj = AdjKb();
                var c2 = PlanCritique.Run(LayoutSolver.ToFloorModel(LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0)), rules, adj);
                var c3 = PlanCritique.Run(LayoutSolver.ToFloorModel(LayoutSample.Solve(LayoutSample.Brief3Bhk(), 0, 0)), rules, adj);
                // The 2BHK plan must earn a PASS verdict. The 3BHK plan only has to avoid
                // Fail-severity findings, so warnings are tolerated there.
                return Expect(c2.Verdict == "PASS" && c3.Findings.All(f => f.Severity != CritiqueSeverity.Fail),
                    $"2BHK={c2.Verdict} ({Trunc(c2.Summary())}); 3BHK ({Trunc(c3.Summary())})");
            });

            Case(r, "critique: a naive equal grid FAILs — grid, daylight, plumbing, zoning named", () => {
                var m = new FloorModel();
                // A 12000 x 6000 shell is cut by walls at x 3000, 6000 and 9000 into four equal
                // strips. Rooms are inset 100 mm from each wall line, so every room is 2800 x
                // 5800.
                var ext = CirculationSample.Wall(m, 0, 0, 0, 6000, "EXT-WALLS");
                CirculationSample.Wall(m, 0, 0, 12000, 0, "EXT-WALLS");
                CirculationSample.Wall(m, 12000, 0, 12000, 6000, "EXT-WALLS");
                CirculationSample.Wall(m, 0, 6000, 12000, 6000, "EXT-WALLS");
                var i1 = CirculationSample.Wall(m, 3000, 0, 3000, 6000, "INT-WALLS");
                var i2 = CirculationSample.Wall(m, 6000, 0, 6000, 6000, "INT-WALLS");
                var i3 = CirculationSample.Wall(m, 9000, 0, 9000, 6000, "INT-WALLS");
                CirculationSample.Room(m, "Kitchen", "kitchen", 100, 100, 2900, 5900);
                CirculationSample.Room(m, "Living", "living", 3100, 100, 5900, 5900);
                CirculationSample.Room(m, "Bedroom", "bedroom", 6100, 100, 8900, 5900);
                CirculationSample.Room(m, "Toilet", "toilet", 9100, 100, 11900, 5900);
                // Only doors are added, one entrance and one per partition, and no windows. That
                // is why at least two daylight Fail findings are expected.
                CirculationSample.Door(m, ext, 0, 3000, 1000);
                CirculationSample.Door(m, i1, 3000, 3000, 900);
                CirculationSample.Door(m, i2, 6000, 3000, 900);
                // The toilet is the far strip, two partitions away from the kitchen, and the
                // bedroom opens straight off the living room. These are the plumbing and zoning
                // findings the case expects.
                CirculationSample.Door(m, i3, 9000, 3000, 750);
                var r2 = PlanCritique.Run(m, CircKb(), AdjKb());
                bool grid = r2.Findings.Any(f => f.Aspect == "grid" && f.Severity == CritiqueSeverity.Fail);
                bool daylight = r2.Findings.Count(f => f.Aspect == "daylight" && f.Severity == CritiqueSeverity.Fail) >= 2;
                bool plumbing = r2.Findings.Any(f => f.Aspect == "plumbing");
                bool zoning = r2.Findings.Any(f => f.Aspect == "zoning");
                return Expect(r2.Verdict == "FAIL" && grid && daylight && plumbing && zoning,
                    $"grid={grid} daylight={daylight} plumbing={plumbing} zoning={zoning}: " + Trunc(r2.Summary()));
            });

            // ------------------------------------------ 7. style + clearance
            Case(r, "layout: circulation is a stub, not a band — rooms absorb the saving", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                // The denominator is the summed area of all rooms, not the footprint, so wall
                // thickness is excluded from the share.
                double planArea = plan.Rooms.Sum(x => RoomGeometry.Area(x.Boundary)) / 1e6;
                var cor = plan.Rooms.First(x => x.Type == "corridor");
                double corArea = RoomGeometry.Area(cor.Boundary) / 1e6;
                double share = corArea / planArea;
                // The lowest y of the corridor marks its entry end. The wing rooms must reach the
                // same y to within 1 mm.
                double entryY = cor.Boundary.Min(q => q.Y);
                // Full-length wing corridors: every room of the wing extends the same length as
                // the corridor instead of ending short of it.
                bool wingFull = Math.Abs(plan.Rooms.First(x => x.Name == "Master Bedroom")
                    .Boundary.Min(q => q.Y) - entryY) < 1;
                bool wing2Full = Math.Abs(plan.Rooms.First(x => x.Name == "Bedroom 2")
                    .Boundary.Min(q => q.Y) - entryY) < 1;
                // The corridor may take at most 8% of room area, for example 4.8 m2 of a 60 m2
                // plan, and must still be 1000 mm wide at its narrowest.
                return Expect(share <= 0.08 && Circulation.MinDimension(cor.Boundary) >= 1000 &&
                    wingFull && wing2Full, $"share={share:P1} corridor={corArea:0.0} m2 masterFull={wingFull} bedFull={wing2Full}");
            });

            Case(r, "layout: balcony is standard for 2BHK+ and honestly removable", () => {
                var plan = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 2 });
                // A balcony is added by default from two bedrooms up. The "no-balcony" extra
                // removes it, the "balcony" extra adds it to a one-bedroom, and a bare one-bedroom
                // has none.
                bool standard = plan.Exists(x => x.Kind == "balcony");
                var removed = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 2, Extras = { "no-balcony" } });
                bool off = !removed.Exists(x => x.Kind == "balcony");
                var opt = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 1, Extras = { "balcony" } });
                bool optIn = opt.Exists(x => x.Kind == "balcony");
                var onOne = ResidentialProgram.Synthesize(new ResidentialBrief { Bhk = 1 });
                bool not1 = !onOne.Exists(x => x.Kind == "balcony");
                return Expect(standard && off && optIn && not1,
                    $"std={standard} removed={off} 1bhkOptIn={optIn} 1bhkDefault={not1}");
            });

            Case(r, "layout: the balcony fronts the plan; the entrance takes the side wall", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                // The entrance is found by its Note prefix with ordinal comparison. First() throws
                // if no opening carries that note.
                var entrance = plan.Openings.First(o => o.Note.StartsWith("main entrance", StringComparison.Ordinal));
                var dining = plan.Rooms.First(x => x.Name == "Dining").Boundary;
                // The plan is solved at origin 0,0, and the entrance centre must lie on the x =
                // 115 line to within 1 mm.
                bool onSideWall = Math.Abs(entrance.Center.X - 115) < 1;
                // With the entrance on the side, the dining room must get a window within 320 mm
                // of its edges.
                bool diningFaces = plan.Openings.Any(o => o.Family == "window" && RoomGeometry.DistanceToEdges(dining, o.Center) < 320);
                return Expect(onSideWall && diningFaces,
                    $"entrance @({entrance.Center.X:0},{entrance.Center.Y:0}) sideDoor={onSideWall} diningWindow={diningFaces}");
            });

            // --------------------------------------------------- 9. furnishing
            Case(r, "layout: the plan comes FURNISHED — beds, sofa, dining set, kitchen run, foyer", () => {
                // Registering all types first is required, otherwise PresetRouting cannot resolve
                // any furniture role.
                MelbelixTypes.RegisterAll();
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                foreach (var f in plan.Furniture) {
                    // Every placed piece must resolve in the catalog and have its centre inside
                    // the room it names. A piece naming a room that does not exist makes First()
                    // throw.
                    if (PresetRouting.Resolve(f.Role) == null) {
                        return $"furniture role '{f.Role}' does not resolve in the catalog";
                    }
                    if (!RoomGeometry.Contains(plan.Rooms.First(x => x.Name == f.Room).Boundary, f.Center)) {
                        return $"{f.Role} sits outside its room '{f.Room}'";
                    }
                }
                // The bedroom sets, sofa and dining table must appear exactly once each, the
                // kitchen needs at least three base units, and the plan as a whole needs exactly
                // two WCs and two washbasins, one for each toilet.
                bool coreSet = Count(plan, "Bedroom 2", "bed-double") == 1 && Count(plan, "Master Bedroom", "bed-king") == 1 &&
                    Count(plan, "Bedroom 2", "wardrobe") == 1 && Count(plan, "Master Bedroom", "wardrobe") == 1 &&
                    Count(plan, "Living", "sofa") == 1 && Count(plan, "Dining", "dining-table") == 1 &&
                    plan.Furniture.Count(s => s.Room == "Kitchen" && s.Role == "kitchen-base") >= 3 &&
                    plan.Furniture.Count(u => u.Role == "wc") == 2 && plan.Furniture.Count(y => y.Role == "washbasin") == 2;
                bool decor = plan.Furniture.Any(z => z.Role == "shoe-rack" || z.Role == "showcase");
                return Expect(coreSet && decor, "missing pieces: " +
                    string.Join(", ", plan.Furniture.GroupBy(g => g.Role).Select(g => $"{g.Key}x{g.Count()}")));
            });

            Case(r, "layout: every furnishing template role resolves in the catalog", () => {
                MelbelixTypes.RegisterAll();
                // Validate returns template entries whose role cannot be resolved. An empty list
                // means every template role has a catalog type.
                var orphans = FurnishingTemplates.Validate();
                return Expect(orphans.Count == 0,
                    "unresolvable template roles: " + string.Join(", ", orphans.Select(x => x.RoomType + "/" + x.Role)));
            });

            Case(r, "layout: doors hinge near corners — furniture walls stay unbroken", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                foreach (string name in new[] { "Master Bedroom", "Bedroom 2", "Common Toilet" }) {
                    var b = plan.Rooms.First(x => x.Name == name).Boundary;
                    // Each room's door is found by ToRoom. The door centre must be within 1000 mm
                    // of one of the room's boundary vertices and must carry a hinge hint.
                    var door = plan.Openings.First(o => o.Family == "door" && o.ToRoom == name);
                    // The distance from the door centre to the nearest boundary vertex.
                    double cornerDist = b.Min(q => q.DistanceTo(door.Center));
                    if (cornerDist > 1000) {
                        return $"'{name}' door is {cornerDist:0} mm from its nearest room corner (mid-wall again)";
                    }
                    if (door.HingeHint == null) {
                        return $"'{name}' door carries no hinge hint";
                    }
                }
                return null;
            });

            Case(r, "clearance: companion furniture is exempt, real walking gaps still fire", () => {
                var m = new FloorModel();
                CirculationSample.Wall(m, 0, 0, 8000, 0, "EXT-WALLS");
                CirculationSample.Room(m, "Room", "living", 100, 100, 7900, 7900);
                // A chair at its table and a nightstand at its bed are companions; a sofa pressed
                // against the dining table is a real blocked gap.
                AddFur(m, "dining-table", 2000, 2000, 1600, 900);
                AddFur(m, "chair", 2000, 2500, 500, 500);
                // The bed spans x 4250 to 5750 and the bedside table x 5575 to 6025, so they
                // overlap. That is a companion pairing that must not raise a violation.
                AddFur(m, "bed-double", 5000, 5000, 1500, 2000);
                AddFur(m, "bedside-table", 5800, 4200, 450, 400);
                AddFur(m, "sofa", 2000, 3400, 2100, 900);
                var report = ClearanceCheck.Run(m, CircKb());
                // Violations are matched by substring, so the sofa message must name both pieces.
                bool sofaFlagged = report.Violations.Any(v => v.Contains("sofa") && v.Contains("dining-table"));
                bool chairPassage = !report.Violations.Any(v => v.Contains("chair"));
                bool bedsidePass = !report.Violations.Any(v => v.Contains("bedside"));
                return Expect(sofaFlagged && chairPassage && bedsidePass,
                    $"sofa={sofaFlagged} chair={chairPassage} bedside={bedsidePass}: " + Trunc(string.Join(" | ", report.Violations)));
            });

            Case(r, "critique: a corridor-heavy plan is flagged by its measured share", () => {
                var m = new FloorModel();
                CirculationSample.Wall(m, 0, 0, 10000, 0, "EXT-WALLS");
                // Two 4800 x 5800 rooms (27.84 m2 each) plus a 9800 x 1000 corridor (9.8 m2) put
                // the corridor well above the 8% share the solved plan keeps.
                CirculationSample.Room(m, "Living", "living", 100, 100, 4900, 5900);
                CirculationSample.Room(m, "Bedroom", "bedroom", 5100, 100, 9900, 5900);
                CirculationSample.Room(m, "Corridor", "corridor", 100, 6100, 9900, 7100);
                var report = PlanCritique.Run(m, CircKb(), AdjKb());
                // The warning must be Warn severity and state its measured share with a percent
                // sign.
                bool flagged = report.Findings.Any(f => f.Aspect == "circulation-share" &&
                    f.Severity == CritiqueSeverity.Warn && f.Text.Contains("%"));
                return Expect(flagged, "14.5% circulation did not warn: " + Trunc(report.Summary()));
            });

            Case(r, "layout: the balcony sits OUTSIDE the envelope — railing edges, EXT living wall", () => {
                var plan = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                // The first wall is taken to be the exterior outline. At least seven path points
                // are needed, more than a plain rectangle has, which shows the balcony notch.
                var outline = plan.Walls[0];
                bool notched = outline.Path.Count >= 7 && outline.Role == "EXT-WALLS";
                // The open balcony edges get a thin railing, not a full wall.
                bool railing = plan.Walls.Any(w => w.WidthMm <= 100 && w.Path.Count >= 3);
                var french = plan.Openings.First(o => o.Note.Contains("french"));
                // The French door's host wall, found by index, must be exterior and 230 mm wide to
                // within 1 mm, so it opens from the living room through the full wall.
                bool frenchOnExt = plan.Walls[french.HostWall].Role == "EXT-WALLS" &&
                    Math.Abs(plan.Walls[french.HostWall].WidthMm - 230) < 1d;
                // At least two openings must be typed as plain "opening", and the French door must
                // be typed "double-swing".
                bool withType = plan.Openings.Count(o => o.TypeKey == "opening") >= 2 &&
                    french.TypeKey == "double-swing";
                return Expect(notched && railing && frenchOnExt && withType,
                    $"notched={notched} railing={railing} frenchOnExt={frenchOnExt} typeKeys={withType}");
            });

            // ----------------------------------------- 10. titles + drafting style
            Case(r, "tags: name-only title; L×W for rectangles, area for irregular; drafting style", () => {
                MelbelixTypes.RegisterAll();
                // The working database is swapped for text creation and restored in finally, even
                // if drawing throws. db is declared outside the try, so it is disposed only after
                // finally has restored the prior working database.
                var prior = HostApplicationServices.WorkingDatabase;
                using var db = new Database(true, true);
                try {
                    // The transaction is disposed when the try block ends, before finally restores
                    // the working database.
                    using var tr = db.TransactionManager.StartTransaction();
                    HostApplicationServices.WorkingDatabase = db;
                    // Rectangle room: the title reads the name only, with its L x W beneath.
                    var rect = new RoomRecord { Id = Guid.NewGuid(), Name = "Master Bedroom", Type = "master-bed",
                        Seed = new Point3d(1800, 2100, 0), TagLoc = new Point3d(1800, 2100, 0), HasTag = true };
                    rect.Boundary.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(3600, 0, 0),
                        new Point3d(3600, 4200, 0), new Point3d(0, 4200, 0) });
                    RoomBuilder.Draw(tr, db, rect);
                    // Unnamed L-shape: the title falls back to the room type and the tag states the area.
                    var ell = new RoomRecord { Id = Guid.NewGuid(), Name = "", Type = "living",
                        Seed = new Point3d(6000, 1000, 0), TagLoc = new Point3d(6000, 1000, 0), HasTag = true };
                    ell.Boundary.AddRange(new[] { new Point3d(5000, 0, 0), new Point3d(9000, 0, 0),
                        new Point3d(9000, 4000, 0), new Point3d(7000, 4000, 0), new Point3d(7000, 2000, 0),
                        new Point3d(5000, 2000, 0) });
                    RoomBuilder.Draw(tr, db, ell);
                    var texts = new List<DBText>();
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)) {
                        if (tr.GetObject(id, OpenMode.ForRead) is DBText t) {
                            texts.Add(t);
                        }
                    }
                    // The name must appear as a text of its own, and no text may contain the
                    // middle-dot separator, so name and dimensions are never joined into one line.
                    bool nameOnly = texts.Any(t => t.TextString == "Master Bedroom") && texts.All(t => !t.TextString.Contains("·"));
                    bool typeFallback = texts.Any(t => t.TextString == "Living room" || t.TextString == "Living");
                    // The 3600 x 4200 mm rectangle must render its size in metres to two decimals.
                    bool dims = texts.Any(t => t.TextString == "3.60 x 4.20 m");
                    // The L-shape is 4000 x 2000 plus 2000 x 2000, 12 m2, so its tag must give an
                    // area ending in "sq.m" instead of L x W.
                    bool area = texts.Any(t => t.TextString.EndsWith("sq.m"));
                    bool ascii = texts.All(t => t.TextString.All(ch => ch < 128));
                    // Every text must use the MELBELIX-ANNO style. The style record is opened
                    // through the same transaction.
                    bool styled = texts.All(t => ((TextStyleTableRecord)tr.GetObject(t.TextStyleId, OpenMode.ForRead)).Name == "MELBELIX-ANNO");
                    // Commit comes before the return so the transaction ends cleanly. The verdict
                    // is already computed from the read texts.
                    tr.Commit();
                    return Expect(nameOnly && typeFallback && dims && area && ascii && styled,
                        $"nameOnly={nameOnly} typeFallback={typeFallback} dims={dims} " +
                        $"area={area} ascii={ascii} styled={styled}: " + Trunc(string.Join(" | ", texts.Select(t => t.TextString))));
                } finally {
                    HostApplicationServices.WorkingDatabase = prior;
                }
            });

            Case(r, "layers: skin-tone furnishing + hidden A-AREA; CCLAYERSYNC upgrades existing drawings", () => {
                // Checks the layer table itself: the colour indices per layer, and that A-AREA is
                // hidden by default while A-FURN is visible.
                bool tableOk = LayerSpec("A-FURN").Aci == 31 && LayerSpec("A-FLOR-FIXT").Aci == 31 &&
                               LayerSpec("A-EQPM").Aci == 31 && LayerSpec("A-ANNO").Aci == 7 &&
                               LayerSpec("A-DOOR").Aci == 34 && LayerSpec("A-GLAZ").Aci == 5 &&
                               LayerSpec("A-DIMS").Aci == 2 && LayerSpec("A-AREA").Hidden && !LayerSpec("A-FURN").Hidden;

                using var db = new Database(true, true);
                using var tr = db.TransactionManager.StartTransaction();
                var fid = LayerStandards.EnsureLayer(tr, db, "A-FURN");
                var ltr = (LayerTableRecord)tr.GetObject(fid, OpenMode.ForWrite);
                // Puts A-FURN's colour out of step on purpose (index 3) so the sync pass has
                // something to repair.
                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 3);
                var aid = LayerStandards.EnsureLayer(tr, db, "A-AREA");
                var aLtr = (LayerTableRecord)tr.GetObject(aid, OpenMode.ForWrite);
                bool wasOff = aLtr.IsOff; aLtr.IsOff = false;                    // simulate a drawing whose area tags were switched on
                // changed must be at least 2: the A-FURN colour and the A-AREA visibility both
                // have to be restored.
                int changed = LayerStandards.SyncColors(tr, db);                 // the CCLAYERSYNC repair pass
                // ltr was opened earlier in this transaction. Reading its colour after SyncColors
                // shows the value the sync left in place.
                bool resynced = ltr.Color.ColorIndex == 31 && changed >= 2;
                bool rehidden = aLtr.IsOff;
                tr.Commit();
                return Expect(tableOk && resynced && wasOff && rehidden, $"table={tableOk} resynced={resynced} bornHidden={wasOff} rehidden={rehidden} n={changed}");
            });

            // ----------------------------------- 11. corrections + library + bespoke
            Case(r, "furnish: back-to-wall convention — WC faces the room, chairs face the table", () => {
                MelbelixTypes.RegisterAll();
                // A 3000 mm square room with a single against-wall WC, 400 wide and 680 deep.
                var wallReq = new SolveRequest {
                    Boundary = { new Vec2(0, 0), new Vec2(3000, 0), new Vec2(3000, 3000), new Vec2(0, 3000) },
                    Items = {
                        new SolveItem { Role = "wc", TypeKey = "wc", Layer = "A-FLOR-FIXT",
                            Rule = PlacementRule.AgainstWall, Hint = PlacementHint.AgainstWall, Priority = 1,
                            Count = 1, W = 400, D = 680 }
                    }
                };
                var wallResult = FurnishingSolver.Solve(wallReq, 0);
                var wc = wallResult.Placed.FirstOrDefault();
                // The WC centre must sit 340 mm from y = 0, half its 680 depth, so its back
                // touches the wall. cos(rotation) = -1 means a half turn, so it faces into the
                // room.
                bool wcOk = wc != null && Math.Abs(wc.Center.Y - 340) < 5 &&
                    Math.Abs(Math.Cos(wc.Rotation) + 1) < 1e-9;

                var tableReq = new SolveRequest {
                    Boundary = { new Vec2(0, 0), new Vec2(4200, 0), new Vec2(4200, 4200), new Vec2(0, 4200) },
                    Items = {
                        new SolveItem { Role = "dining-table", TypeKey = "dining-table", Layer = "A-FURN",
                            Rule = PlacementRule.Centered, Hint = PlacementHint.Centered, Priority = 1, Count = 1, W = 1600, D = 900 },
                        new SolveItem { Role = "chair", TypeKey = "chair", Layer = "A-FURN",
                            Rule = PlacementRule.Perimeter, Hint = PlacementHint.Free, Priority = 2, Count = 4, W = 500, D = 500 }
                    }
                };
                var tableResult = FurnishingSolver.Solve(tableReq, 0);
                var tbl = tableResult.Placed.FirstOrDefault(p => p.Role == "dining-table");
                var chairs = tableResult.Placed.Where(p => p.Role == "chair").ToList();
                // At least two of the four chairs must be placed, and each must face the table.
                bool chairsOk = tbl != null && chairs.Count >= 2 && chairs.All(p => {
                    // Facing vector (sin r, -cos r). At r = 0 it points to -y, so a chair above
                    // the table faces down toward it. A positive dot product with the vector to
                    // the table means it faces inward.
                    double ox = Math.Sin(p.Rotation), oy = -Math.Cos(p.Rotation);
                    return ox * (tbl.Center.X - p.Center.X) + oy * (tbl.Center.Y - p.Center.Y) > 0;
                });
                return Expect(wcOk && chairsOk, $"wcOk={wcOk} (rot={wc?.Rotation:0.00} y={wc?.Center.Y:0}) chairs={chairs.Count} face={chairsOk}");
            });

            Case(r, "layout: dims prefer the 0.5 m grid — bounded, never at the hierarchy's cost", () => {
                var p3 = LayoutSample.Solve(LayoutSample.Brief3Bhk(), 0, 0);
                // A note saying the rounding preference was dropped would mean the grid preference
                // gave way. Both briefs must solve without it.
                bool keptPref = !p3.Notes.Any(n => n.Contains("rounding preference was dropped"));
                var dining = p3.Rooms.First(x => x.Type == "dining");
                var master = p3.Rooms.First(x => x.Type == "master-bed");
                // Counts room widths and heights that pass OnGrid, two per room. The 3BHK needs at
                // least four hits, with the dining room and the master bedroom width among them.
                int onGrid = p3.Rooms.Sum(rm => (OnGrid(W(rm)) ? 1 : 0) + (OnGrid(H(rm)) ? 1 : 0));
                bool ok3 = keptPref && OnGrid(W(dining)) && OnGrid(H(dining)) && OnGrid(W(master)) && onGrid >= 4;

                var p2 = LayoutSample.Solve(LayoutSample.Brief2Bhk(), 0, 0);
                bool neverForced = !p2.Notes.Any(n => n.Contains("rounding preference was dropped"));
                int onGrid2 = p2.Rooms.Sum(rm => (OnGrid(W(rm)) ? 1 : 0) + (OnGrid(H(rm)) ? 1 : 0));
                // The 2BHK needs only two on-grid dimensions, so the preference stays a bias, not
                // a constraint.
                bool ok2 = neverForced && onGrid2 >= 2;
                return Expect(ok3 && ok2, $"3bhk kept={keptPref} dining={W(dining):0}x{H(dining):0} " +
                    $"master={W(master):0}x{H(master):0} onGrid={onGrid}; 2bhk kept={neverForced} onGrid={onGrid2} | 3bhk rooms: " +
                    Trunc(string.Join(" ", p3.Rooms.Select(rm => $"{rm.Name}:{W(rm):0}x{H(rm):0}"))));
            });

            Case(r, "presets: quarter-turn correction persists with the preset and swaps its footprint", () => {
                // A 400 x 680 WC preset with a 90 degree correction must report its footprint
                // swapped to 680 x 400. RawFootprint keeps the unrotated 400 width.
                var p = new PresetBlockType("wc", "EVAL_WC_BLK", "eval wc", new Footprint(400, 680),
                    10, 20, PlacementHint.AgainstWall, "A-FLOR-FIXT", 90);
                bool swap = Math.Abs(p.Footprint.Width - 680) < 1e-9 && Math.Abs(p.Footprint.Depth - 400) < 1e-9 &&
                            Math.Abs(p.RawFootprint.Width - 400) < 1e-9;
                using var db = new Database(true, true);
                bool roundTrip;
                using (var tr = db.TransactionManager.StartTransaction()) {
                    PresetStore.Save(tr, db, p);
                    // Unregistering before ReloadInto ensures the type found afterwards came from
                    // the database, not from the earlier in-memory registration.
                    TypeCatalog.Unregister("wc", "EVAL_WC_BLK");
                    int n = PresetStore.ReloadInto(tr, db);
                    var back = TypeCatalog.Get("wc", "EVAL_WC_BLK") as PresetBlockType;
                    // The reloaded preset must keep its 90 degree rotation and the swapped 680
                    // width.
                    roundTrip = n >= 1 && back != null && back.RotDeg == 90 && Math.Abs(back.Footprint.Width - 680) < 1e-9;
                    tr.Commit();
                }
                // Removes the reloaded eval type so it does not leak into later cases that read
                // the catalog.
                TypeCatalog.Unregister("wc", "EVAL_WC_BLK");
                return Expect(swap && roundTrip, $"swap={swap} roundTrip={roundTrip}");
            });

            Case(r, "presets: a library kitchen-counter preset replaces the itemized run", () => {
                MelbelixTypes.RegisterAll();
                var tpl = FurnishingTemplates.For("kitchen");
                var baseline = FurnishingTemplates.EffectiveItems(tpl);
                // Without a counter preset, the kitchen template must stay itemized: a sink and a
                // hob, and no kitchen-counter entry.
                bool baselineItemized = baseline.All(i => i.Role != "kitchen-counter") &&
                                baseline.Any(i => i.Role == "sink") && baseline.Any(i => i.Role == "hob");
                // A library kitchen-counter preset swaps the itemized run out.
                TypeCatalog.Register(new PresetBlockType("kitchen-counter", "EVAL_KITCHEN_RUN", "eval kitchen",
                    new Footprint(2400, 600), 0, 0, PlacementHint.AgainstWall, "A-FURN", 0));
                List<TemplateItem> swapped;
                // finally unregisters the eval counter even if EffectiveItems throws, so the
                // catalog is left as it was for later cases.
                try { swapped = FurnishingTemplates.EffectiveItems(tpl); }
                finally { TypeCatalog.Unregister("kitchen-counter", "EVAL_KITCHEN_RUN"); }
                // The fridge stays even when the counter replaces the run.
                bool counterSwapped = swapped.Any(i => i.Role == "kitchen-counter") &&
                                swapped.All(i => i.Role != "sink" && i.Role != "hob" &&
                                                 i.Role != "kitchen-base" && i.Role != "kitchen-overhead") &&
                                swapped.Any(i => i.Role == "fridge");
                // Validate runs after the eval preset is gone, and it must still not report
                // kitchen-counter as an unresolvable role.
                bool noOrphan = !FurnishingTemplates.Validate().Any(b => b.Role == "kitchen-counter");
                return Expect(baselineItemized && counterSwapped && noOrphan,
                    $"baseline={baselineItemized} swapped={counterSwapped} validateExempt={noOrphan}");
            });

            Case(r, "presets: the library path is remembered machine-wide and vanishes honestly", () => {
                // Both paths are fixed names in the temp folder. Any leftover from an earlier run
                // is overwritten, and both are cleaned up in finally.
                string marker = Path.Combine(Path.GetTempPath(), "melbelix-eval-preset-lib.txt");
                string lib = Path.Combine(Path.GetTempPath(), "melbelix-eval-lib.dwg");
                try {
                    File.WriteAllText(lib, "stub");
                    PresetLibrary.Remember(lib, marker);
                    bool found = PresetLibrary.Remembered(marker) == lib;
                    // Deleting the library file must make Remembered return null even though the
                    // marker still records the path.
                    File.Delete(lib);
                    bool gone = PresetLibrary.Remembered(marker) == null; // fail closed, never fabricate
                    return Expect(found && gone, $"found={found} gone={gone}");
                } finally {
                    // Cleanup errors are swallowed so they cannot replace the case's own verdict.
                    try { File.Delete(marker); } catch { }
                    try { if (File.Exists(lib)) File.Delete(lib); } catch { }
                }
            });

            Case(r, "presets: library block names route — cooktop/sink/fridge/wardrobe find roles", () => {
                // Each block name must map to the expected role. The staircase must come back with
                // Place false, so it is not auto-placed.
                return Expect(PresetAutoRouter.Classify("GAS_STOVE_2B").Role == "hob" &&
                    PresetAutoRouter.Classify("KITCHEN_SINK_DOUBLE").Role == "sink" &&
                    PresetAutoRouter.Classify("MODULAR_KITCHEN_PLAN").Role == "kitchen-counter" &&
                    PresetAutoRouter.Classify("REFRIGERATOR_700").Role == "fridge" &&
                    PresetAutoRouter.Classify("WARDROBE_SLIDING").Role == "wardrobe" &&
                    !PresetAutoRouter.Classify("STAIRCASE_DOG_LEG").Place, "a library name routed to the wrong role (see PresetAutoRouter.Classify)");
            });

            Case(r, "critique: stretched rooms + roomless plans get teaching findings", () => {
                var m = new FloorModel();
                // A 1700 x 6200 shell holding a 1500 x 6000 bedroom: a 4:1 aspect that the
                // proportion check must report.
                var ext = CirculationSample.Wall(m, 0, 0, 1700, 0, "EXT-WALLS");
                var spine = CirculationSample.Wall(m, 1700, 0, 1700, 6200, "EXT-WALLS");
                CirculationSample.Wall(m, 1700, 6200, 0, 6200, "EXT-WALLS");
                CirculationSample.Wall(m, 0, 6200, 0, 0, "EXT-WALLS");
                CirculationSample.Room(m, "Bedroom", "bedroom", 100, 100, 1600, 6100);
                CirculationSample.Door(m, ext, 850, 0, 900);
                // A window on the exterior spine.
                m.Openings.Add(new OpeningInfo { Id = Guid.NewGuid(), Family = "window", Width = 1200, WallId = spine,
                    Center = new Point3d(1700, 3100, 0) });
                var r1 = PlanCritique.Run(m, CircKb(), AdjKb());
                bool stretched = r1.Findings.Any(f => f.Aspect == "proportion" && f.Text.Contains("aspect"));

                var bare = new FloorModel();
                // A model with a wall but no rooms must give FAIL, and the finding text must
                // mention detect_rooms.
                CirculationSample.Wall(bare, 0, 0, 5000, 0, "EXT-WALLS"); // no rooms at all
                var r2 = PlanCritique.Run(bare, CircKb(), AdjKb());
                bool teach = r2.Verdict == "FAIL" && r2.Findings.Any(f => f.Text.Contains("detect_rooms"));
                return Expect(stretched && teach, $"proportion={stretched} roomless-teaching={teach}");
            });
        }
    }
}

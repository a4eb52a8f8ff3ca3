/*
 * Runs deterministic regression checks against the active drawing and records each outcome in the
 * shared Result through Case and Expect. ModelCases builds a synthetic model first, then runs its
 * checks in a fixed order that matters: a ground level is saved partway through, and a second
 * stair is added before the singular and plural stair cases. IngestBuildCases hand-builds a small
 * candidate model, builds it once with IngestBuilder, and then inspects the stored walls,
 * openings, rooms and components. TraceBuildCase classifies a synthetic single-line plan, checks
 * the counts, then accepts every candidate and builds it.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// Deterministic regression checks: layer lock categories (EXT/INT walls locked,
    /// A-AREA locked), corner/junction counting, unique/singular resolution, wall
    /// re-layout hosted-opening carry-over, and candidate-model ingest builds.
    internal static partial class EvalHarness
    {
        /// <summary>
        /// Returns false when the synthetic setup throws or reports that it cannot edit, recording
        /// one failure or one skip. Returns true once the model-dependent cases have run.
        /// </summary>
        private static bool ModelCases(Result r)
        {
            bool canEdit;
            // An exception here counts as a single failure and stops every model case, because
            // they all read the geometry this call creates.
            try { canEdit = BuildSyntheticModel(); }
            catch (Exception ex)
            {
                r.Fail++;
                r.Lines.Add("FAIL  model: synthetic setup threw " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            // The skip message says a false result means the drawing already has CC walls. One
            // skip is recorded instead of a failure.
            if (!canEdit)
            {
                r.Skip++;
                r.Lines.Add("SKIP  model cases — this drawing already has CC walls; run CCEVAL on a blank drawing (or headless via eval\\run-eval.ps1) for the resolver evals");
                return false;
            }

            Case(r, "layers: EXT/INT-WALLS locked after heal, CENTERLINE stays editable", () =>
            {
                // The defaults make the expectation fail if the lambda never assigns them: the
                // walls default to unlocked and the centerline to locked.
                bool extLocked = false, intLocked = false, centerlineLocked = true;
                Txn.Run((tr, db) =>
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    extLocked = ((LayerTableRecord)tr.GetObject(lt["EXT-WALLS"], OpenMode.ForRead)).IsLocked;
                    intLocked = ((LayerTableRecord)tr.GetObject(lt["INT-WALLS"], OpenMode.ForRead)).IsLocked;
                    centerlineLocked = ((LayerTableRecord)tr.GetObject(lt["CENTERLINE"], OpenMode.ForRead)).IsLocked;
                });
                return Expect(extLocked && intLocked && !centerlineLocked,
                    $"EXT-WALLS locked={extLocked} INT-WALLS locked={intLocked} CENTERLINE locked={centerlineLocked}");
            });

            Case(r, "layers: A-AREA locked after RoomBuilder.Draw; delete_objects still erases a room", () =>
            {
                // The room is a 1400 by 1500 rectangle from (100,3000) to (1500,4500). The seed
                // point (300,3500) lies inside it and is reused as the pick point for the delete
                // below.
                var rec = new RoomRecord
                {
                    Id = Guid.NewGuid(),
                    Name = "Test",
                    Seed = new Point3d(300, 3500, 0),
                    Boundary = new List<Point3d>
                    {
                        new Point3d(100, 3000, 0), new Point3d(1500, 3000, 0),
                        new Point3d(1500, 4500, 0), new Point3d(100, 4500, 0),
                    },
                };
                // Saving the record and drawing it happen in one Txn.Run call, so the lock check
                // below sees the layer that Draw produced.
                Txn.Run((tr, db) =>
                {
                    RoomStore.Save(tr, db, rec);
                    RoomBuilder.Draw(tr, db, rec);
                });
                bool areaLocked = false;
                Txn.Run((tr, db) =>
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    areaLocked = ((LayerTableRecord)tr.GetObject(lt["A-AREA"], OpenMode.ForRead)).IsLocked;
                });
                // Deletes by point with kind "room". The delete must succeed even though the
                // room's layer was just found locked. Success is judged only by the reply not
                // starting with "error", ignoring case.
                var deleteResult = ToolRegistry.Execute("delete_objects", new JsonObject
                {
                    ["points"] = new JsonArray { new JsonArray { 300d, 3500d } },
                    ["kind"] = "room",
                });
                return Expect(areaLocked && !deleteResult.StartsWith("error", StringComparison.OrdinalIgnoreCase),
                    $"areaLocked={areaLocked} delete_result='{deleteResult}'");
            });

            // This runs before any Level is saved, so it covers resolution in a drawing that has
            // no levels.
            Case(r, "resolve: non-project drawing (no levels) still finds the stair", () =>
            {
                var intent = Resolve("delete the staircase");
                return Expect(intent.TargetPoints.Count == 1 && intent.ClarifyingQuestion.Length == 0,
                    $"points={intent.TargetPoints.Count} q='{intent.ClarifyingQuestion}'");
            });
            Case(r, "resolve: creating a type with zero existing instances is not blocked", () =>
            {
                var intent = Resolve("place a door and a window according to the plan");
                return Expect(intent.Action == "create" && intent.ClarifyingQuestion.Length == 0 && intent.Confidence >= 0.5,
                    $"action={intent.Action} conf={intent.Confidence:0.00} q='{intent.ClarifyingQuestion}'");
            });

            // Saving a single Ground level turns the drawing into a project. Every case below runs
            // with this level present, and the corner and junction prompts refer to "the ground
            // floor".
            Txn.Run((tr, db) =>
                BuildingModel.Save(tr, db, new List<Level>
                {
                    new Level { Index = 0, Name = "Ground", FFL = 0, Height = 3000, PlanOrigin = Point3d.Origin, SourceFile = "" },
                }));
            // The expected counts of 4 corners and 2 tees come from the layout that
            // BuildSyntheticModel drew.
            Case(r, "resolve: 'column at every corner' -> exactly the 4 corners", () =>
            {
                var intent = Resolve("add a column at every corner of the ground floor");
                return Expect(intent.TargetPoints.Count == 4 && intent.Action == "create",
                    $"expected 4 corner points, got {intent.TargetPoints.Count} (q='{intent.ClarifyingQuestion}')");
            });
            Case(r, "resolve: 'column at every junction' -> exactly the 2 tees", () =>
            {
                var intent = Resolve("add a column at every junction of the ground floor");
                return Expect(intent.TargetPoints.Count == 2,
                    $"expected 2 junction points, got {intent.TargetPoints.Count} (q='{intent.ClarifyingQuestion}')");
            });
            // Only one stair exists at this point, so the singular "the staircase" should resolve
            // to it without a question.
            Case(r, "resolve: unique stair -> assume (no question)", () =>
            {
                var intent = Resolve("delete the staircase");
                return Expect(intent.Action == "delete" && intent.TargetPoints.Count == 1 && intent.ClarifyingQuestion.Length == 0,
                    $"points={intent.TargetPoints.Count} q='{intent.ClarifyingQuestion}'");
            });
            Case(r, "resolve: section through the stair -> concrete 2-point cut line", () =>
            {
                // A cut line needs exactly two points, its start and end, and confidence of at
                // least 0.8.
                var intent = Resolve("cut a section through the staircase");
                return Expect(intent.ProposedPolyline.Count == 2 && intent.Confidence >= 0.8,
                    $"polyline pts={intent.ProposedPolyline.Count} confidence={intent.Confidence:0.00}");
            });
            // Failing closed means three things at once: confidence at most 0.2, a non-empty
            // clarifying question, and no target points.
            Case(r, "resolve: gibberish fails closed (no fabrication)", () =>
            {
                var intent = Resolve("please make everything look nicer somehow");
                return Expect(intent.Confidence <= 0.2 && intent.ClarifyingQuestion.Length > 0 && intent.TargetPoints.Count == 0,
                    $"confidence={intent.Confidence:0.00} points={intent.TargetPoints.Count}");
            });
            // The synthetic model has no room matching "kitchen", so the resolver must ask rather
            // than pick a target.
            Case(r, "resolve: missing room asks instead of guessing", () =>
            {
                var intent = Resolve("hatch the kitchen");
                return Expect(intent.ClarifyingQuestion.Length > 0 && intent.TargetPoints.Count == 0,
                    $"q='{intent.ClarifyingQuestion}' points={intent.TargetPoints.Count}");
            });
            // Adds a second stair at x 7500 running from y 500 to y 2500. An "error" reply becomes
            // an exception so the case cannot pass on a one-stair model. The stair stays in the
            // drawing, and the plural case below depends on it.
            Case(r, "resolve: two stairs + singular reference -> ask, not assume", () =>
            {
                Txn.Run((tr, db) =>
                {
                    var msg = StairCommands.CreateStair(tr, db, new List<Point3d>
                        { new Point3d(7500, 500, 0), new Point3d(7500, 2500, 0) }, 3000, 1000, 0, "");
                    if (msg.StartsWith("error", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("second stair failed: " + msg);
                });
                var intent = Resolve("delete the staircase");
                return Expect(intent.ClarifyingQuestion.Length > 0,
                    $"expected a clarifying question with 2 stairs, got points={intent.TargetPoints.Count}");
            });
            // Relies on the stair added by the previous case, which gives exactly two matches.
            Case(r, "resolve: plural covers all matches (no question)", () =>
            {
                var intent = Resolve("delete all the staircases");
                return Expect(intent.TargetPoints.Count == 2 && intent.ClarifyingQuestion.Length == 0,
                    $"points={intent.TargetPoints.Count} q='{intent.ClarifyingQuestion}'");
            });

            // The wall runs from (15000,0) to (15000,4000) and is 150 wide. The door sits at
            // PosDist 2000, the wall's midpoint. edit_wall picks the wall at (15000,2000) and
            // moves its centerline to x 15500. The door's distance along the new line should then
            // land at x 15500.
            Case(r, "edit_wall: replacing a wall's centerline re-homes its hosted opening", () =>
            {
                // Assigned inside the transaction below. It stays Guid.Empty if the wall is never
                // created.
                Guid wallId = Guid.Empty;
                var doorId = Guid.NewGuid();
                Txn.Run((tr, db) =>
                {
                    wallId = WallBuilder.CreateAxis(tr, db, new List<Point3d>
                    {
                        new Point3d(15000, 0, 0),
                        new Point3d(15000, 4000, 0),
                    }, 150, "INT-WALLS", false);
                    OpeningStore.Save(tr, db, new OpeningRecord
                    {
                        Id = doorId, Family = "door", TypeKey = "single-swing",
                        HostId = wallId, PosDist = 2000, Width = 900, Hand = 0,
                    });
                });
                // The wall is healed before the edit, so edit_wall acts on the wall as it stands
                // after healing.
                WallHealer.Heal(null);

                var result = ToolRegistry.Execute("edit_wall", new JsonObject
                {
                    ["at"] = new JsonArray { new JsonArray { 15000d, 2000d } },
                    ["points"] = new JsonArray { new JsonArray { 15500d, 0d }, new JsonArray { 15500d, 4000d } },
                });

                WallMaster moved = null;
                // If the wall or door cannot be found, doorCenter keeps X 0 and the re-home check
                // fails.
                Point3d doorCenter = Point3d.Origin;
                Txn.Run((tr, db) =>
                {
                    moved = WallBuilder.GetMaster(tr, db, wallId);
                    var door = OpeningStore.LoadAll(tr, db).Find(o => o.Id == doorId);
                    if (moved != null && door != null)
                        WallBuilder.PointAtDist(moved.Centerline, door.PosDist, out doorCenter, out _);
                });
                // Only the first centerline vertex is checked, within 1 unit of the target x.
                bool wallMoved = moved != null && Math.Abs(moved.Centerline[0].X - 15500) < 1.0;
                bool doorRehomed = Math.Abs(doorCenter.X - 15500) < 1.0;
                return Expect(!result.StartsWith("error", StringComparison.OrdinalIgnoreCase) && wallMoved && doorRehomed,
                    $"result='{result}' wallX={moved?.Centerline[0].X ?? -1:0} doorX={doorCenter.X:0}");
            });
            return true;  // synthetic model built — model-dependent cases ran, not skipped
        }

        /// <summary>
        /// The hand-built model has a closed 6000 by 4000 wall path starting and ending at
        /// (20000,0), a column on that corner, a door on the bottom edge, a room inset 100 inside
        /// the wall, and a rejected sofa. The model is built once, and the three cases only inspect
        /// the result.
        /// </summary>
        private static void IngestBuildCases(Result r)
        {
            string report;
            var model = new CandidateModel { SourceDesc = "eval hand-built candidate model" };
            var wall = model.Add(CandidateKind.Wall);
            wall.Path = new List<Point3d>
            {
                new Point3d(20000, 0, 0), new Point3d(26000, 0, 0),
                new Point3d(26000, 4000, 0), new Point3d(20000, 4000, 0),
                new Point3d(20000, 0, 0),
            };
            // Confidence 1.0 and Accepted status mark this wall as a candidate the builder should
            // use.
            wall.Width = 200; wall.Role = "EXT-WALLS"; wall.Confidence = 1.0;
            wall.Status = CandidateStatus.Accepted;

            var col = model.Add(CandidateKind.Column);
            col.Center = new Point3d(20000, 0, 0); col.SizeA = col.SizeB = 300;
            col.Status = CandidateStatus.Accepted;

            var door = model.Add(CandidateKind.Opening);
            // The door centre is 600 from the corner. With width 900 its near edge is at x 20150,
            // which is exactly where the 300-wide column centred on 20000 ends. This is the
            // near-corner door that the boundary case below checks.
            door.Family = "door"; door.Center = new Point3d(20600, 0, 0); door.Width = 900;
            door.Status = CandidateStatus.Accepted;

            var room = model.Add(CandidateKind.Room);
            room.Name = "Ingest room"; room.RoomType = "store";
            room.Path = new List<Point3d>
            {
                new Point3d(20100, 100, 0), new Point3d(25900, 100, 0),
                new Point3d(25900, 3900, 0), new Point3d(20100, 3900, 0),
            };
            room.Status = CandidateStatus.Accepted;

            var sofa = model.Add(CandidateKind.Furniture);
            sofa.Role = "sofa"; sofa.Center = new Point3d(24000, 2000, 0);
            // Rejected, so the build must not create anything for it. The component-count case
            // checks this.
            sofa.Status = CandidateStatus.Rejected;

            // Component count taken before the build. The rejected-candidate case compares it with
            // the count after the build.
            int compBefore = Txn.Run((tr, db) => ComponentStore.LoadAll(tr, db).Count);
            // Build runs with false as its flag. If it throws, one failure is recorded and none of
            // the ingest cases run.
            try { report = IngestBuilder.Build(model, false); }
            catch (Exception ex)
            {
                r.Fail++;
                r.Lines.Add("FAIL  ingest: build threw " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            Case(r, "ingest: accepted wall/column/door/room built + verified (heal + Stage 9)", () =>
            {
                // A wall counts as built only if its BuiltId resolves to a wall master. The column
                // is checked by a non-empty BuiltId alone.
                bool wallOk = wall.BuiltId != Guid.Empty && Txn.Run((tr, db) => WallBuilder.GetMaster(tr, db, wall.BuiltId) != null);
                bool colOk = col.BuiltId != Guid.Empty;
                bool doorOk = door.BuiltId != Guid.Empty
                    && Txn.Run((tr, db) => OpeningStore.LoadAll(tr, db).Any(o => o.Id == door.BuiltId));
                bool roomOk = room.BuiltId != Guid.Empty
                    && Txn.Run((tr, db) => RoomStore.LoadAll(tr, db).Any(x => x.Id == room.BuiltId));
                // Besides each stored object, the report text must contain "built and verified".
                return Expect(wallOk && colOk && doorOk && roomOk && report.Contains("built and verified"),
                    $"wall={wallOk} col={colOk} door={doorOk} room={roomOk} " + "report: " + Trunc(report));
            });
            Case(r, "ingest: rejected candidate leaves nothing behind", () =>
            {
                int compAfter = Txn.Run((tr, db) => ComponentStore.LoadAll(tr, db).Count);
                return Expect(sofa.BuiltId == Guid.Empty && compAfter == compBefore,
                    $"components before={compBefore} after={compAfter}");
            });
            // The inset room measures 5800 by 3800, which is 22,040,000 square units and is shown
            // as 22.04 m2 after dividing by 1e6. The tolerance is 50,000, and there must be
            // exactly 4 vertices, so any extra spike vertex near the door fails the case.
            Case(r, "ingest: room boundary stays faithful across a near-corner door (no rectify spike)", () =>
            {
                // rec stays null when the room was never built, which makes verts and area 0 and
                // fails the expectation.
                RoomRecord rec = room.BuiltId == Guid.Empty ? null
                    : Txn.Run((tr, db) => RoomStore.LoadAll(tr, db).FirstOrDefault(x => x.Id == room.BuiltId));
                int verts = rec?.Boundary.Count ?? 0;
                double area = rec == null ? 0 : RoomGeometry.Area(rec.Boundary);
                return Expect(rec != null && verts == 4 && Math.Abs(area - 22_040_000) < 50_000,
                    $"verts={verts} (want 4) area={area / 1e6:0.000} m2 (want {22.04:0.00})");
            });
        }

        /// <summary>
        /// Classification runs once, outside any case, and both cases share the resulting model.
        /// The second case changes every candidate's status, so the two cases must stay in this
        /// order.
        /// </summary>
        private static void TraceBuildCase(Result r)
        {
            // Classify + Build a synthetic 2BHK (SingleLineSample.Shapes) end to end,
            // at a conflict-free spot in model space (the ingest builder cases sit
            // around x≈20 m).
            Point3d origin = new Point3d(40000, 0, 0);
            // An exception thrown here is not inside Case, so it leaves the method instead of
            // being recorded as a case failure.
            var model = IngestClassifier.Classify(SingleLineSample.Shapes(origin),
                new Calibration(), new IIngestRule[] { new SingleLineNetworkRule(230, 115) }, null);
            Case(r, "trace 2BHK: 9 walls, 4 door gaps, 5 labeled rooms, all dims verify", () =>
            {
                int walls = model.Items.Count(c => c.Kind == CandidateKind.Wall);
                int doors = model.Items.Count(c => c.Kind == CandidateKind.Opening && c.Family == "door");
                var rooms = model.Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                // The joined notes must contain both "4/4" and "match" for the dimension check to
                // pass.
                string notes = string.Join(" ", model.Notes);
                // Each of the five expected names must appear on at least one room candidate.
                // Extra or duplicate names do not fail this test, but the room count must be
                // exactly 5.
                bool namesOk = new[] { "LIVING", "KITCHEN", "BED ROOM", "MASTER BED", "TOILET" }
                    .All(nm => rooms.Any(c => c.Name == nm));
                return Expect(walls == 9 && doors == 4 && rooms.Count == 5 && namesOk
                        && model.Unclassified.Count == 0 && notes.Contains("4/4") && notes.Contains("match"),
                    $"walls={walls} doors={doors} rooms={rooms.Count} " +
                    "[" + string.Join(",", rooms.Select(c => c.Name)) + "] " +
                    $"unclassified={model.Unclassified.Count} notes='{Trunc(notes)}'");
            });
            Case(r, "trace 2BHK: accept -> build -> walls healed, rooms named, doors hosted", () =>
            {
                // Every classified candidate is accepted, so the build must produce and verify the
                // whole plan.
                foreach (var c in model.Items) c.Status = CandidateStatus.Accepted;
                string report = IngestBuilder.Build(model, false);
                // A wall passes only if it got a BuiltId and a wall master is found for that id.
                bool wallsHealed = Txn.Run((tr, db) => model.Items.Where(c => c.Kind == CandidateKind.Wall)
                    .All(c => c.BuiltId != Guid.Empty && WallBuilder.GetMaster(tr, db, c.BuiltId) != null));
                bool doorsHosted = Txn.Run((tr, db) =>
                {
                    var all = OpeningStore.LoadAll(tr, db);
                    // An opening counts as hosted if a stored opening has its BuiltId. An empty
                    // BuiltId only matches if some stored record also has an empty id.
                    return model.Items.Where(c => c.Kind == CandidateKind.Opening)
                        .All(c => all.Any(o => o.Id == c.BuiltId));
                });
                bool roomsNamed = Txn.Run((tr, db) =>
                {
                    var all = RoomStore.LoadAll(tr, db);
                    // A room must be stored under its BuiltId and keep the candidate's name.
                    return model.Items.Where(c => c.Kind == CandidateKind.Room)
                        .All(c => all.Any(x => x.Id == c.BuiltId && x.Name == c.Name));
                });
                return Expect(wallsHealed && doorsHosted && roomsNamed && report.Contains("built and verified"),
                    $"walls={wallsHealed} doors={doorsHosted} rooms={roomsNamed} report: {Trunc(report)}");
            });
        }
    }
}

/*
 * Regression checks for the image-plan pipeline. Each check builds a small plan, either from JSON
 * text or from hand-made walls, rooms and dimensions, and runs one ImagePlan step or the full
 * classification. It then compares the plan or report it gets back with exact geometry, counts and
 * note text. Checks that return directly give null for a pass and a short message for a failure;
 * the others pass their combined condition and a dump of the measured values to Expect. Every
 * check parses or builds its own plan, so a check that mutates its plan cannot leak changes into
 * another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        sealed partial class TestAttempts
        {
            /// <summary>The canned two-room sample: kitchen and bedroom split by a partition
            /// with a door, a window, a column, a dimension and a bed.</summary>
            const string CannedTwoRoomJson = "```json\n{\n  \"walls\": [\n"
                + "    {\"x1\":100,\"y1\":100,\"x2\":1100,\"y2\":100},\n"
                + "    {\"x1\":1100,\"y1\":100,\"x2\":1100,\"y2\":900},\n"
                + "    {\"x1\":1100,\"y1\":900,\"x2\":100,\"y2\":900,\"thickness_px\":20},\n"
                + "    {\"x1\":100,\"y1\":900,\"x2\":100,\"y2\":100},\n"
                + "    {\"x1\":600,\"y1\":100,\"x2\":600,\"y2\":455},\n"
                + "    {\"x1\":600,\"y1\":545,\"x2\":600,\"y2\":900}\n  ],\n"
                + "  \"openings\": [\n"
                + "    {\"x\":600,\"y\":500,\"width_px\":90,\"kind\":\"door\"},\n"
                + "    {\"x\":350,\"y\":100,\"width_px\":120,\"kind\":\"window\"}\n  ],\n"
                + "  \"columns\": [{\"x\":600,\"y\":100,\"size_px\":30}],\n"
                + "  \"labels\": [\n"
                + "    {\"x\":350,\"y\":500,\"text\":\"KITCHEN\"},\n"
                + "    {\"x\":850,\"y\":500,\"text\":\"BEDROOM\"}\n  ],\n"
                + "  \"dimensions\": [{\"x1\":100,\"y1\":900,\"x2\":1100,\"y2\":900,\"value_mm\":10000}],\n"
                + "  \"furniture\": [{\"x\":850,\"y\":300,\"role\":\"bed-double\"}]\n}\n```";

            /// <summary>A response cut off mid-JSON (an overload escaping the retries) must
            /// fail closed — the conversation and its token cost were already burned.</summary>
            internal string TruncatedJsonFailsClosed()
            {
                // The canned text ends in the closing brace and markdown fence, so any half-length
                // prefix has neither and cannot be a complete object.
                string full = CannedTwoRoomJson;
                // Integer division keeps the cut a valid Substring length, even for odd lengths.
                string cut  = full.Substring(0, full.Length / 2);
                try
                {
                    // Reaching the next line means the parse succeeded, which is this check's
                    // failure case.
                    ImagePlan.Parse(cut);
                    return "truncated JSON was accepted as a plan (must fail closed)";
                }
                catch (Exception) { }
                // Null reports a pass.
                return null;
            }

            /// <summary>The classic near-miss: AI walls one ink-line short of meeting leave
            /// a room floor with no closed boundary; the pass extends them to the junction.</summary>
            internal string WallExtentSnapsCornerGaps()
            {
                // The horizontal wall overshoots the vertical one at x=200 by 7 px, ending at 207.
                var plan = new ImagePlan.PlanData();
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 10, Y1 = 100, X2 = 207, Y2 = 100 });
                // This vertical wall stops 5 px short of the horizontal line at y=100.
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 200, Y1 = 10, X2 = 200, Y2 = 95 });
                // Both gaps are within the 15 px tolerance, so both endpoints must land on the
                // junction (200,100). The count of 2 includes the overshoot being pulled back from
                // 207 as well as the short wall being lengthened.
                int extended = ImagePlan.ExtendToMeet(plan, 15);
                bool ok = extended == 2
                    && Math.Abs(plan.Walls[0].X2 - 200) < 1e-6
                    && Math.Abs(plan.Walls[1].Y2 - 100) < 1e-6;
                return Expect(ok, $"moved={extended} h.X2={plan.Walls[0].X2:0.#} v.Y2={plan.Walls[1].Y2:0.#}");
            }

            /// <summary>The user's rule: every room label is checked on the image,
            /// and a gap is MISSING — surfaced to the human, never guessed by the model.</summary>
            internal string CoverageVerificationAccountsEveryRoomAndDoor()
            {
                // The canned constant keeps its markdown fence, so this parse exercises fenced
                // input.
                var plan = ImagePlan.Parse(CannedTwoRoomJson);
                // The label sits at (10,10), outside the walled area from 100 to 1100, so no room
                // exists behind it and coverage must report it.
                plan.Labels.Add(new ImagePlan.AiLabel { X = 10, Y = 10, Text = "PUJA ROOM" }); // a room the model never created
                var map = new ImagePlan.PxMap(Point3d.Origin, 10, 1000);
                // Same wiring as a canned classification, but built by hand so the report reflects
                // the plan with the extra label.
                var rep = IngestClassifier.Classify(
                    ImagePlan.ToShapes(plan, map),
                    new Calibration { Factor = 1, Method = "image (canned)" },
                    new IIngestRule[] { new SingleLineNetworkRule(230, 115), new ImagePointsRule(plan, map) }, null);
                // The notes are joined so the substring checks can match text in any one of them.
                string prose = string.Join(" ", ImagePlan.CoverageNotes(plan, map, rep));
                // Control run on the unmodified sample, which must report that both of its room
                // labels are covered.
                var rep2 = EvalHarness.ClassifyCannedImage(CannedTwoRoomJson);
                // The plan is parsed fresh here because `plan` now carries the extra label.
                string prose2 = string.Join(" ", ImagePlan.CoverageNotes(ImagePlan.Parse(CannedTwoRoomJson),
                    new ImagePlan.PxMap(Point3d.Origin, 10, 1000), rep2));
                return Expect(prose.Contains("IMAGE COVERAGE") && prose.Contains("PUJA ROOM")
                        && prose.Contains("MISSING") && prose2.Contains("all 2 room label(s)"),
                    $"missing='{Trunc(prose)}' full='{Trunc(prose2)}'");
            }

            /// <summary>A wrong px-per-foot scale must be corrected from the printed dims,
            /// and a right one must be kept and reported as verified.</summary>
            internal string DimensionsVerifyScaleIncludingOutliers()
            {
                // The rectangle is 380 px wide (90 to 470) and 587 px tall (47 to 634). Read as
                // millimetres per pixel, 27 ft (8229.6 mm) over 380 px gives about 21.66 and 40 ft
                // (12192 mm) over 587 px gives about 20.77. Both readings lie within the 0.7
                // tolerance of 21.2.
                var pp = new ImagePlan.PlanData
                {
                    Walls = { new ImagePlan.AiWall { X1 = 90, Y1 = 47, X2 = 470, Y2 = 47 },
                              new ImagePlan.AiWall { X1 = 470, Y1 = 47, X2 = 470, Y2 = 634 },
                              new ImagePlan.AiWall { X1 = 470, Y1 = 634, X2 = 90, Y2 = 634 },
                              new ImagePlan.AiWall { X1 = 90, Y1 = 634, X2 = 90, Y2 = 47 } },
                    Dims = { new ImagePlan.AiDim { X1 = 90, Y1 = 20, X2 = 470, Y2 = 20, Text = "27'" },
                             new ImagePlan.AiDim { X1 = 30, Y1 = 47, X2 = 30, Y2 = 634, Text = "40'" } }
                };
                // 38.1 is far from both readings, so the call must return true, put the corrected
                // value in the out parameter and write a SCALE CORRECTED note.
                bool off = ImagePlan.VerifyScale(pp, 38.1, out double corrected, out string note1);
                // 21.0 lies between the two readings, so the call must return false, hand back
                // exactly 21 and describe the scale as verified.
                bool alsoFixed = ImagePlan.VerifyScale(pp, 21.0, out double kept, out string note2);
                return Expect(off && Math.Abs(corrected - 21.2) < 0.7 && note1 != null && note1.Contains("SCALE CORRECTED")
                        && !alsoFixed && Math.Abs(kept - 21) < 1e-9 && note2 != null && note2.Contains("verified"),
                    $"corrected={off} c1={corrected:0.###} n1='{Trunc(note1 ?? "")}' " +
                    $"alsoFixed={alsoFixed} c2={kept:0.###}");
            }

            /// <summary>The user's rule: every wall is either vertical or horizontal —
            /// near-axis lines snap to true, real diagonals are left alone (and say so).</summary>
            internal string WallsSquaredToAxesButDiagonalsKept()
            {
                var p = new ImagePlan.PlanData();
                // The snapped x is expected to be 104, the midpoint of 100 and 108, while the y
                // endpoints 0 and 300 stay as they are.
                p.Walls.Add(new ImagePlan.AiWall { X1 = 100, Y1 = 0,   X2 = 108, Y2 = 300 }); // about 1.5° off vertical
                p.Walls.Add(new ImagePlan.AiWall { X1 = 0,   Y1 = 0,   X2 = 200, Y2 = 200 }); // a real 45° diagonal
                // The return value counts walls snapped to an axis; `diag` counts walls left
                // diagonal because they fall outside the tolerance of 10.
                int squared   = ImagePlan.SquareWalls(p, out int diag, 10);
                bool fixedOk  = Math.Abs(p.Walls[0].X1 - 104) < 1e-6 && Math.Abs(p.Walls[0].X2 - 104) < 1e-6
                                && Math.Abs(p.Walls[0].Y2 - 300) < 1e-6;         // endpoints kept, x snapped
                // The 45° wall must come back with both endpoints untouched.
                bool diagKept = Math.Abs(p.Walls[1].X2 - 200) < 1e-6 && Math.Abs(p.Walls[1].Y2 - 200) < 1e-6;
                return Expect(squared == 1 && diag == 1 && fixedOk && diagKept,
                    $"squared={squared} diagonals={diag} vertical={fixedOk} kept={diagKept}");
            }

            /// <summary>The canned two-room sample must classify into five walls, the two named
            /// rooms, a door, a window, a column and a double bed.</summary>
            internal string RectifierYieldsFiveClosedRooms()
            {
                // Runs the full classification on the fenced two-room sample.
                var rep = ClassifyCannedImage(CannedTwoRoomJson);
                // The sample has six wall segments but five walls are expected. The two partition
                // pieces at x=600 leave a 90 px gap (455 to 545) that exactly matches the 90 px
                // door centred at y=500.
                var walls = rep.Items.Where(c => c.Kind == CandidateKind.Wall).ToList();
                var rooms = rep.Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                var opens = rep.Items.Where(c => c.Kind == CandidateKind.Opening).ToList();
                string prose = string.Join(" ", rep.Notes);
                // the bottom wall carries the thickness read off the image (20 px -> 200)
                var bottom = walls.FirstOrDefault(c => Math.Abs(WallBuilder.TotalLength(c.Path) - 10000) < 20
                                                       && c.Note.Contains("thickness read off the image"));
                var door = opens.FirstOrDefault(c => c.Family == "door");
                var win = opens.FirstOrDefault(c => c.Family == "window");
                // The door must come out near 900 wide, from its 90 px width_px, and carry a note
                // confirming it.
                bool ok = walls.Count == 5 && bottom != null && Math.Abs(bottom.Width - 200) < 1
                    && rooms.Count == 2
                    && rooms.Any(c => c.Name == "KITCHEN" && c.RoomType == "kitchen")
                    && rooms.Any(c => c.Name == "BEDROOM" && c.RoomType == "bedroom")
                    && opens.Count == 2 && door != null && Math.Abs(door.Width - 900) < 5
                    && door.Note.Contains("confirmed by AI vision") && win != null
                    && rep.Items.Count(c => c.Kind == CandidateKind.Column) == 1
                    && rep.Items.Any(c => c.Kind == CandidateKind.Furniture && c.Role == "bed-double")
                    && prose.Contains("1/1")
                    && prose.Contains("match");
                return Expect(ok,
                    $"walls={walls.Count} bottomW={(bottom == null ? 0 : bottom.Width):0} " +
                    $"rooms=[{string.Join(",", rooms.Select(c => c.Name))}] opens={opens.Count} " +
                    $"notes='{Trunc(prose)}'");
            }

            /// <summary>The bad-scale sample must surface a DIMENSION MISMATCH note that
            /// names the 8000 dimension.</summary>
            internal string DimensionMismatchSurfaces()
            {
                // Only the note text is checked here; the sample must yield a mismatch note naming
                // 8000.
                var rep = ClassifyCannedImage(ImageSample.BadScaleJson);
                string prose = string.Join(" ", rep.Notes);
                return Expect(prose.Contains("DIMENSION MISMATCH") && prose.Contains("8000"),
                    $"notes='{Trunc(prose)}'");
            }

            /// <summary>Two of three dimensions agree on the scale: the outlier among them
            /// must not win.</summary>
            internal string ScaleFromDimsMedian()
            {
                // The three dims give 1000/100 = 10, 2000/200 = 10 and 5000/100 = 50 mm per px. A
                // median picks 10 with two agreeing, whereas a mean would give about 23.3.
                var plan = new ImagePlan.PlanData
                {
                    Dims = { new ImagePlan.AiDim { X1 = 0, Y1 = 0, X2 = 100, Y2 = 0, Text = "1000" },
                             new ImagePlan.AiDim { X1 = 0, Y1 = 0, X2 = 200, Y2 = 0, Text = "2000" },
                             new ImagePlan.AiDim { X1 = 0, Y1 = 0, X2 = 100, Y2 = 0, Text = "5000" } }
                };
                // A false return means no scale could be derived, which this check treats as a
                // failure.
                if (!ImagePlan.EstimateScale(plan, out double mmpx, out int agree, out int total))
                    return "scale not estimated";
                return Expect(Math.Abs(mmpx - 10) < 1e-6 && total == 3 && agree == 2,
                    $"mmpx={mmpx} agree={agree}/{total}");
            }

            /// <summary>A skewed 4-wall perimeter whose sides carry printed dims is squared to
            /// the axes and sized to the printed 6000 x 4000, not the model's value_mm.</summary>
            internal string WallPolishPrefersDimsOnPerimeter()
            {
                // a skewed quad with printed 6000 mm x 4000 mm sides
                string json = "{\n  \"walls\": [\n"
                    + "    {\"x1\":10,\"y1\":390,\"x2\":590,\"y2\":385},\n"
                    + "    {\"x1\":590,\"y1\":385,\"x2\":585,\"y2\":15},\n"
                    + "    {\"x1\":585,\"y1\":15,\"x2\":15,\"y2\":20},\n"
                    + "    {\"x1\":15,\"y1\":20,\"x2\":10,\"y2\":390}\n  ],\n"
                    + "  \"labels\": [{\"x\":300,\"y\":200,\"text\":\"STORE\"}],\n"
                    + "  \"dimensions\": [\n"
                    + "    {\"x1\":10,\"y1\":395,\"x2\":590,\"y2\":395,\"text\":\"6000\",\"value_mm\":5750},\n"
                    + "    {\"x1\":5,\"y1\":390,\"x2\":5,\"y2\":15,\"text\":\"4000\",\"value_mm\":3700}\n  ]\n}";
                // The quad spans roughly 580 x 375 px. At 10 per pixel that is neither the printed
                // 6000 x 4000 nor the model's 5750 x 3700, so hitting 6000 x 4000 shows that the
                // printed text is what sizes the walls.
                var plan = ImagePlan.Parse(json);
                var map = new ImagePlan.PxMap(Point3d.Origin, 10, 400);
                // Called before the shapes are built from the plan, so its effect applies to this
                // classification; its returned notes are kept for the prose check.
                var notes = ImageCommands.InstallRectifier(map, plan);
                var gridRep = IngestClassifier.Classify(
                    ImagePlan.ToShapes(plan, map),
                    new Calibration { Factor = 1, Method = "image (canned)" },
                    new IIngestRule[] { new SingleLineNetworkRule(230, 115), new ImagePointsRule(plan, map) }, null);
                // Putting the rectifier notes at index 0 places them ahead of the classifier's own
                // notes in the joined prose.
                gridRep.Notes.InsertRange(0, notes);
                var walls = gridRep.Items.Where(c => c.Kind == CandidateKind.Wall).ToList();
                // A wall counts as axis-aligned when it has exactly two points whose x or y values
                // differ by less than 1 unit.
                bool rectilinear = walls.Count > 0 && walls.All(w => w.Path.Count == 2
                    && (Math.Abs(w.Path[0].X - w.Path[1].X) < 1 || Math.Abs(w.Path[0].Y - w.Path[1].Y) < 1));
                // The extents run over every wall point, so they measure the overall perimeter box
                // and must match 6000 and 4000 within 5.
                var pts = walls.SelectMany(w => w.Path).ToList();
                double extX = pts.Max(p => p.X) - pts.Min(p => p.X);
                double extY = pts.Max(p => p.Y) - pts.Min(p => p.Y);
                var room = gridRep.Items.FirstOrDefault(c => c.Kind == CandidateKind.Room);
                string prose = string.Join(" ", gridRep.Notes);
                bool ok = walls.Count == 4 && rectilinear
                    && Math.Abs(extX - 6000) < 5 && Math.Abs(extY - 4000) < 5
                    && room != null && room.Name == "STORE"
                    && prose.Contains("printed dimensions drive");
                return Expect(ok,
                    $"walls={walls.Count} square={rectilinear} extX={extX:0} extY={extY:0} " +
                    $"room={(room == null ? "none" : room.Name)} notes='{Trunc(prose)}'");
            }

            /// <summary>Room boxes with their size text survive parsing, a feet-inches size
            /// pair parses to millimetres, and text without a size fails closed.</summary>
            internal string RoomsAndSizePairsParse()
            {
                // Three room boxes carry size text, but there are only two labels, so KITCHEN
                // exists only as a room box. The door at y=425 sits in the 90 px partition gap
                // from 380 to 470.
                string json = "{\n  \"walls\": [\n"
                    + "    {\"x1\":100,\"y1\":100,\"x2\":900,\"y2\":100},\n"
                    + "    {\"x1\":900,\"y1\":100,\"x2\":900,\"y2\":700},\n"
                    + "    {\"x1\":900,\"y1\":700,\"x2\":100,\"y2\":700},\n"
                    + "    {\"x1\":100,\"y1\":700,\"x2\":100,\"y2\":100},\n"
                    + "    {\"x1\":520,\"y1\":100,\"x2\":520,\"y2\":380},\n"
                    + "    {\"x1\":520,\"y1\":470,\"x2\":520,\"y2\":700}\n  ],\n"
                    + "  \"rooms\": [\n"
                    + "    {\"x1\":100,\"y1\":100,\"x2\":520,\"y2\":700,\"name\":\"LIVING\",\"size_text\":\"4000 x 6000\"},\n"
                    + "    {\"x1\":520,\"y1\":100,\"x2\":900,\"y2\":400,\"name\":\"BED ROOM\",\"size_text\":\"4000 x 3000\"},\n"
                    + "    {\"x1\":520,\"y1\":400,\"x2\":900,\"y2\":700,\"name\":\"KITCHEN\",\"size_text\":\"4000 x 3000\"}\n  ],\n"
                    + "  \"openings\": [{\"x\":520,\"y\":425,\"width_px\":90,\"kind\":\"door\"}],\n"
                    + "  \"labels\": [\n"
                    + "    {\"x\":300,\"y\":400,\"text\":\"LIVING\"},\n"
                    + "    {\"x\":700,\"y\":250,\"text\":\"BED ROOM\"}\n  ],\n"
                    + "  \"dimensions\": [{\"x1\":100,\"y1\":700,\"x2\":900,\"y2\":700,\"text\":\"8000\",\"value_mm\":8000}]\n}";
                var plan = ImagePlan.Parse(json);
                // The rooms must survive parsing in order, with the third one's size text kept
                // verbatim.
                if (plan.Rooms.Count != 3 || plan.Rooms[2].Name != "KITCHEN" || plan.Rooms[2].SizeText != "4000 x 3000")
                    return $"rooms={plan.Rooms.Count}";
                // 9'-4" is 112 in, which at 25.4 mm per inch is 2844.8 mm; 10'-6" is 126 in, or
                // 3200.4 mm.
                if (!ImagePlan.TryParseSizePair("9'-4\" x 10'-6\"", out double a, out double b))
                    return "the feet-inches size pair did not parse";
                if (Math.Abs(a - 2844.8) > 0.5 || Math.Abs(b - 3200.4) > 0.5)
                    return $"a={a:0.#} b={b:0.#}";
                // Both outputs are discarded; only the false return matters.
                if (ImagePlan.TryParseSizePair("no size here", out double _, out double _))
                    return "garbage was accepted as a size pair (must fail closed)";
                return null;
            }

            /// <summary>A room whose bottom edge the model never traced gets exactly that wall
            /// drafted along the room's edge — one wall, no tees.</summary>
            internal string CheckerDraftsCoreWall()
            {
                // The room box spans 100 to 300 by 100 to 400. The walls cover its top and left
                // sides, plus a right side with a 70 px gap from 190 to 260, and nothing runs
                // along y=400.
                var plan = new ImagePlan.PlanData();
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 100, Y1 = 100, X2 = 300, Y2 = 100 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 100, Y1 = 100, X2 = 100, Y2 = 400 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 300, Y1 = 100, X2 = 300, Y2 = 190 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 300, Y1 = 260, X2 = 300, Y2 = 400 });
                plan.Rooms.Add(new ImagePlan.AiRoom { X1 = 100, Y1 = 100, X2 = 300, Y2 = 400, Name = "STORE" });
                // Exactly one wall must be drafted, along the bottom edge. The gap in the right
                // wall must stay open and the tee count must stay 0, bringing the wall list from
                // four to five.
                int n = ImagePlan.SynthesizeWalls(plan, 15, 50, 260, 50, out int tees);
                // Drafted walls are told apart from traced ones by their Synth flag.
                var synth = plan.Walls.FirstOrDefault(w => w.Synth);
                // Min and Max make the check independent of which direction the drafted wall runs.
                bool bottom = synth != null && Math.Abs(synth.Y1 - 400) < 1e-6 && Math.Abs(synth.Y2 - 400) < 1e-6
                    && Math.Abs(Math.Min(synth.X1, synth.X2) - 100) < 1e-6
                    && Math.Abs(Math.Max(synth.X1, synth.X2) - 300) < 1e-6;
                bool ok = n == 1 && tees == 0 && plan.Walls.Count == 5 && bottom;
                return Expect(ok, $"drafted={n} tees={tees} walls={plan.Walls.Count} bottom={bottom}");
            }

            /// <summary>Two rooms whose shared edge falls near a detected partition must NOT
            /// get a synthetic duplicate — the rooms snap to the detected wall instead.</summary>
            internal string CheckerSnapsInsteadOfDuplicating()
            {
                // There are walls at x=100, 300 and 500, but none along the bottom. Room A ends at
                // x=330 and room B starts there, 30 px from the traced partition at 300.
                var plan = new ImagePlan.PlanData();
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 100, Y1 = 100, X2 = 500, Y2 = 100 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 100, Y1 = 100, X2 = 100, Y2 = 400 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 300, Y1 = 100, X2 = 300, Y2 = 400 });
                plan.Walls.Add(new ImagePlan.AiWall { X1 = 500, Y1 = 100, X2 = 500, Y2 = 400 });
                plan.Rooms.Add(new ImagePlan.AiRoom { X1 = 100, Y1 = 100, X2 = 330, Y2 = 395, Name = "A" });
                // The two bottoms, 395 and 405, straddle y=400, and the test expects a single
                // drafted wall at exactly 400.
                plan.Rooms.Add(new ImagePlan.AiRoom { X1 = 330, Y1 = 100, X2 = 500, Y2 = 405, Name = "B" });
                int n = ImagePlan.SynthesizeWalls(plan, 15, 50, 260, 50, out int tees);
                // Exactly one drafted wall is expected, spanning both rooms from x=100 to 500
                // rather than one wall per room.
                var synth = plan.Walls.Where(w => w.Synth).ToList();
                bool ok = n == 1 && tees == 0 && synth.Count == 1
                    && Math.Abs(synth[0].Y1 - 400) < 1e-6
                    && Math.Abs(Math.Min(synth[0].X1, synth[0].X2) - 100) < 1e-6
                    && Math.Abs(Math.Max(synth[0].X1, synth[0].X2) - 500) < 1e-6
                    // the rooms' shared edge at 330 must land on the wall at 300
                    && Math.Abs(plan.Rooms[0].X2 - 300) < 1e-6 && Math.Abs(plan.Rooms[1].X1 - 300) < 1e-6;
                // The diagnostic reports the rooms' shared edge after snapping, where 300 is
                // expected on both sides.
                return Expect(ok, $"drafted={n} tees={tees} synth={synth.Count} " +
                    $"A.X2={plan.Rooms[0].X2:0.#} B.X1={plan.Rooms[1].X1:0.#}");
            }
        }
    }
}

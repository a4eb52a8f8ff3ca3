/*
 * Defines pure evaluation checks for three ingest paths: tracing centerline shapes, reading image
 * plans, and adopting a double-line drawing. Each group method registers named cases through Case.
 * Each case builds its input, runs the pipeline, and returns null when every condition holds, or
 * otherwise a message reporting what the pipeline actually produced. Trace cases start from
 * TraceRect and append text or dimension shapes. Adopt cases rebuild the sample at the origin for
 * every case, so no case reuses another case's model. ClassifyCannedImage feeds a parsed image
 * plan through IngestClassifier with a fixed calibration and rule set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        /// <summary>
        /// Every trace case passes 200 and 150 to Trace, and the width assertions expect exterior
        /// walls at the first value and interior walls at the second.
        /// </summary>
        private static void TracePureCases(EvalHarness.Result r)
        {
            Case(r, "trace: centerline rect + internal -> EXT/INT walls, two inset rooms", () =>
            {
                CandidateModel model = Trace(TraceRect(false), 200.0, 150.0);
                List<Candidate> walls = model.Items.Where(c => c.Kind == CandidateKind.Wall).ToList();
                List<Candidate> rooms = model.Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                // Widths are compared within 1 mm rather than exactly, so small numeric drift in
                // the traced width still passes.
                int ext = walls.Count(w => w.Role == "EXT-WALLS" && Math.Abs(w.Width - 200.0) < 1.0);
                int inner = walls.Count(w => w.Role == "INT-WALLS" && Math.Abs(w.Width - 150.0) < 1.0);
                // Requiring exactly 5 walls, with 4 exterior and 1 interior, means no wall may
                // carry any other role or width.
                if (walls.Count != 5 || ext != 4 || inner != 1)
                    return $"expected 4 EXT + 1 INT walls, got {walls.Count} ({ext} ext, {inner} int)";
                // Each room's area must be within 400000 of 22185000, which is 22.185 m2 ± 0.4 m2
                // once divided by 1e6 as the message does.
                if (rooms.Count != 2 || rooms.Any(c => Math.Abs(RoomGeometry.Area(c.Path) - 22185000.0) > 400000.0))
                    return $"expected 2 rooms of {22.185:0.0} m2, got "
                        + string.Join(", ", rooms.Select(c => (RoomGeometry.Area(c.Path) / 1e6).ToString("0.0")));
                // Null signals success; every failing branch above returns a descriptive message
                // instead.
                return null;
            });

            Case(r, "trace: gap in a centerline -> ONE continuous wall + a door there", () =>
            {
                // The case title describes TraceRect(true) as leaving a gap in a centerline. The
                // interior wall must still measure 6000 ± 5 as one path, and the only opening
                // looked up must be a 900-wide door centered at (4000, 3000).
                CandidateModel model = Trace(TraceRect(true), 200.0, 150.0);
                Candidate wall = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Wall && c.Role == "INT-WALLS"
                    && Math.Abs(WallBuilder.TotalLength(c.Path) - 6000.0) < 5.0);
                Candidate door = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Opening);
                // The message substitutes zero for every door field, so it can still be built when
                // no door was found.
                return Expect(wall != null && door != null && door.Family == "door"
                        && Math.Abs(door.Width - 900.0) < 5.0
                        && Math.Abs(door.Center.X - 4000.0) < 5.0
                        && Math.Abs(door.Center.Y - 3000.0) < 5.0,
                    $"wall6000={wall != null} door={door != null} "
                    + $"w={(door == null ? 0.0 : door.Width):0} at "
                    + $"({(door == null ? 0.0 : door.Center.X):0},{(door == null ? 0.0 : door.Center.Y):0})");
            });

            Case(r, "trace: labels inside the loops name the rooms", () =>
            {
                // The labels at (2000, 3000) and (6000, 3000) lie on opposite sides of x = 4000,
                // where these cases place the interior wall, so each loop receives one label.
                List<SourceShape> shapes = TraceRect(false);
                shapes.Add(new SourceShape
                {
                    Id = "tx1", Kind = "text", Text = "KITCHEN",
                    Pts = { new Point3d(2000.0, 3000.0, 0.0) },
                    Anchor = new Point3d(2000.0, 3000.0, 0.0)
                });
                shapes.Add(new SourceShape
                {
                    Id = "tx2", Kind = "text", Text = "BED ROOM",
                    Pts = { new Point3d(6000.0, 3000.0, 0.0) },
                    Anchor = new Point3d(6000.0, 3000.0, 0.0)
                });
                List<Candidate> rooms = Trace(shapes, 200.0, 150.0).Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                // Both the label text and the derived RoomType are checked; "BED ROOM", with its
                // space, must map to "bedroom".
                bool ok = rooms.Count == 2
                    && rooms.Any(c => c.Name == "KITCHEN" && c.RoomType == "kitchen")
                    && rooms.Any(c => c.Name == "BED ROOM" && c.RoomType == "bedroom");
                return Expect(ok, string.Join(" | ", rooms.Select(c => c.Name + ":" + c.RoomType)));
            });

            Case(r, "trace: two labels in ONE loop -> MERGED LOOP flag (a wall is missing)", () =>
            {
                List<SourceShape> shapes = TraceRect(false);
                shapes.Add(new SourceShape
                {
                    Id = "tx1", Kind = "text", Text = "KITCHEN",
                    Pts = { new Point3d(2000.0, 3000.0, 0.0) },
                    Anchor = new Point3d(2000.0, 3000.0, 0.0)
                });
                // BED ROOM at (1500, 1500) lies left of x = 4000, like KITCHEN, so both labels
                // fall inside the same loop.
                shapes.Add(new SourceShape
                {
                    Id = "tx2", Kind = "text", Text = "BED ROOM",
                    Pts = { new Point3d(1500.0, 1500.0, 0.0) },
                    Anchor = new Point3d(1500.0, 1500.0, 0.0)
                });
                CandidateModel model = Trace(shapes, 200.0, 150.0);
                Candidate room = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Room && c.Name == "KITCHEN");
                string notes = string.Join(" ", model.Notes);
                // KITCHEN names the room. The room's confidence must be at most 0.5 and its note
                // must report two labels, while the model notes must mention MERGED LOOP and the
                // other label, BED ROOM.
                return Expect(room != null && room.Confidence <= 0.5 && room.Note.Contains("HOLDS 2 LABELS")
                        && notes.Contains("MERGED LOOP") && notes.Contains("BED ROOM"),
                    "room=" + (room == null ? "none" : room.Note) + " conf="
                    + $"{(room == null ? 0.0 : room.Confidence):0.00} notes='{Trunc(notes)}'");
            });

            Case(r, "trace: dimensions verify segments; a thickness dim sets the wall width", () =>
            {
                List<SourceShape> shapes = TraceRect(false);
                // d1 and d2 measure the full 8000 bottom side and the 6000 left side; for these
                // two dimensions the notes are expected to contain "2/2" and "match".
                shapes.Add(new SourceShape
                {
                    Id = "d1", Kind = "dimension", Measurement = 8000.0,
                    Pts = { new Point3d(0.0, 0.0, 0.0), new Point3d(8000.0, 0.0, 0.0) },
                    Anchor = new Point3d(4000.0, -800.0, 0.0)
                });
                shapes.Add(new SourceShape
                {
                    Id = "d2", Kind = "dimension", Measurement = 6000.0,
                    Pts = { new Point3d(0.0, 0.0, 0.0), new Point3d(0.0, 6000.0, 0.0) },
                    Anchor = new Point3d(-800.0, 3000.0, 0.0)
                });
                // d3 runs from 3885 to 4115, which is 230 across x = 4000, so it measures the
                // interior wall's thickness; the check expects 230 to replace the 150 passed to
                // Trace.
                shapes.Add(new SourceShape
                {
                    Id = "d3", Kind = "dimension", Measurement = 230.0,
                    Pts = { new Point3d(3885.0, 3000.0, 0.0), new Point3d(4115.0, 3000.0, 0.0) },
                    Anchor = new Point3d(4000.0, 3000.0, 0.0)
                });
                CandidateModel model = Trace(shapes, 200.0, 150.0);
                Candidate inner = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Wall && c.Role == "INT-WALLS");
                string notes = string.Join(" ", model.Notes);
                return Expect(inner != null && Math.Abs(inner.Width - 230.0) < 1.0 && notes.Contains("2/2") && notes.Contains("match"),
                    $"innerWidth={(inner == null ? 0.0 : inner.Width):0} notes='{Trunc(notes)}'");
            });
        }

        /// <summary>
        /// Registers the image, door-swing and single-line checks by method group instead of inline
        /// lambdas.
        /// </summary>
        private static void ImagePureCases(EvalHarness.Result r)
        {
            Case(r, "vision: canned reply parses; garbage fails closed", VisionCannedReplyParses);
            Case(r, "vision: a TRUNCATED reply (token cap mid-JSON) fails closed", VisionTruncatedReplyFailsClosed);
            Case(r, "vision: under/overshot corners snap onto the wall they meet (loops close)", VisionCornersSnapOntoWalls);
            Case(r, "vision: coverage report names the room labels that ended up outside every loop", VisionCoverageNamesOutsideLabels);
            Case(r, "vision: a poisoned dims-median scale is CORRECTED by the outer-wall footprint", VisionFootprintCorrectsPoisonedScale);
            Case(r, "vision: wobbly near-axis walls are SQUARED; true diagonals kept + counted", VisionWobblyWallsSquared);
            Case(r, "vision: canned plan -> walls/rooms/openings; wall matches printed dim", VisionCannedPlanClassified);
            Case(r, "vision: a printed dimension that contradicts the scale is flagged", VisionContradictingDimFlagged);
            Case(r, "vision: scale is the MEDIAN of every printed dim (one bad label ignored)", VisionScaleIsMedianOfDims);
            Case(r, "vision: skewed plan squared to a grid; printed dims set the spans (6000x4000)", VisionSkewedPlanSquared);
            Case(r, "vision: room boxes parse; written sizes parsed by the tool (feet-inches)", VisionRoomBoxesParse);
            Case(r, "vision: a wall the trace MISSED is drafted from the room box; door hole stays open", VisionMissedWallDraftedFromBox);
            Case(r, "vision: sloppy box edges snap/merge onto the real wall (no sliver rooms)", VisionBoxEdgesSnapToWalls);
            Case(r, "vision: an unappliable written size is flagged BY NAME, not staged silently", VisionUnappliableSizeFlagged);
            Case(r, "vision: under-traced plan -> rooms recovered at their WRITTEN sizes, all named", VisionUnderTracedRoomsRecovered);
            Case(r, "door swing: leaf opens INTO the room; AI hint + corner hinge respected", DoorSwingOpensIntoRoom);
            Case(r, "single-line: a bare gap in an EXTERIOR wall reads as a window, not a door", SingleLineExteriorGapIsWindow);
        }

        /// <summary>
        /// Parses a canned JSON reply into a plan, converts it to source shapes through one PxMap,
        /// and classifies them with a factor-1.0 calibration. The same plan and map instances are
        /// also handed to ImagePointsRule, and no further argument is supplied in the last
        /// position.
        /// </summary>
        private static CandidateModel ClassifyCannedImage(string json)
        {
            ImagePlan.PlanData plan = ImagePlan.Parse(json);
            ImagePlan.PxMap map = new ImagePlan.PxMap(Point3d.Origin, 10.0, 1000.0);
            return IngestClassifier.Classify(
                ImagePlan.ToShapes(plan, map),
                new Calibration { Factor = 1.0, Method = "image (canned)" },
                new IIngestRule[] { new SingleLineNetworkRule(230.0, 115.0), new ImagePointsRule(plan, map) },
                null);
        }

        /// <summary>
        /// Each adopt case rebuilds the sample at the origin with a default Calibration and runs
        /// Adopt from scratch, so cases cannot affect one another.
        /// </summary>
        private static void AdoptPureCases(EvalHarness.Result r)
        {
            Case(r, "adopt: double-line 2BHK -> merged walls at measured widths, EXT/INT by loops", () =>
            {
                List<Candidate> walls = AdoptCommands.Adopt(AdoptSample.Shapes(Point3d.Origin), new Calibration())
                    .Items.Where(c => c.Kind == CandidateKind.Wall).ToList();
                int ext = walls.Count(w => w.Role == "EXT-WALLS" && Math.Abs(w.Width - 230.0) < 5.0);
                int inner = walls.Count(w => w.Role == "INT-WALLS" && Math.Abs(w.Width - 115.0) < 5.0);
                // A total of 9 walls, with 4 exterior at 230 ± 5 and 5 interior at 115 ± 5, leaves
                // no room for a wall of any other role or width.
                return Expect(walls.Count == 9 && ext == 4 && inner == 5,
                    $"walls={walls.Count} ext230={ext} int115={inner} "
                    + "[" + string.Join(" | ", walls.Select(w => $"{w.Role}:{w.Width:0}")) + "]");
            });

            Case(r, "adopt: rooms named from labels, doors at the face gaps, column recovered", () =>
            {
                CandidateModel model = AdoptCommands.Adopt(AdoptSample.Shapes(Point3d.Origin), new Calibration());
                List<Candidate> rooms = model.Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                List<Candidate> doors = model.Items.Where(c => c.Kind == CandidateKind.Opening && c.Family == "door").ToList();
                // Every expected name must sit on a room whose path has at least 3 points, so a
                // named but degenerate room fails.
                bool allNamed = new[] { "LIVING", "KITCHEN", "BED ROOM", "MASTER BED", "TOILET" }
                    .All(nm => rooms.Any(c => c.Name == nm && c.Path.Count >= 3));
                string notes = string.Join(" ", model.Notes);
                // Besides the counts of 5 rooms, 4 doors and 1 column, the joined notes must
                // contain "4/4", "match", "layer map" and "A-WALL".
                bool ok = rooms.Count == 5 && allNamed && doors.Count == 4
                    && model.Items.Count(c => c.Kind == CandidateKind.Column) == 1
                    && notes.Contains("4/4") && notes.Contains("match") && notes.Contains("layer map")
                    && notes.Contains("A-WALL");
                return Expect(ok,
                    $"rooms=[{string.Join(",", rooms.Select(c => c.Name))}] doors={doors.Count} "
                    + "notes='" + Trunc(notes) + "'");
            });

            Case(r, "adopt: the unknown block is flagged for review, never dropped", () =>
            {
                CandidateModel model = AdoptCommands.Adopt(AdoptSample.Shapes(Point3d.Origin), new Calibration());
                // MERGED cases aside, MYSTERY-01 must be the single unclassified shape. It must
                // also appear under the review heading in Listing, so it is both kept in the model
                // and shown to whoever reviews it.
                return Expect(model.Unclassified.Count == 1 && model.Unclassified[0].Text == "MYSTERY-01"
                        && model.Listing().Contains("unclassified — review"),
                    $"unclassified={model.Unclassified.Count} "
                    + "[" + string.Join(",", model.Unclassified.Select(s => s.Text)) + "]");
            });
        }
    }
}

/*
 * Canned cases that each build a small input with a known answer, run one part of the plan-reading
 * pipeline on it, and report the outcome through Expect or a direct failure text. The image cases
 * take pixel plan data through PxMap, InstallRectifier, ToShapes and IngestClassifier in that
 * order. Other cases call DoorSwing.Resolve, the classifier on raw lines, or the SSE parser
 * directly. HostedDoorFixture draws walls and a hosted door into a database inside the caller's
 * transaction, then reads them back later through fresh transactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // Grades the plan-reading pipeline against canned inputs with known answers.
    internal static partial class EvalHarness
    {
        private sealed partial class CannedCases
        {
            // A room box whose measured size disagrees with the size printed in
            // it is flagged; a room box whose size agrees is not.
            internal string RoomSizeMismatch()
            {
                // Four outline walls plus a partition at x 560; the classifier must return all
                // five as walls.
                var pd = new ImagePlan.PlanData();
                foreach (double[] w in new[]
                    {
                        new[] { 100.0, 100.0, 900.0, 100.0 }, new[] { 900.0, 100.0, 900.0, 700.0 },
                        new[] { 900.0, 700.0, 100.0, 700.0 }, new[] { 100.0, 700.0, 100.0, 100.0 },
                        new[] { 560.0, 100.0, 560.0, 700.0 }
                    })
                {
                    pd.Walls.Add(new ImagePlan.AiWall { X1 = w[0], Y1 = w[1], X2 = w[2], Y2 = w[3] });
                }
                // KITCHEN spans 405 px but prints 3500, while HALL spans 340 px and prints 3400,
                // so only KITCHEN disagrees with its printed size. The check also rejects any note
                // that names HALL.
                pd.Rooms.Add(new ImagePlan.AiRoom { X1 = 100, Y1 = 100, X2 = 505, Y2 = 700, Name = "KITCHEN", SizeText = "3500 x 6000" });
                pd.Rooms.Add(new ImagePlan.AiRoom { X1 = 560, Y1 = 100, X2 = 900, Y2 = 700, Name = "HALL", SizeText = "3400 x 6000" });
                var geo = new ImagePlan.PxMap(Point3d.Origin, 10.0, 800.0);
                // The mismatch text is searched for in the rectifier's returned notes, not in the
                // classifier's.
                var notes = ImageCommands.InstallRectifier(geo, pd);
                var items = IngestClassifier.Classify(
                    ImagePlan.ToShapes(pd, geo),
                    new Calibration { Factor = 1.0, Method = "image (canned)" },
                    new IIngestRule[] { new SingleLineNetworkRule(230, 115), new ImagePointsRule(pd, geo) }).Items;
                int walls = items.Count(c => c.Kind == CandidateKind.Wall);
                string all = string.Join(" ", notes);
                return Expect(walls == 5 && all.Contains("ROOM SIZE MISMATCH: 'KITCHEN'") && !all.Contains("'HALL'"),
                    "walls=" + walls + " notes='" + Trunc(all) + "'");
            }

            // Three labelled room boxes around a partition with a door gap: the
            // missing partition piece is drafted from the room boxes at capped
            // confidence, every room and the door are recognised, and the notes
            // report the printed sizes and the room labels.
            internal string RoomBoxPartition()
            {
                // The partition at x 520 has a 90 px gap between y 380 and 470 that holds the
                // door, and no wall separates BED ROOM from KITCHEN along y 400. Only LIVING and
                // BED ROOM get labels, yet the notes must report all 3.
                var pd = ImagePlan.Parse(
                    "{\n" +
                    "  \"walls\": [\n" +
                    "    {\"x1\":100,\"y1\":100,\"x2\":900,\"y2\":100},\n" +
                    "    {\"x1\":900,\"y1\":100,\"x2\":900,\"y2\":700},\n" +
                    "    {\"x1\":900,\"y1\":700,\"x2\":100,\"y2\":700},\n" +
                    "    {\"x1\":100,\"y1\":700,\"x2\":100,\"y2\":100},\n" +
                    "    {\"x1\":520,\"y1\":100,\"x2\":520,\"y2\":380},\n" +
                    "    {\"x1\":520,\"y1\":470,\"x2\":520,\"y2\":700}\n" +
                    "  ],\n" +
                    "  \"rooms\": [\n" +
                    "    {\"x1\":100,\"y1\":100,\"x2\":520,\"y2\":700,\"name\":\"LIVING\",\"size_text\":\"4000 x 6000\"},\n" +
                    "    {\"x1\":520,\"y1\":100,\"x2\":900,\"y2\":400,\"name\":\"BED ROOM\",\"size_text\":\"4000 x 3000\"},\n" +
                    "    {\"x1\":520,\"y1\":400,\"x2\":900,\"y2\":700,\"name\":\"KITCHEN\",\"size_text\":\"4000 x 3000\"}\n" +
                    "  ],\n" +
                    "  \"openings\": [{\"x\":520,\"y\":425,\"width_px\":90,\"kind\":\"door\"}],\n" +
                    "  \"labels\": [\n" +
                    "    {\"x\":300,\"y\":400,\"text\":\"LIVING\"},\n" +
                    "    {\"x\":700,\"y\":250,\"text\":\"BED ROOM\"}\n" +
                    "  ],\n" +
                    "  \"dimensions\": [{\"x1\":100,\"y1\":700,\"x2\":900,\"y2\":700,\"text\":\"8000\",\"value_mm\":8000}]\n" +
                    "}");
                var geo = new ImagePlan.PxMap(Point3d.Origin, 10.0, 800.0);
                var installNotes = ImageCommands.InstallRectifier(geo, pd);
                var model = IngestClassifier.Classify(
                    ImagePlan.ToShapes(pd, geo),
                    new Calibration { Factor = 1.0, Method = "image (canned)" },
                    new IIngestRule[] { new SingleLineNetworkRule(230, 115), new ImagePointsRule(pd, geo) });
                // Rectifier notes go first and coverage notes last; CoverageNotes takes the
                // finished model, so it runs after Classify.
                model.Notes.InsertRange(0, installNotes);
                model.Notes.AddRange(ImagePlan.CoverageNotes(pd, geo, model));
                var walls = model.Items.Where(c => c.Kind == CandidateKind.Wall).ToList();
                var rooms = model.Items.Where(c => c.Kind == CandidateKind.Room).ToList();
                // The drafted BED ROOM/KITCHEN divider is expected at Y 4000 with length 4000.
                // This matches the 4000 width printed for both rooms rather than their raw 380 px
                // box width.
                var part = walls.FirstOrDefault(c =>
                    c.Path.Count >= 2 && c.Note.Contains("drafted from the room box")
                    && Math.Abs(c.Path[0].Y - 4000) < 5 && Math.Abs(WallBuilder.TotalLength(c.Path) - 4000) < 5);
                // The partition must come back as one 6000-long wall at X 5000, so its two pieces
                // are read as a single wall across the door gap. Together with the drafted piece,
                // it accounts for two of the six walls expected.
                var vert = walls.FirstOrDefault(c =>
                    c.Path.Count >= 2 && Math.Abs(c.Path[0].X - 5000) < 5
                    && Math.Abs(WallBuilder.TotalLength(c.Path) - 6000) < 5);
                // The 90 px opening must come out 900 wide and carry the AI vision note.
                var door = model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Opening && c.Family == "door");
                string notes = string.Join(" ", model.Notes);
                // The tiny slack above 0.65 absorbs floating-point error in the capped drafting
                // confidence.
                bool ok =
                    walls.Count == 6 && part != null &&
                    part.Confidence <= 0.650000001 &&   // drafting confidence stays capped
                    vert != null &&
                    rooms.Count == 3 &&
                    rooms.Any(c => c.Name == "LIVING") && rooms.Any(c => c.Name == "BED ROOM") &&
                    rooms.Any(c => c.Name == "KITCHEN") &&
                    door != null && Math.Abs(door.Width - 900) < 5 && door.Note.Contains("AI vision") &&
                    notes.Contains("DRAFTED") && notes.Contains("room size(s) written on the plan") &&
                    notes.Contains("all 3 room label(s)") && !notes.Contains("MERGED LOOP");
                return Expect(ok,
                    "walls=" + walls.Count + " part=" + (part == null ? "none" : "ok") +
                    " vert=" + (vert == null ? "none" : "ok") +
                    " rooms=[" + string.Join(",", rooms.Select(r => r.Name)) + "]" +
                    " door=" + (door == null ? "none" : door.Width.ToString("0")) +
                    " notes='" + Trunc(notes) + "'");
            }

            // Door swing: a door whose room lies above it swings one way, one
            // whose room lies below swings the other, a hint point overrides
            // that, and a drawn hinge point decides the hand.
            internal string DoorSwingSides()
            {
                // The door sits at (3000, 3000) along X, with normal +Y and width 900; rectBig
                // lies wholly above it and rectSmall wholly below.
                var ax = Vector3d.XAxis;
                var ny = new Vector3d(0, 1, 0);
                var mid = new Point3d(3000, 3000, 0);
                var rectBig = new List<IList<Point3d>> { new List<Point3d>
                {
                    new Point3d(0, 3000, 0), new Point3d(6000, 3000, 0),
                    new Point3d(6000, 6000, 0), new Point3d(0, 6000, 0) } };
                var rectSmall = new List<IList<Point3d>> { new List<Point3d>
                {
                    new Point3d(0, 0, 0), new Point3d(6000, 0, 0),
                    new Point3d(6000, 3000, 0), new Point3d(0, 3000, 0) } };
                // As this test reads the result, bit 2 is the swing side and bit 1 the hand. A
                // room above must leave bit 2 clear, and a room below must set it.
                int extBig = DoorSwing.Resolve(mid, ax, ny, 900, null, null, rectBig);
                int extSmall = DoorSwing.Resolve(mid, ax, ny, 900, null, null, rectSmall);
                // a hint point below the door flips the swing side
                int hinted = DoorSwing.Resolve(mid, ax, ny, 900,
                    new Point3d(3000, 2000, 0), null, rectBig);
                // a drawn hinge point at one jamb decides the hand
                int interior = DoorSwing.Resolve(mid, ax, ny, 900, null, null, rectBig,
                    new List<Point3d> { new Point3d(3450, 3000, 0) });
                // The hinge at (3450, 3000) is mid plus half the 900 width along X, the +X jamb,
                // and it must set bit 1.
                return Expect((extBig & 2) == 0 && (extSmall & 2) != 0 && (hinted & 2) != 0 && (interior & 1) != 0,
                    "extBig=" + extBig + " extSmall=" + extSmall + " hint=" + hinted + " interior=" + interior);
            }

            // A single-line outline with a gap in its bottom run: the gap in an
            // exterior run is read as a window.
            internal string ExteriorGapWindow()
            {
                // The bottom run stops at 2500 and resumes at 3500, leaving a 1000-wide gap in an
                // exterior run. A default Calibration is used here, unlike the image cases.
                var items = IngestClassifier.Classify(
                    new List<SourceShape>
                    {
                        IngLine("bl", 0, 0, 2500, 0, "P-SL"),
                        IngLine("br", 3500, 0, 6000, 0, "P-SL"),
                        IngLine("rt", 6000, 0, 6000, 4000, "P-SL"),
                        IngLine("tp", 6000, 4000, 0, 4000, "P-SL"),
                        IngLine("lf", 0, 4000, 0, 0, "P-SL")
                    },
                    new Calibration(),
                    new IIngestRule[] { new SingleLineNetworkRule(230, 115) }).Items;
                // Only the first opening found is checked.
                var opening = items.FirstOrDefault(c => c.Kind == CandidateKind.Opening);
                return Expect(opening != null && opening.Family == "window" && opening.Note.Contains("exterior"),
                    "opening=" + (opening == null ? "none" : opening.Family + " / " + opening.Note));
            }

            // Streamed thinking, tool_use and redacted_thinking blocks must all
            // be preserved with their text, signature and data.
            internal string ThinkingBlocksPreserved()
            {
                // Each string is one event payload in stream order. Block 0 is thinking, with a
                // text delta then a signature delta; block 1 is tool_use, with an empty-object
                // input delta; block 2 is redacted_thinking, with its data given only at block
                // start.
                System.Text.Json.Nodes.JsonArray events = LlmClient.ParseSseForTest(new[]
                {
                    "{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"thinking\",\"thinking\":\"\"}}",
                    "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"thinking_delta\",\"thinking\":\"plan the shell first\"}}",
                    "{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"signature_delta\",\"signature\":\"sig-abc123\"}}",
                    "{\"type\":\"content_block_stop\",\"index\":0}",
                    "{\"type\":\"content_block_start\",\"index\":1,\"content_block\":{\"type\":\"tool_use\",\"id\":\"tu_1\",\"name\":\"draw_wall\"}}",
                    "{\"type\":\"content_block_delta\",\"index\":1,\"delta\":{\"type\":\"input_json_delta\",\"partial_json\":\"{}\"}}",
                    "{\"type\":\"content_block_stop\",\"index\":1}",
                    "{\"type\":\"content_block_start\",\"index\":2,\"content_block\":{\"type\":\"redacted_thinking\",\"data\":\"opaque\"}}",
                    "{\"type\":\"content_block_stop\",\"index\":2}"
                });
                // All three blocks must come back in index order; each early return names the
                // first thing that went wrong.
                if (events.Count != 3)
                {
                    return "expected 3 preserved blocks (thinking, tool_use, redacted), got " +
                        events.Count + " — dropping thinking blocks is what terminated thinking-mode turns";
                }
                var think = events[0] as System.Text.Json.Nodes.JsonObject;
                // The text and signature arrive in separate deltas, so both must have been merged
                // onto the one block.
                if (think?["type"]?.GetValue<string>() != "thinking" ||
                    think["thinking"]?.GetValue<string>() != "plan the shell first" ||
                    think["signature"]?.GetValue<string>() != "sig-abc123")
                {
                    return "the thinking block lost its text or signature: " + events[0]?.ToJsonString();
                }
                if ((events[1] as System.Text.Json.Nodes.JsonObject)?["type"]?.GetValue<string>() != "tool_use")
                    return "the tool_use block after thinking was lost";
                var redact = events[2] as System.Text.Json.Nodes.JsonObject;
                return Expect(redact?["type"]?.GetValue<string>() == "redacted_thinking" &&
                    redact["data"]?.GetValue<string>() == "opaque",
                    "the redacted_thinking block must pass through verbatim: " + events[2]?.ToJsonString());
            }
        }

        // An exterior loop with one interior wall hosting a door.
        private sealed class HostedDoorFixture
        {
            /// <summary>
            /// Set by Build, and the query methods match walls and openings against it, so Build
            /// must run before them.
            /// </summary>
            public Guid InteriorWallId;

            internal void Build(Transaction tr, Database db)
            {
                // Closed loop: the last point repeats the first, giving a 6000 by 5000 exterior
                // rectangle.
                WallBuilder.CreateAxis(tr, db, new List<Point3d>
                {
                    new Point3d(190600, 0, 0), new Point3d(196600, 0, 0),
                    new Point3d(196600, 5000, 0), new Point3d(190600, 5000, 0),
                    new Point3d(190600, 0, 0)
                }, 200, "EXT-WALLS", false);
                // The interior wall at X 193600 runs the full 5000 height, 3000 in from each side.
                InteriorWallId = WallBuilder.CreateAxis(tr, db, new List<Point3d>
                {
                    new Point3d(193600, 0, 0), new Point3d(193600, 5000, 0)
                }, 150, "INT-WALLS", false);
                // The door is tied to the interior wall through HostId; PosDist 2500 equals half
                // that wall's 5000 length.
                OpeningStore.Save(tr, db, new OpeningRecord
                {
                    Id = Guid.NewGuid(), Family = "door", TypeKey = "single-swing",
                    HostId = InteriorWallId, PosDist = 2500, Width = 900, Hand = 0
                });
                // HealAll runs in the same transaction, after both walls and the door exist.
                WallHealer.HealAll(tr, db, null);
            }

            /// <summary>
            /// Opens its own transaction through Txn.Run; HasInteriorWall is the form to call
            /// inside a transaction the caller already holds.
            /// </summary>
            internal bool InteriorWallExists()
            {
                return Txn.Run<bool>(HasInteriorWall);
            }

            internal bool HasInteriorWall(Transaction tr, Database db)
            {
                return WallBuilder.EnumerateMasters(tr, db).Any(w => w.Id == InteriorWallId);
            }

            /// <summary>
            /// Same pattern: a fresh transaction here, or CountHostedOpenings inside an existing
            /// one.
            /// </summary>
            internal int HostedOpeningCount()
            {
                return Txn.Run<int>(CountHostedOpenings);
            }

            internal int CountHostedOpenings(Transaction tr, Database db)
            {
                return OpeningStore.LoadAll(tr, db).Count(o => o.HostId == InteriorWallId);
            }
        }
    }
}

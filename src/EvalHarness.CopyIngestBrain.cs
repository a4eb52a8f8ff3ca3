/*
 * Evaluation cases that drive the drawing tools end to end and then read the drawing's stores back
 * to check the result. The copy_objects case builds a source plan inside a transaction, calls the
 * tool through ToolRegistry.Execute, and then queries walls, rooms, components and openings by
 * coordinate range. The ingest case stages candidates into the shared IngestSession.Current,
 * reviews them, and builds them, then checks each candidate's BuiltId against the stores. The
 * brain cases only exercise RulesKb parsing, rendering and file loading, and ArchitectBrain prompt
 * composition. BuildSyntheticModel seeds a two-bay walled building with a stair, but only when the
 * drawing has no wall masters yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        // ── copy_objects tool: every object kind repositions by the delta, the window
        // is reconstructed at the destination from the plan, the source stays intact,
        // and a destination on the source is refused. This is the raw-database copy —
        // no TYPESTRAY insert — which is why it OBEYS the modeler contract (the
        // defect generator-B reverted an autonomous block copy across v0.25.3).
        private static void CopyObjectsCase(Result r)
        {
            // The same window is sent twice: first with no destination, which must be refused,
            // then with dest_x/dest_y. The check ranges below bracket the source at about x
            // 256000–260000 and the destination east of 261000, so the copy and the source can be
            // told apart by X alone.
            Case(r, "field: copy_objects reconstructs the windowed plan at the destination (source kept)", () =>
            {
                MelbelixTypes.RegisterAll();
                // The room id is made before the transaction so the sofa's RoomId can point at it;
                // the later link check needs the copy to carry a different id.
                var roomId = Guid.NewGuid();
                // Source plan: a 6x3 m exterior wall, a door in its south side, a room.
                WallReactor.Suspend();
                try
                {
                    Txn.Run((tr, db) =>
                    {
                        // A closed axis: five points whose last repeats the first, forming a 4000
                        // x 3000 rectangle at width 200 on EXT-WALLS.
                        WallBuilder.CreateAxis(tr, db, new List<Point3d>
                        {
                            new Point3d(256000, 0, 0), new Point3d(260000, 0, 0),
                            new Point3d(260000, 3000, 0), new Point3d(256000, 3000, 0),
                            new Point3d(256000, 0, 0)
                        }, 200, "EXT-WALLS");
                        // Healing runs before the host lookup so the door search sees the joined
                        // wall masters.
                        WallHealer.HealAll(tr, db);
                        // (258000, 0) is the midpoint of the south side; dPos is the door's
                        // distance along that host. If no host is found the door is silently
                        // skipped, and copyOpening later fails.
                        if (OpeningStore.FindHostWall(tr, db, new Point3d(258000, 0, 0),
                            out var dHost, out var dPos, out _, out _))
                        {
                            OpeningStore.Save(tr, db, new OpeningRecord
                            {
                                Id = Guid.NewGuid(), Family = "door",
                                TypeKey = TypeCatalog.Default("door")?.Key ?? "",
                                HostId = dHost, PosDist = dPos, Width = 900, Hand = 0
                            });
                            // A second heal after the opening is saved, so the walls reflect the
                            // new door.
                            WallHealer.HealAll(tr, db);
                        }
                        var room = new RoomRecord
                        {
                            Id = roomId, Name = "Copy Room", Type = "study",
                            Seed = new Point3d(258000, 1500, 0),
                            TagLoc = new Point3d(258000, 1500, 0), HasTag = true
                        };
                        // The boundary is inset 100 mm from the wall axis, which is half the 200
                        // wall width: 256100..259900 by 100..2900.
                        room.Boundary.AddRange(new[]
                        {
                            new Point3d(256100, 100, 0), new Point3d(259900, 100, 0),
                            new Point3d(259900, 2900, 0), new Point3d(256100, 2900, 0)
                        });
                        // Boundary doors are collected after the door is saved, so the room
                        // records it.
                        room.Doors = RoomBuilder.FindBoundaryDoors(tr, db, room.Boundary);
                        RoomStore.Save(tr, db, room);
                        RoomBuilder.Draw(tr, db, room);
                        // A free-standing component (affordance proxy): sofa at the room.
                        var comp = new ComponentRecord
                        {
                            Id = Guid.NewGuid(), Family = "sofa", TypeKey = "procedural",
                            Position = new Point3d(258000, 2400, 0),
                            Rotation = Math.PI, Layer = "A-FURN", RoomId = roomId
                        };
                        // The sofa sits at x 258000, rotated by pi, on A-FURN, and is linked to
                        // the room through RoomId.
                        ComponentStore.Save(tr, db, comp);
                        ComponentBuilder.Draw(tr, db, comp);
                    });
                }
                finally { WallReactor.Resume(); }

                // Self-copy refusal (direct executor call)
                var refused = ToolRegistry.Execute("copy_objects", new JsonObject
                {
                    ["corners"] = new JsonArray(new JsonArray(255800, -200), new JsonArray(260200, 3200))
                });
                // A pass needs both the "error" prefix and the word "itself", so a failure for
                // some other reason is not counted as the refusal.
                bool refusedOk = refused.StartsWith("error") && refused.Contains("itself");

                // Genuine copy 6000 mm east
                var copyArgs = new JsonObject
                {
                    ["corners"] = new JsonArray(new JsonArray(255800, -200), new JsonArray(260200, 3200)),
                    ["dest_x"] = 262000, ["dest_y"] = -200
                };
                // and that the SOURCE window is untouched (both copies exist)
                var copy = ToolRegistry.Execute("copy_objects", copyArgs);
                // An errored copy ends the case early, because every check below depends on it.
                if (copy.StartsWith("error")) return "copy failed: " + Trunc(copy);

                // A wall copy counts only if all of its centerline points lie between 261500 and
                // 267000, which excludes the source masters at 256000..260000.
                bool wallMasterCopy = Txn.Run((tr, db) =>
                {
                    var newMasters = WallBuilder.EnumerateMasters(tr, db);
                    return newMasters.Any(w => w.Centerline.Count >= 2 &&
                        w.Centerline.All(p => p.X > 261500 && p.X < 267000));
                });
                // The copy is found by the shared name plus a seed east of 261000, since the
                // source seed is at 258000.
                var copyRoom = Txn.Run((tr, db) =>
                    RoomStore.LoadAll(tr, db).FirstOrDefault(x =>
                        x.Name == "Copy Room" && x.Seed.X > 261000));
                // The sofa copy must land between 263000 and 266000; the source sofa at 258000
                // falls outside that range.
                bool furnCopy = Txn.Run((tr, db) =>
                    ComponentStore.LoadAll(tr, db).Any(c => c.Family == "sofa" &&
                        c.Position.X > 263000 && c.Position.X < 266000));
                // The door reconstructed on the destination copy's host, near x ~ 263000.
                bool copyOpening = Txn.Run((tr, db) =>
                {
                    // Each opening's position is rebuilt from its host centerline and PosDist, so
                    // a pass means the door was re-hosted on a copied wall, not just moved.
                    foreach (var o in OpeningStore.LoadAll(tr, db))
                    {
                        var h = WallBuilder.GetMaster(tr, db, o.HostId);
                        // Openings whose HostId resolves to no master are skipped rather than
                        // failing the scan.
                        if (h == null) continue;
                        // The door must lie within 500 mm of y = 0, which is the copied south
                        // wall.
                        if (WallBuilder.PointAtDist(h.Centerline, o.PosDist, out var p, out _) &&
                            p.X > 263000 && p.X < 266000 && Math.Abs(p.Y) < 500) return true;
                    }
                    return false;
                });
                // The source room must still exist west of 261000, which shows the copy did not
                // move it.
                bool sourceKept = Txn.Run((tr, db) =>
                    RoomStore.LoadAll(tr, db).Any(x =>
                        x.Name == "Copy Room" && x.Seed.X < 261000));
                // The short circuit avoids dereferencing a missing copy room; a pass requires a
                // component relinked to the copy's new room id.
                bool compLinksCopy = copyRoom != null && Txn.Run((tr, db) =>
                    ComponentStore.LoadAll(tr, db).Any(c => c.RoomId == copyRoom.Id));

                // Besides every structural flag, the tool's report must say "source untouched";
                // the message lists each flag so the failing one is visible.
                return Expect(refusedOk && wallMasterCopy && copyRoom != null && furnCopy &&
                    copyOpening && sourceKept && compLinksCopy && copy.Contains("source untouched"),
                    $"refused={refusedOk} walls={wallMasterCopy} room={copyRoom != null} furn={furnCopy} " +
                    $"opening={copyOpening} srcKept={sourceKept} link={compLinksCopy}: {Trunc(copy)}");
            });
        }

        // ── Ingest tools (v0.27.0): stage -> list/review -> confirm-gated build, and
        // the record is what builds — review reject excludes at build time, and the
        // consuming-run discipline applies like every other executor tool.
        private static void IngestToolCases(Result r)
        {
            Case(r, "ingest tools: stage wall/opening/room -> review -> confirm-gated build", () =>
            {
                // A fresh CandidateModel replaces any earlier session, so only the three items
                // staged here exist; the ingest tools act on IngestSession.Current.
                IngestSession.Current = new CandidateModel { SourceDesc = "eval tool session" };
                // Wall from x 80000 to 86000 along y = 0, 230 wide.
                var stagedWall = ToolRegistry.Execute("ingest_stage", new JsonObject
                {
                    ["kind"] = "wall",
                    ["points"] = new JsonArray(new JsonArray(80000, 0), new JsonArray(86000, 0)),
                    ["width_mm"] = 230, ["role"] = "EXT-WALLS"
                });
                // The opening at (83000, 0) is the midpoint of that staged wall's axis.
                var stagedOpening = ToolRegistry.Execute("ingest_stage", new JsonObject
                {
                    ["kind"] = "opening", ["x"] = 83000, ["y"] = 0, ["width_mm"] = 900
                });
                // The room polygon is inset 100 mm from the wall line on the south side.
                var stagedRoom = ToolRegistry.Execute("ingest_stage", new JsonObject
                {
                    ["kind"] = "room", ["name"] = "Tool room", ["room_type"] = "store",
                    ["points"] = new JsonArray(new JsonArray(80100, 100), new JsonArray(85900, 100),
                                               new JsonArray(85900, 3900), new JsonArray(80100, 3900))
                });
                if (stagedWall.StartsWith("error") || stagedOpening.StartsWith("error") || stagedRoom.StartsWith("error"))
                    return "staging failed: " + Trunc(stagedWall) + " | " + Trunc(stagedOpening) + " | " + Trunc(stagedRoom);

                // The model is held locally because the session is cleared before returning, and
                // the item objects are read after the tools run.
                var model = IngestSession.Current;
                var room = model.Items.First(c => c.Kind == CandidateKind.Room);
                // Review: reject the room — it must then be excluded from the build.
                var rejected = ToolRegistry.Execute("ingest_review",
                    new JsonObject { ["action"] = "reject", ["label"] = room.Label });
                // The status is read from the same item object the tool acted on, so the reject
                // must change the staged item in place.
                if (room.Status != CandidateStatus.Rejected)
                    return "review reject did not take: " + Trunc(rejected);
                // A second identical reject is sent and its output discarded; the build checks
                // below still require the room to stay excluded.
                ToolRegistry.Execute("ingest_review",
                    new JsonObject { ["action"] = "reject", ["label"] = room.Label });

                // Build without confirm is a visible no-op refusal.
                var refused = ToolRegistry.Execute("ingest_build", new JsonObject());
                // A pass requires both the "error" prefix and a mention of confirm; anything else
                // means the build ran unconfirmed.
                if (!refused.StartsWith("error") || !refused.Contains("confirm"))
                    return "ingest_build ran WITHOUT confirmation: " + Trunc(refused);

                // Build with confirm: wall + opening materialize, room excluded.
                var built = ToolRegistry.Execute("ingest_build", new JsonObject { ["confirm"] = true });
                var wall = model.Items.First(c => c.Kind == CandidateKind.Wall);
                var door = model.Items.First(c => c.Kind == CandidateKind.Opening);
                // Guid.Empty means the item was never built; the short circuit skips the store
                // lookup in that case.
                bool wallT = wall.BuiltId != Guid.Empty &&
                    Txn.Run((tr, db) => WallBuilder.GetMaster(tr, db, wall.BuiltId) != null);
                bool doorT = door.BuiltId != Guid.Empty &&
                    Txn.Run((tr, db) => OpeningStore.LoadAll(tr, db).Any(o => o.Id == door.BuiltId));
                // roomT must come out false: the rejected room must not exist under its BuiltId
                // with that name.
                bool roomT = room.BuiltId != Guid.Empty &&
                    Txn.Run((tr, db) => RoomStore.LoadAll(tr, db).Any(x =>
                        x.Id == room.BuiltId && x.Name == "Tool room"));
                IngestSession.Current = null;
                return Expect(wallT && doorT && !roomT && built.Contains("built and verified"),
                    $"wall={wallT} door={doorT} room={roomT} report: {Trunc(built)}");
            });
        }

        // ── Brain package cases (v0.29.0): the rules knowledge base + the brain
        // toggle's prompt contract — everything here runs with no AutoCAD and no
        // network.

        private static void BrainPureCases(Result r)
        {
            // The KB needs at least 12 rules, and each entry of RequiredCategories needs at least
            // one rule.
            Case(r, "brain: shipped KB parses and covers every §2 category", () =>
            {
                var kb = RulesKb.Parse(RulesKb.DefaultJson());
                if (kb.Count < 12) return $"expected a substantive KB, got only {kb.Count} rules";
                foreach (var cat in RulesKb.RequiredCategories)
                {
                    if (!kb.Any(k => k.Category == cat))
                        return $"category '{cat}' has no rules in the shipped KB";
                }
                return null;
            });
            Case(r, "brain: KB grounding — the stair-width rule carries its citable id + 900 mm value", () =>
            {
                var kb = RulesKb.Parse(RulesKb.DefaultJson());
                // Finds a staircase rule whose Values hold min_width_mm equal to 900.
                var stair = kb.FirstOrDefault(k =>
                    k.Category == "staircase" && k.Values.TryGetValue("min_width_mm", out var v) && v == 900);
                if (stair == null) return "no staircase rule with min_width_mm=900 in the shipped KB";
                // Rendering with an empty note must show the id in square brackets and the value
                // as key=value.
                var block = RulesKb.Render(kb, "");
                return Expect(block.Contains("[" + stair.Id + "]") && block.Contains("min_width_mm=900"),
                    "the rendered KB block lost the rule id or its 900 mm value");
            });
            Case(r, "brain: toggle ON wraps the persona + KB around the executor prompt; OFF leaves it untouched", () =>
            {
                // Enabled is shared state, so the old value is put back in the finally whatever
                // the outcome.
                var wasOn = ArchitectBrain.Enabled;
                try
                {
                    ArchitectBrain.Enabled = false;
                    // OFF must return the base prompt string unchanged.
                    if (ArchitectBrain.ComposeSystemPrompt("BASE-EXECUTOR-RULES") != "BASE-EXECUTOR-RULES")
                        return "brain OFF changed the executor prompt";
                    ArchitectBrain.Enabled = true;
                    var on = ArchitectBrain.ComposeSystemPrompt("BASE-EXECUTOR-RULES");
                    if (!on.Contains("ARCHITECT BRAIN")) return "brain ON prompt has no architect persona";
                    // ON must keep the base rules inside the composed prompt, not replace them.
                    if (!on.Contains("BASE-EXECUTOR-RULES"))
                        return "the persona dropped the executor working rules (free-draw risk)";
                    if (!on.Contains("RULES KB")) return "brain ON prompt has no rules KB block";
                    return null;
                }
                finally { ArchitectBrain.Enabled = wasOn; }
            });
            Case(r, "brain: KB extends with a new rule from a file — no recompile", () =>
            {
                // Fixed temp file name; the finally deletes it and ignores any delete failure.
                var path = Path.Combine(Path.GetTempPath(), "cceval-kb-extend.json");
                try
                {
                    File.WriteAllText(path,
                        "{ \"rules\": [ { \"id\": \"TEST-99\", \"category\": \"circulation\", " +
                        "\"text\": \"eval-only rule\", \"values\": { \"min_width_mm\": 1234 } } ] }");
                    // An empty note means no fallback happened; any text in the note makes the
                    // case fail.
                    var kb = RulesKb.LoadFrom(path, out var note);
                    if (note.Length > 0) return "a valid override file produced a fallback note: " + note;
                    var block = RulesKb.Render(kb, note);
                    return Expect(block.Contains("[TEST-99]") && block.Contains("min_width_mm=1234"),
                        "the file-loaded rule is missing from the rendered KB block");
                }
                finally { try { File.Delete(path); } catch { } }
            });
            Case(r, "brain: garbage KB fails closed; a broken override falls back visibly", () =>
            {
                // Garbage KB → fail closed, never guess.
                try
                {
                    // Only InvalidOperationException counts as the expected failure; any other
                    // exception type escapes the case.
                    RulesKb.Parse("not json at all");
                    return "garbage JSON parsed instead of throwing";
                }
                catch (InvalidOperationException) { }
                try
                {
                    // Valid JSON whose rule has no id must also throw.
                    RulesKb.Parse("{ \"rules\": [ { \"category\": \"staircase\", \"text\": \"no id\" } ] }");
                    return "an id-less (uncitable) rule parsed instead of throwing";
                }
                catch (InvalidOperationException) { }
                // A broken OVERRIDE loads with a visible fallback note — never silent,
                // never a brain with no rules at all.
                var path = Path.Combine(Path.GetTempPath(), "cceval-kb-broken.json");
                try
                {
                    // A truncated JSON file. LoadFrom must still return rules and set a non-empty
                    // note explaining the fallback.
                    File.WriteAllText(path, "{ broken");
                    var kb = RulesKb.LoadFrom(path, out var note);
                    if (kb.Count == 0) return "a broken override left the brain with no rules at all";
                    return Expect(note.Length > 0, "the fallback to built-in rules was silent");
                }
                finally { try { File.Delete(path); } catch { } }
            });
        }

        /// <summary>
        /// Each call parses the default JSON again and returns a new list.
        /// </summary>
        private static List<KbRule> CircKb() => RulesKb.Parse(RulesKb.DefaultJson());

        // ── Synthetic building model (no OPENDWG needed / reproducible) ──────────
        private static bool BuildSyntheticModel()
        {
            // Set inside the lambda; it stays false when the drawing already has walls.
            bool built = false;
            WallReactor.Suspend();
            try
            {
                Txn.Run((tr, db) =>
                {
                    // An early return when any wall master exists keeps repeated calls from
                    // stacking a second model.
                    if (WallBuilder.EnumerateMasters(tr, db).Count > 0) return;
                    // The harness's OPENDWG (table-view corridor stair) switches the
                    // process-global Melbelix Type to Table for its whole lifetime, and
                    // the synthetic model's casings are row-built. MelbelixTypes.
                    // RegisterAll applies the PERSISTED flavor — so this is
                    // "reproducible", user setting included (the bare upcast these
                    // eval stairs pick is caption-exact in EITHER flavor).
                    MelbelixTypes.RegisterAll();
                    // Exterior loop of 8000 x 6000 at width 200, closed by repeating the first
                    // point.
                    WallBuilder.CreateAxis(tr, db, new List<Point3d>
                    {
                        new Point3d(0, 0, 0), new Point3d(8000, 0, 0),
                        new Point3d(8000, 6000, 0), new Point3d(0, 6000, 0), new Point3d(0, 0, 0)
                    }, 200, "EXT-WALLS");
                    // An interior wall at x 4000 splits the plan into two 4000 x 6000 bays.
                    WallBuilder.CreateAxis(tr, db, new List<Point3d>
                    {
                        new Point3d(4000, 0, 0), new Point3d(4000, 6000, 0)
                    }, 150, "INT-WALLS");
                    // Healing joins the interior wall to the exterior loop before the stair is
                    // placed.
                    WallHealer.HealAll(tr, db);
                    string serr = StairCommands.CreateStair(tr, db,
                        new List<Point3d> { new Point3d(500, 500, 0), new Point3d(500, 2500, 0) },
                        3000, 1000, 0, "");
                    // The error check ignores case; throwing aborts the transaction so a
                    // half-built model is not kept.
                    if (serr.StartsWith("error", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("synthetic stair failed: " + serr);
                    built = true;
                });
            }
            finally { WallReactor.Resume(); }
            // True only when this call created the model.
            return built;
        }
    }
}

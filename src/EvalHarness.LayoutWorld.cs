/*
 * Three evaluation cases drive the drawing through ToolRegistry tool calls, read the results back
 * with Txn.Run transactions, and return either an early failure message or Expect's verdict. The
 * layout case fills the shared IngestSession with generate_layout and tests the replace guard and
 * the confirm requirement. It then checks that every accepted candidate became a real wall,
 * opening, room or room-owned component. The wall-follow case sets up two rooms split by an
 * interior wall, moves that wall with edit_wall, and checks which furniture moved. The duplicate
 * case stages a hand-built candidate model over pre-placed furniture to test adoption, refusal and
 * a plain build.
 */
#nullable enable
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FentaLix;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        // ---- deterministic layout -> build ----
        // The instant house: one tool spans wall-insert -> room-draw ->
        // furnish -> quality gate, end to end. The replace guard and the
        // resulting model ARE the contract, so both are exercised.
        private static void LayoutBuildCase(Result r) => Case(r,
            "layout: generate 2BHK @x=222000 -> replace guard -> build -> all real, no BuildErrors",
            () =>
            {
                // The replace guard tested below refuses generate_layout while an unbuilt session
                // exists, so a session left over from another case would make this first call
                // fail.
                IngestSession.Current = null; // the case is SELF-CONTAINED: session state is shared
                // The 9600 mm wide footprint at base_x 222000 spans x 222000 to 231600, which
                // stays apart from the x 240000+ and 250000+ geometry the other cases draw.
                var g = FentaLix.ToolRegistry.Execute("generate_layout", new System.Text.Json.Nodes.JsonObject
                {
                    ["bhk"] = 2, ["width_mm"] = 9600, ["depth_mm"] = 9400,
                    ["base_x"] = 222000, ["base_y"] = 0,
                });
                // The generated model is read back from the session, not parsed from the tool's
                // reply string.
                var m = IngestSession.Current;
                if (g.StartsWith("error") || m == null) return "generate_layout failed: " + Trunc(g);
                // The generator's output is fixed, so any candidate not in the Accepted state
                // fails the case before building.
                if (m.Items.Any(c => c.Status != CandidateStatus.Accepted)) return "generated candidates must stage as ACCEPTED (deterministic output)";

                // replace guard: an unbuilt session is a hard refusal
                var g2 = FentaLix.ToolRegistry.Execute("generate_layout", new System.Text.Json.Nodes.JsonObject { ["bhk"] = 1 });
                // The second call passes only bhk and must come back as an error mentioning
                // replace; anything else means model m was overwritten while still unbuilt.
                if (!(g2.StartsWith("error") && g2.Contains("replace"))) return "an unbuilt session was silently replaced: " + Trunc(g2);

                // confirm() is the human's only entry — refused without it
                if (!FentaLix.ToolRegistry.Execute("ingest_build", new System.Text.Json.Nodes.JsonObject()).StartsWith("error")) return "ingest_build ran without confirmation";
                var build = FentaLix.ToolRegistry.Execute("ingest_build", new System.Text.Json.Nodes.JsonObject { ["confirm"] = true });

                // A candidate counts as bad when it is accepted but has no built id or carries
                // build error text, and zero are allowed.
                var bad = m.Items.Count(c => c.Status == CandidateStatus.Accepted && (c.BuiltId == System.Guid.Empty || c.BuildError.Length > 0));
                // Each wall candidate's BuiltId must resolve to a wall master in the drawing;
                // Txn.Run hands back the lambda's bool.
                bool walls = Txn.Run((tr, db) => m.Items.Where(c => c.Kind == CandidateKind.Wall).All(c => WallBuilder.GetMaster(tr, db, c.BuiltId) != null));
                // The stored opening ids go into a hash set so each opening candidate's BuiltId is
                // a set lookup.
                bool opens = Txn.Run((tr, db) => { var ids = new System.Collections.Generic.HashSet<System.Guid>(FentaLix.OpeningStore.LoadAll(tr, db).Select(o => o.Id)); return m.Items.Where(c => c.Kind == CandidateKind.Opening).All(c => ids.Contains(c.BuiltId)); });
                bool rooms = Txn.Run((tr, db) => { var ids = new System.Collections.Generic.HashSet<System.Guid>(FentaLix.RoomStore.LoadAll(tr, db).Select(x => x.Id)); return m.Items.Where(c => c.Kind == CandidateKind.Room).All(c => ids.Contains(c.BuiltId)); });
                int doors = m.Items.Count(c => c.Kind == CandidateKind.Opening && c.Family == "door");
                int wins = m.Items.Count(c => c.Kind == CandidateKind.Opening && c.Family == "window");
                var furn = m.Items.Where(c => c.Kind == CandidateKind.Furniture).ToList();
                // Fewer than 15 furniture candidates fails at once and skips the transaction,
                // because && short-circuits; otherwise every piece must be a stored component with
                // a non-empty RoomId.
                bool furnishedOwned = furn.Count >= 15 && Txn.Run((tr, db) => { var cs = FentaLix.ComponentStore.LoadAll(tr, db); return furn.All(c => cs.Any(x => x.Id == c.BuiltId && x.RoomId != System.Guid.Empty)); });
                // At least three openings must carry a TypeKey, and each built record must keep
                // that same TypeKey.
                bool typed = Txn.Run((tr, db) => { var recs = FentaLix.OpeningStore.LoadAll(tr, db); var typedOps = m.Items.Where(c => c.Kind == CandidateKind.Opening && c.TypeKey.Length > 0).ToList(); return typedOps.Count >= 3 && typedOps.All(c => recs.Any(o => o.Id == c.BuiltId && o.TypeKey == c.TypeKey)); });
                // The session is cleared before the verdict so later cases start without this
                // model.
                IngestSession.Current = null;
                // The build reply must also contain both report phrases; the message lists every
                // flag so a failure shows which check broke.
                return Expect(bad == 0 && walls && opens && rooms && doors >= 8 && wins >= 5
                    && furnishedOwned && typed
                    && build.Contains("built and verified") && build.Contains("QUALITY GATE"),
                    $"bad={bad} walls={walls} openings={opens} rooms={rooms} doors={doors} " +
                    $"windows={wins} furn={furn.Count}/{furnishedOwned} typed={typed} report: {Trunc(build)}");
            });

        private static void FurnitureFollowCase(Result r) => Case(r,
            "field: edit_wall re-homes the furniture the wall moved over (no churn)",
            () =>
            {
                // Types are registered before any procedural component is drawn or its preset
                // resolved.
                MelbelixTypes.RegisterAll();
                var roomId = System.Guid.NewGuid();
                var wardrobeId = System.Guid.NewGuid();
                var bedId = System.Guid.NewGuid();
                // Setup runs with the WallReactor suspended; finally resumes it even when setup
                // throws.
                FentaLix.WallReactor.Suspend();
                try
                {
                    Txn.Run((tr, db) =>
                    {
                        // The first point is repeated to close the 6000 x 4000 outer rectangle.
                        var boundary = new System.Collections.Generic.List<Point3d>
                            { new Point3d(240000,0,0), new Point3d(246000,0,0), new Point3d(246000,4000,0), new Point3d(240000,4000,0), new Point3d(240000,0,0) };
                        WallBuilder.CreateAxis(tr, db, boundary, 200, "EXT-WALLS", false);
                        // The 150 mm interior wall at x 243000 splits the box into two 3000 mm
                        // halves.
                        WallBuilder.CreateAxis(tr, db, new System.Collections.Generic.List<Point3d>
                            { new Point3d(243000,0,0), new Point3d(243000,4000,0) }, 150, "INT-WALLS", false);
                        WallHealer.HealAll(tr, db);
                        var rec = new FentaLix.RoomRecord { Id = roomId, Name = "Study A", Type = "study",
                            Seed = new Point3d(241000, 2000, 0), TagLoc = new Point3d(241000, 2000, 0), HasTag = true };
                        // Study A runs from the exterior wall's inner face (240000 + 100) to the
                        // interior wall's west face (243000 - 75 = 242925).
                        rec.Boundary.AddRange(new[] { new Point3d(240100, 100, 0), new Point3d(242925, 100, 0),
                            new Point3d(242925, 3900, 0), new Point3d(240100, 3900, 0) });
                        FentaLix.RoomStore.Save(tr, db, rec);
                        FentaLix.RoomBuilder.Draw(tr, db, rec);
                        // a neighbouring room the wall also walks into, so
                        // the INTERIOR wall stays a legal move
                        var rec2 = new FentaLix.RoomRecord { Id = System.Guid.NewGuid(), Name = "Study B", Type = "study",
                            Seed = new Point3d(244500, 2000, 0), TagLoc = new Point3d(244500, 2000, 0), HasTag = true };
                        // Study B starts at the interior wall's east face, 243000 + 75 = 243075,
                        // and ends at 245900.
                        rec2.Boundary.AddRange(new[] { new Point3d(243075, 100, 0), new Point3d(245900, 100, 0),
                            new Point3d(245900, 3900, 0), new Point3d(243075, 3900, 0) });
                        FentaLix.RoomStore.Save(tr, db, rec2);
                        FentaLix.RoomBuilder.Draw(tr, db, rec2);
                        // The wardrobe at x 242570, turned 90 degrees, sits just west of the wall
                        // face at 242925. Moving the wall to 242000 leaves the wardrobe outside
                        // the shrunken Study A, so it must be re-placed.
                        var w = new FentaLix.ComponentRecord { Id = wardrobeId, Family = "wardrobe", TypeKey = "procedural",
                            Position = new Point3d(242570, 2000, 0), Rotation = System.Math.PI / 2, Layer = "A-FURN", RoomId = roomId };
                        FentaLix.ComponentStore.Save(tr, db, w);
                        FentaLix.ComponentBuilder.Draw(tr, db, w);
                        // a bed BESIDE the wall, clear of it and of the block
                        var b = new FentaLix.ComponentRecord { Id = bedId, Family = "bed-double", TypeKey = "procedural",
                            Position = new Point3d(240900, 2000, 0), Rotation = 0, Layer = "A-FURN", RoomId = roomId };
                        FentaLix.ComponentStore.Save(tr, db, b);
                        FentaLix.ComponentBuilder.Draw(tr, db, b);
                    });
                }
                finally { FentaLix.WallReactor.Resume(); }

                // move the interior wall 1000mm WEST — the wardrobe is reached
                var after = FentaLix.ToolRegistry.Execute("edit_wall", new System.Text.Json.Nodes.JsonObject
                {
                    ["at"] = new System.Text.Json.Nodes.JsonArray(
                        new System.Text.Json.Nodes.JsonArray(243000, 2000)),
                    ["points"] = new System.Text.Json.Nodes.JsonArray(
                        new System.Text.Json.Nodes.JsonArray(242000, 0),
                        new System.Text.Json.Nodes.JsonArray(242000, 4000)),
                });
                // edit_wall picks the wall at (243000, 2000) and gives it the new axis x = 242000.
                if (after.StartsWith("error")) return "edit_wall failed: " + Trunc(after);

                // These are assigned inside the transaction lambda and checked once it returns.
                FentaLix.ComponentRecord? w0 = null, b0 = null;
                System.Collections.Generic.List<Point3d>? boundary1 = null;
                Txn.Run((tr, db) =>
                {
                    w0 = FentaLix.ComponentStore.Load(tr, db, wardrobeId);
                    b0 = FentaLix.ComponentStore.Load(tr, db, bedId);
                    boundary1 = FentaLix.RoomStore.LoadAll(tr, db).First(x => x.Id == roomId).Boundary;
                });
                if (w0 == null || b0 == null || boundary1 == null) return "records vanished after the wall edit";

                // With the wall at 242000, its west face is 241925, so Study A's east edge must
                // drop from 242925 to below 242050.
                bool movedGeom = boundary1.Max(p => p.X) < 242050;
                var defs = PresetRouting.Resolve("wardrobe");
                // All four footprint corners, rotated by the stored Rotation, must lie inside the
                // new boundary, not just the centre point.
                bool wardrobeInside = PlacementGeometry.RectCorners(w0.Position, defs.Footprint.Width, defs.Footprint.Depth, w0.Rotation).All(p => RoomGeometry.Contains(boundary1, p));
                // the lone piece was already clear of every wall: WHERE it
                // stands is a human decision and the tool must leave it
                bool bedStayed = b0.Position.DistanceTo(new Point3d(240900, 2000, 0)) < 1.0;
                // The tool reply must say it re-placed furniture, so the move is reported as well
                // as done.
                bool reported = after.Contains("re-placed");
                return Expect(movedGeom && wardrobeInside && bedStayed && reported,
                    $"shrunk={movedGeom} wardrobeIn={wardrobeInside} bedStayed={bedStayed} " +
                    $"reported={reported}: {Trunc(after)}");
            });

        private static void DuplicateFurnitureCase(Result r) => Case(r,
            "field: ingest_build never doubles furniture — overlap adopts, cross-family refuses",
            () =>
            {
                MelbelixTypes.RegisterAll();
                // The existing sofa has no RoomId, and no room lies near the zone.
                var sofaId = System.Guid.NewGuid();
                Txn.Run((tr, db) =>
                {
                    // a piece the sofa candidate must adopt (no room
                    // anywhere near the zone)
                    var s = new FentaLix.ComponentRecord { Id = sofaId, Family = "sofa", TypeKey = "procedural",
                        Position = new Point3d(251000, 1000, 0), Rotation = 0, Layer = "A-FURN" };
                    FentaLix.ComponentStore.Save(tr, db, s);
                    FentaLix.ComponentBuilder.Draw(tr, db, s);
                    // a wardrobe SQUARELY inside the candidate's hull: the
                    // guard must refuse, never pile a second piece on it
                    var w = new FentaLix.ComponentRecord { Id = System.Guid.NewGuid(), Family = "wardrobe", TypeKey = "procedural",
                        Position = new Point3d(253800, 1000, 0), Rotation = 0, Layer = "A-FURN" };
                    FentaLix.ComponentStore.Save(tr, db, w);
                    FentaLix.ComponentBuilder.Draw(tr, db, w);
                });
                // The model is built by hand with a default Calibration, so no generate call and
                // no replace guard is involved.
                var m = new CandidateModel { Cal = new Calibration(), SourceDesc = "eval duplicate guard" };
                // c1 sits 50 mm and 20 mm off the existing sofa with the same role, so the build
                // should adopt that sofa instead of drawing a second one.
                var c1 = m.Add(CandidateKind.Furniture); c1.Role = "sofa";
                c1.Center = new Point3d(251050, 1020, 0); c1.Confidence = 1; c1.Status = CandidateStatus.Accepted;
                // c2 is centred exactly on the wardrobe but is a different family, so it must be
                // refused with an "occupies" error and no BuiltId.
                var c2 = m.Add(CandidateKind.Furniture); c2.Role = "dining-table";
                c2.Center = new Point3d(253800, 1000, 0); c2.Confidence = 1; c2.Status = CandidateStatus.Accepted;
                // a candidate in empty space: the guard must not touch it
                var c3 = m.Add(CandidateKind.Furniture); c3.Role = "chair";
                // c3 at x 255000 overlaps nothing and must build a new component of its own.
                c3.Center = new Point3d(255000, 1000, 0); c3.Confidence = 1; c3.Status = CandidateStatus.Accepted;
                // ingest_build reads its model from the shared session, so the model is installed
                // just for this call and removed right after.
                IngestSession.Current = m;
                var build = FentaLix.ToolRegistry.Execute("ingest_build", new System.Text.Json.Nodes.JsonObject { ["confirm"] = true });
                IngestSession.Current = null;
                bool adopted = c1.BuiltId == sofaId && build.Contains("adopted");
                bool refused = c2.BuiltId == System.Guid.Empty && c2.BuildError.Contains("occupies");
                bool untouched = c3.BuiltId != System.Guid.Empty && c3.BuiltId != sofaId;
                // Only sofas with X between 250000 and 252500 are counted; exactly one proves
                // adoption did not add a second sofa.
                int inZone = Txn.Run((tr, db) => FentaLix.ComponentStore.LoadAll(tr, db).Count(c => c.Family == "sofa" && c.Position.X > 250000 && c.Position.X < 252500));
                return Expect(adopted && refused && untouched && inZone == 1,
                    $"adopted={adopted} refused={refused} chair={untouched} sofasInZone={inZone}: {Trunc(build)}");
            });
    }
}

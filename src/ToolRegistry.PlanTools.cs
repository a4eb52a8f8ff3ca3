/*
 * Tool handlers that change the plan: tagging rooms with their area, furnishing a room from a
 * template, stairs, slabs and beams, hatches, free components, dimensions, callout tags, reading
 * and editing a floor's LSP script, and rebuilding section views. Most handlers follow one path:
 * read numbers from the JSON arguments, look for the target in the host drawing inside Txn.Run,
 * and if it is not there, HitTest the point against floor xrefs. On a hit, the point is shifted
 * into that floor's file space and the work runs through ProjectEdit.EditFloor for writes or
 * ReadFloor for reads. Results leave the callbacks through captured locals, and every handler
 * returns a message string whose failures begin with "error:".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FentaLix;
using J = System.Text.Json.Nodes.JsonObject;
using JA = System.Text.Json.Nodes.JsonArray;
namespace FentaLix
{
    internal static partial class ToolRegistry
    {
        /// <summary>
        /// With both x and y given, tags the first room that contains the point, looking in the
        /// host store first and then in the floor xref under the point. Without a point, it tags
        /// every room in the host and in each distinct floor file. The area is divided by 1e6 for
        /// the message, so a boundary area of 12,500,000 prints as "12.50 m2".
        /// </summary>
        private static string TagRoomAreas(J a)
        {
            // Both keys must be present for single-room mode; if only one is given, the call falls
            // through to tagging every room.
            if (a.ContainsKey("x") && a.ContainsKey("y"))
            {
                var pt = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0);
                // area and found are written by the callbacks below, and found is checked again
                // after the floor edit.
                double area = 0; var found = false;
                // The return inside this lambda leaves only the callback, which stops the scan at
                // the first room that contains the point.
                Txn.Run((tr, db) => { foreach (var r in RoomStore.LoadAll(tr, db))
                {
                    // Boundaries with fewer than three vertices enclose no area, so they are
                    // skipped instead of being tested or tagged.
                    if (r.Boundary.Count >= 3 && RoomGeometry.Contains(r.Boundary, pt))
                    {
                        // The tag is anchored at the boundary centroid. The record is saved before
                        // Draw so the redrawn tag matches the stored data.
                        r.HasTag = true; r.TagLoc = RoomGeometry.Centroid(r.Boundary);
                        RoomStore.Save(tr, db, r); RoomBuilder.Draw(tr, db, r);
                        area = RoomGeometry.Area(r.Boundary); found = true; return;
                    }
                } });
                if (found) return $"area tag added: {area / 1e6:0.00} m2";
                // The room might sit in a floor xref — find it by HOST point
                // and write the tag back into that floor's own store
                ProjectEdit.FloorHit fhOrNull = null;
                Txn.Run((tr, db) => { fhOrNull = ProjectEdit.HitTest(tr, db, pt); });
                if (fhOrNull != null)
                {
                    // The floor's offset is subtracted to get file coordinates: a host point
                    // (15000,3000) over a floor inserted at offset (10000,0) becomes (5000,3000)
                    // in that file.
                    ProjectEdit.FloorHit fh = fhOrNull; Point3d fp = pt - fh.Offset;
                    // The success message is returned only when EditFloor reports success and the
                    // floor holds a room at the point.
                    if (ProjectEdit.EditFloor(fh.AbsPath, (tr, db) =>
                    {
                        foreach (var r in RoomStore.LoadAll(tr, db))
                        {
                            if (r.Boundary.Count >= 3 && RoomGeometry.Contains(r.Boundary, fp))
                            {
                                r.HasTag = true; r.TagLoc = RoomGeometry.Centroid(r.Boundary);
                                RoomStore.Save(tr, db, r); RoomBuilder.Draw(tr, db, r);
                                area = RoomGeometry.Area(r.Boundary); found = true; return;
                            }
                        }
                    }) && found) return $"area tag added in {fh.File}: {area / 1e6:0.00} m2";
                }
                // This is reached when neither the host nor the hit floor has a room at the point,
                // or when the floor edit did not commit.
                return "error: no room at that point — create one with create_room first";
            }
            // no point: (re)tag all rooms
            int tagged = 0;
            // Host pass: every room with a usable boundary is re-tagged in one transaction.
            Txn.Run((tr, db) =>
            {
                foreach (var r in RoomStore.LoadAll(tr, db))
                    if (r.Boundary.Count >= 3) { r.HasTag = true; r.TagLoc = RoomGeometry.Centroid(r.Boundary); RoomStore.Save(tr, db, r); RoomBuilder.Draw(tr, db, r); tagged++; }
            });
            // Also every floor xref's rooms
            var files = new List<(string abs, string rel)>();
            // Floor files are collected once per absolute path, compared case-insensitively, so a
            // floor inserted several times is edited only once. References with an empty File or
            // AbsPath are skipped.
            Txn.Run((tr, db) => { foreach (var t in FloorReader.All(tr, db)) if (t.File.Length > 0 && t.AbsPath.Length > 0 && !files.Any(f => f.abs.Equals(t.AbsPath, StringComparison.OrdinalIgnoreCase))) files.Add((t.AbsPath, t.File)); });
            foreach (var (abs, _) in files)
            {
                // n is reset for each file, so a failed commit adds none of that file's rooms to
                // the total.
                int n = 0;
                // The per-file counter is added to the total only when EditFloor commits.
                if (ProjectEdit.EditFloor(abs, (t, d) =>
                {
                    foreach (var r in RoomStore.LoadAll(t, d))
                        if (r.Boundary.Count >= 3) { r.HasTag = true; r.TagLoc = RoomGeometry.Centroid(r.Boundary); RoomStore.Save(t, d, r); RoomBuilder.Draw(t, d, r); n++; }
                })) tagged += n;
            }
            // tagged counts host rooms plus the rooms of floors whose edits committed.
            return tagged > 0 ? $"{tagged} room(s) tagged with name + area" : "error: no rooms exist yet — create them with create_room";
        }

        /// <summary>
        /// Finds the room at the point, in the host or in the floor xref under it, and applies an
        /// optional type override. It builds a solve request from the type's template, asks the
        /// solver for a layout variant, and then swaps the components inside the room for the
        /// placed items. All changes for a floor room are committed in that floor's file.
        /// </summary>
        private static string FurnishRoom(J a)
        {
            var pt = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0);
            // Types and presets are registered and reloaded before the template is resolved
            // against the catalog.
            MelbelixTypes.RegisterAll();
            string note = "";
            // Any note from the automatic import is appended to the final message. Exceptions are
            // swallowed so that furnishing still goes ahead with whatever the catalog already
            // holds.
            try { note = PresetLibrary.AutoImport(Application.DocumentManager.MdiActiveDocument); } catch { }
            try { Txn.Run((tr, db) => PresetStore.ReloadInto(tr, db)); } catch { }

            // Unlike the tag and hatch tools, this lookup does not check the boundary vertex
            // count. The first room whose boundary contains the point wins.
            RoomRecord room = null; Txn.Run((tr, db) => { room = RoomStore.LoadAll(tr, db).FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, pt)); });
            // filePick starts as the host point and is shifted by the floor offset only when a
            // floor is hit.
            ProjectEdit.FloorHit hit = null; var filePick = pt;
            if (room == null)
            {
                Txn.Run((tr, db) => { hit = ProjectEdit.HitTest(tr, db, pt); });
                if (hit != null)
                {
                    filePick = pt - hit.Offset;
                    ProjectEdit.ReadFloor(hit.AbsPath, (tr, db) => { room = RoomStore.LoadAll(tr, db).FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, filePick)); });
                    // hit stays non-null only when the room was found in a floor file. From here
                    // on, hit != null means the room lives in that floor.
                    if (room == null) hit = null;
                }
            }
            if (room == null) return $"error: no room at that point — pass HOST coordinates (the same numbers read_drawing/resolve_target report); if the room truly doesn't exist yet, create it with create_room first";

            // optional explicit re-tag: room_type overrides the stored type (a utility room drawn
            // for an en-suite, say) before furnishing
            var rt = Str(a, "room_type", "").ToLowerInvariant();
            // The override is lowercased and applied in memory before the template check. An
            // unknown type is therefore rejected before anything is saved.
            if (rt.Length > 0) room.Type = rt;
            if (!FurnishingTemplates.Has(room.Type))
                return $"error: room type '{room.Type}' has no furnishing template — pass room_type. Templated types: {string.Join(", ", FurnishingTemplates.RoomTypes)}";
            var tmpl = FurnishingTemplates.For(room.Type);
            // Type override is written back into the room's store so the drawn tag
            // text and any later furnish_room calls see the corrected type
            if (rt.Length > 0)
            {
                // A floor room's new type is saved through EditFloor, and the result of that call
                // is not checked here. A host room is saved in a host transaction.
                if (hit != null) ProjectEdit.EditFloor(hit.AbsPath, (tr, db) => { room.Type = rt; RoomStore.Save(tr, db, room); });
                else Txn.Run((tr, db) => { room.Type = rt; RoomStore.Save(tr, db, room); });
            }

            List<string> unresolved = new();
            // TemplateRequest runs against the same database that holds the room and returns the
            // request plus the template entries it could not resolve.
            SolveRequest req = null;
            if (hit != null)
                ProjectEdit.ReadFloor(hit.AbsPath, (tr, db) => (req, unresolved) = TemplateRequest(tr, db, room, tmpl));
            else Txn.Run((tr, db) => { (req, unresolved) = TemplateRequest(tr, db, room, tmpl); });
            if (req == null || req.Items.Count == 0) return "error: the furnishing template has no resolvable components";

            // Math.Max(1, 3) is 3, so the variant wraps into 0..2. For example, variant -4 becomes
            // 4 % 3 = 1.
            int variant = Math.Abs(Int(a, "variant", 0)) % Math.Max(1, 3);
            var res = FurnishingSolver.Solve(req, variant);
            // redraw semantics: re-running furnish_room replaces the furnishing
            int replaced = 0;
            // This separate read pass counts the components whose position lies inside the room
            // region. It counts by position, not by RoomId, and the count is only used in the
            // message.
            if (hit != null)
                ProjectEdit.ReadFloor(hit.AbsPath, (tr, db) => replaced = ComponentStore.LoadAll(tr, db)
                    .Where(c => req.Room.Contains(c.Position)).Count());
            else
                Txn.Run((tr, db) => replaced = ComponentStore.LoadAll(tr, db)
                    .Where(c => req.Room.Contains(c.Position)).Count());

            if (hit != null)
            {
                // Removal and placement run in one floor edit, so the old items and the new ones
                // commit together. If the commit fails, the tool reports that nothing was drawn.
                // ToList takes the matches before any are removed.
                if (!ProjectEdit.EditFloor(hit.AbsPath, (tr, db) =>
                {
                    foreach (var c in ComponentStore.LoadAll(tr, db).Where(c => req.Room.Contains(c.Position)).ToList())
                    {
                        ComponentStore.Remove(tr, db, c.Id);
                    }
                    foreach (var it in res.Placed)
                    {
                        // Each placed item gets a new Guid and is linked to the room by RoomId.
                        var rec = new ComponentRecord { Id = Guid.NewGuid(), Family = it.Family, TypeKey = it.TypeKey, Position = it.Position, Rotation = it.Rotation, Mirror = it.Mirror, Tail = it.Tail, RoomId = room.Id };
                        ComponentStore.Save(tr, db, rec); ComponentBuilder.Draw(tr, db, rec);
                    }
                    // The room is saved and redrawn after the components, so a type override shows
                    // in its drawn tag.
                    RoomStore.Save(tr, db, room); RoomBuilder.Draw(tr, db, room);
                })) return $"error: furnishing commit into {hit.File} failed — nothing drawn";
            }
            else Txn.Run((tr, db) =>
            {
                foreach (var c in ComponentStore.LoadAll(tr, db).Where(c => req.Room.Contains(c.Position)).ToList())
                {
                    ComponentStore.Remove(tr, db, c.Id);
                }
                foreach (var it in res.Placed)
                {
                    var rec = new ComponentRecord { Id = Guid.NewGuid(), Family = it.Family, TypeKey = it.TypeKey, Position = it.Position, Rotation = it.Rotation, Mirror = it.Mirror, Tail = it.Tail, RoomId = room.Id };
                    ComponentStore.Save(tr, db, rec); ComponentBuilder.Draw(tr, db, rec);
                }
                RoomStore.Save(tr, db, room); RoomBuilder.Draw(tr, db, room);
            });
            // The skipped list merges items the solver could not fit with template entries that
            // had no catalog match, which are marked "(no catalog entry)".
            var skipped = new List<string>(res.Skipped); skipped.AddRange(unresolved.Select(u => u + " (no catalog entry)"));
            return $"furnished {RoomTaxonomy.Display(room.Type)}: placed {res.Placed.Count} item(s)"
                   + (hit != null ? $" in {hit.File}" : "")
                   // Re-furnishing replaces the room's old items — say so up front
                   + (replaced > 0 ? $" — REPLACED the room's {replaced} existing item(s) (furnish_room redraws a furnished room in place; entity counts may not change and that is expected)" : "")
                   + (skipped.Count > 0 ? "; skipped (didn't fit): " + string.Join(", ", skipped) : "")
                   + (note.Length > 0 ? "\n" + note : "");
        }

        /// <summary>
        /// With no corners, places the default stair in the host. With two or more corners, places
        /// the stair in the floor file under the first corner, or in the host when there is no such
        /// floor.
        /// </summary>
        private static string DrawStair(J a)
        {
            var corners = Pts(a, "corners");
            // An empty corner list places the default U stair along an exterior wall
            if (corners.Count == 0)
            {
                var h = Num(a, "floor_height", Config.FloorToFloorHeight);
                var w = Num(a, "width", 1000);
                string auto = "";
                // The wall reactor is suspended during automatic placement, and finally resumes it
                // even if the transaction throws.
                WallReactor.Suspend();
                try { Txn.Run((tr, db) => { auto = StairCommands.PlaceDefault(tr, db, h, w); }); }
                finally { WallReactor.Resume(); }
                return auto;
            }
            // A single corner lands here; zero corners were handled above.
            if (corners.Count < 2) return "error: need at least two corner points — or omit corners entirely to place the default U stair along an exterior wall";
            var h2 = Num(a, "floor_height", Config.FloorToFloorHeight);
            var w2 = Num(a, "width", 1000);
            var side = Int(a, "side", 0);
            var shape = Str(a, "shape", "");
            if (shape.Length == 0) shape = "U";
            // Corners in host space -> the floor that owns them
            ProjectEdit.FloorHit hitOrNull = null;
            // Only the first corner is hit-tested, and every corner is then shifted by that
            // floor's offset.
            Txn.Run((tr, db) => { hitOrNull = ProjectEdit.HitTest(tr, db, corners[0]); });
            if (hitOrNull != null)
            {
                var hit = hitOrNull;
                // translated into the floor's file space and committed there
                var fileCorners = corners.Select(p => p - hit.Offset).ToList(); // host -> file space
                var msg = "";
                if (!ProjectEdit.EditFloor(hit.AbsPath, (tr, db) => { msg = StairCommands.Place(tr, db, fileCorners, h2, w2, side, shape); }))
                    return $"error: stair creation in {hit.File} failed";
                // Successful results are annotated with the floor file. Messages from Place that
                // begin with "error" are passed through unchanged.
                if (!msg.StartsWith("error", StringComparison.OrdinalIgnoreCase))
                    return $"{msg} — in {hit.File}; the xref reloads automatically";
                return msg;
            }
            // No floor under the first corner, so the stair goes into the host in host
            // coordinates.
            string result = "";
            Txn.Run((tr, db) => { result = StairCommands.Place(tr, db, corners, h2, w2, side, shape); });
            return result;
        }

        // draw_structure: free-standing slab (closed boundary) / beam (path at mm depth)
        private static string DrawStruct(J a, bool beam)
        {
            var pts = Pts(a, "points");
            int level = Int(a, "level", 0);
            // The beam flag picks path mode (two or more points, width by depth) over closed-slab
            // mode (three or more points, thickness).
            if (beam)
            {
                if (pts.Count < 2) return "error: a beam needs at least two path points";
                var w = Num(a, "width", 230); var d = Num(a, "depth", 450);
                Txn.Run((tr, db) => StructuralCommands.DrawPath(tr, db, pts, w, d, level, "BEAM", "S-BEAM"));
                // Spans are points minus one, so a four-point path reports 3 spans. Width and
                // depth are printed with no decimals.
                return $"beam on level {level}: {w:0}x{d:0}, {pts.Count - 1} span(s)";
            }
            if (pts.Count < 3) return "error: a slab needs at least three boundary points";
            // When no thickness is passed, the default comes from StructuralCommands and depends
            // on the level.
            var thk = Num(a, "thickness", StructuralCommands.SlabDefault(level));
            Txn.Run((tr, db) => StructuralCommands.DrawBoundary(tr, db, pts, thk, level, "SLAB", "S-SLAB"));
            return $"slab on level {level}: thickness {thk:0}, {pts.Count}-pt boundary";
        }

        /// <summary>
        /// Picks the hatch boundary in a fixed order: explicit corners, then a host room containing
        /// the point, then a room in the floor xref under the point, then an enclosed wall loop.
        /// The loop is traced in that floor's file when a floor is hit, otherwise in the host.
        /// </summary>
        private static string HatchArea(J a)
        {
            var pt = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0);
            // Pattern may be an alias ("concrete") or sloppy casing —
            // normalize before the name is reported back
            var pattern = Str(a, "pattern", "ANSI31").Trim().ToUpperInvariant();
            // After upper-casing, the alias CONCRETE maps to AR-CONC. Any other name is passed on
            // as typed, upper-cased.
            if (pattern == "CONCRETE") pattern = "AR-CONC";
            double scale = Num(a, "scale", Config.AnnotationScale);
            // Optional colour; no color argument keeps the plain hatch
            var color = Hatching.ColorIndexFor(Str(a, "color", ""));
            // The colour note appears only when ColorIndexFor returns a positive index for the
            // given name.
            string colorNote = color > 0 ? $", colour {Str(a, "color", "").Trim().ToLowerInvariant()}" : "";
            // An explicit boundary — hatch mid-field with NO walls
            var corners = Pts(a, "corners");
            // Fewer than three corners are ignored and the point-based search below is used
            // instead.
            if (corners.Count >= 3)
            {
                // Place the hatch the same way the user picked the boundary — a click in
                // a floor xref's space lands in that floor's own file, NOT among host entities
                ProjectEdit.FloorHit cHitOrNull = null;
                Txn.Run((tr, db) => { cHitOrNull = ProjectEdit.HitTest(tr, db, corners[0]); });
                int made = 0;
                if (cHitOrNull != null)
                {
                    var cHit = cHitOrNull;
                    var filePts = corners.Select(p => p - cHit.Offset).ToList();
                    // The EditFloor result is not checked; made stays 0 if the edit did not run,
                    // which produces the error below.
                    ProjectEdit.EditFloor(cHit.AbsPath, (tr, db) =>
                    {
                        made = HatchGeometry.Hatch(tr, db, filePts.Select(p => new Point2d(p.X, p.Y)).ToArray(), pattern, scale, color);
                    });
                    if (made <= 0) return "error: the hatch could not be built from those corners";
                    return $"hatched the given {corners.Count}-corner boundary with {pattern}{colorNote} in {cHit.File}";
                }
                Txn.Run((tr, db) =>
                {
                    made = HatchGeometry.Hatch(tr, db, corners.Select(p => new Point2d(p.X, p.Y)).ToArray(), pattern, scale, color);
                });
                if (made <= 0) return "error: the hatch could not be built from those corners";
                return $"hatched the given {corners.Count}-corner boundary with {pattern}{colorNote} on A-HATCH";
            }
            // A room's own boundary is a natural hatch boundary; it is checked
            // before the wall-loop trace
                int roomMade = 0; string roomName = "";
                Txn.Run((tr, db) =>
                {
                    foreach (var r in RoomStore.LoadAll(tr, db))
                    {
                        if (r.Boundary.Count < 3 || !RoomGeometry.Contains(r.Boundary, pt)) continue;
                        roomMade = HatchGeometry.Hatch(tr, db, r.Boundary, pattern, scale, color);
                        // A room with a blank name is reported by the file name of the database
                        // that holds it.
                        roomName = string.IsNullOrWhiteSpace(r.Name) ? Path.GetFileName(db.Filename) : r.Name;
                        // Only the first containing room is hatched.
                        break;
                    }
                });
            if (roomMade > 0)
                return $"hatched room '{roomName}' with {pattern}{colorNote} on A-HATCH";
            // a room in a floor xref is not in the HOST store
            ProjectEdit.FloorHit fhOrNull = null;
            Txn.Run((tr, db) => { fhOrNull = ProjectEdit.HitTest(tr, db, pt); });
            if (fhOrNull != null)
            {
                var fh = fhOrNull;
                // The click point is moved into the floor's file space before its rooms are
                // tested.
                var fp = pt - fh.Offset;
                ProjectEdit.EditFloor(fh.AbsPath, (tr, db) =>
                {
                    foreach (var r in RoomStore.LoadAll(tr, db))
                        if (r.Boundary.Count >= 3 && RoomGeometry.Contains(r.Boundary, fp))
                        { roomMade = HatchGeometry.Hatch(tr, db, r.Boundary, pattern, scale, color); roomName = string.IsNullOrWhiteSpace(r.Name) ? Path.GetFileName(db.Filename) : r.Name; return; }
                });
                if (roomMade > 0) return $"hatched room '{roomName}' with {pattern}{colorNote} in {fh.File}";
            }
            // Clicks inside a floor xref must hatch THAT floor (from its own file space)
            if (fhOrNull != null)
            {
                // Wall loops are traced in the floor file's own coordinates. When a floor is hit
                // but no loop is found there, the host is not tried and the error below is
                // returned.
                ProjectEdit.FloorHit fh = fhOrNull; var fp = pt - fh.Offset; int made = 0;
                ProjectEdit.EditFloor(fh.AbsPath, (tr, db) => { made = HatchGeometry.HatchLoopHostAt(tr, db, fp, pattern, scale, color); });
                if (made > 0) return $"hatched the enclosed wall loop with {pattern}{colorNote} in {fh.File}";
            }
            else
            {
                int made = 0;
                Txn.Run((tr, db) => { made = HatchGeometry.HatchLoopHostAt(tr, db, pt, pattern, scale, color); });
                if (made > 0) return $"hatched the enclosed wall loop with {pattern}{colorNote} at scale {scale:0.#} on A-HATCH";
            }
            // This is reached when no room contains the point and no enclosed loop was hatched.
            return $"error: ({pt.X:0},{pt.Y:0}) is not inside a room and the walls enclose no loop "
                   + "around it — pass corners:[[x,y],…] to hatch an explicit polygon, or create_room first and hatch the room";
        }

        // ---- components (moveable furnishings) — preset-routed PLACEMENT ----
        private static string PlaceComponent(J a)
        {
            // Types are registered and presets reloaded before the role is resolved, and reload
            // failures are ignored.
            MelbelixTypes.RegisterAll();
            // pick up a dropped-in preset pack before the catalog is consulted
            try { Txn.Run((tr, db) => PresetStore.ReloadInto(tr, db)); } catch { }
            var role = Str(a, "role", "");
            // The role is mapped to a component type; an unknown role returns the list of known
            // roles.
            var type = PresetRouting.Resolve(role);
            if (type == null) return $"error: no component for role '{role}'. Known roles: {string.Join(", ", PresetRouting.AllRoles())}";
            // Rotation is given in degrees and stored in radians, so 90 becomes about 1.5708. The
            // component goes on the type's furniture layer in host coordinates, without a floor
            // hit test.
            var rec = new ComponentRecord { Id = Guid.NewGuid(), Family = type.Family, TypeKey = type.Key, Position = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0), Rotation = Num(a, "rotation", 0) * Math.PI / 180.0, Layer = type.FurnitureLayer };
            Txn.Run((tr, db) => { ComponentStore.Save(tr, db, rec); ComponentBuilder.Draw(tr, db, rec); });
            return $"placed {type.Display} ({type.Footprint.Width:0}x{type.Footprint.Depth:0}) at " + $"({rec.Position.X:0},{rec.Position.Y:0}) on {type.FurnitureLayer}";
        }
        private static string AddDimension(J a)
        {
            var p1 = new Point3d(Num(a, "x1", 0), Num(a, "y1", 0), 0);
            var p2 = new Point3d(Num(a, "x2", 0), Num(a, "y2", 0), 0);
            var loc = new Point3d(Num(a, "loc_x", 0), Num(a, "loc_y", 0), 0);
            // Extension points less than one unit apart are rejected as coincident.
            if (p1.DistanceTo(p2) < 1.0) return "error: the two extension points coincide";
            // Dimension variables and the A-DIMS layer are set up in the same transaction before
            // the aligned dimension is added.
            Txn.Run((tr, db) => { Annotation.ApplyDimVars(db); LayerStandards.EnsureLayer(tr, db, "A-DIMS"); Annotation.AddAligned(tr, db, p1, p2, loc); });
            return $"dimension added: {p1.DistanceTo(p2):0} mm";
        }
        // Plain tag/callout — text + leader, distinct from the room Tag tool and from
        // dimensions (so the LLM stops picking add_dimension for "note this" requests)
        private static string AddTag(J a)
        {
            var pt = new Point3d(Num(a, "x", 0), Num(a, "y", 0), 0);
            var text = Str(a, "text", "");
            if (text.Length == 0) return "error: tag text required";
            // The leader length scales with the annotation scale but never drops below 800. Scale
            // 100 gives 1500, while scale 20 gives 300, which is raised to 800.
            var leader = Math.Max(15.0 * Config.AnnotationScale, 800);
            // Without land_x and land_y, the landing sits diagonally up and to the right of the
            // tagged point by the leader length on each axis.
            var land = a.ContainsKey("land_x") && a.ContainsKey("land_y") ? new Point3d(Num(a, "land_x", 0), Num(a, "land_y", 0), 0) : pt + new Vector3d(leader, leader, 0);
            Txn.Run((tr, db) => { Annotation.AddTag(tr, db, pt, land, text); });
            return $"tag '{text}' added at ({pt.X:0},{pt.Y:0})";
        }
        // ---- LSP script as editable source: read a floor's script and propose
        //      SEARCH/REPLACE diffs against it (confirm=true to apply) ----
        private static string ReadLspScript(J a)
        {
            try
            {
                // The floor argument is resolved to a floor and its path, and the floor's script
                // is exported for reading.
                var (floor, path) = LspEditor.ResolveFloor(Str(a, "floor", ""));
                var doc = LspEditor.ExportFor(floor, path);
                // The host shift is mentioned only when it is longer than one unit; otherwise file
                // and host coordinates are treated as the same.
                return doc.Index() + $"(canonical script written to {doc.LspPath}; coordinates inside are FILE coords"
                    + (floor.Shift.Length > 1.0 ? $" — host = file + ({floor.Shift.X:0},{floor.Shift.Y:0})" : "") + ")";
            }
            catch (InvalidOperationException e) { return "error: " + e.Message; }
        }

        /// <summary>
        /// Returns the text of chosen script blocks, wrapped in begin and end markers, so diffs can
        /// be written against the exact text. A block_id takes precedence over a near point.
        /// </summary>
        private static string ReadLspRegion(J a)
        {
            try
            {
                var (floor, path) = LspEditor.ResolveFloor(Str(a, "floor", ""));
                var doc = LspEditor.ExportFor(floor, path);
                List<LspBlock> pick;
                string bid = Str(a, "block_id", "");
                if (bid.Length > 0)
                {
                    var b = doc.Find(bid);
                    if (b == null) return $"error: no block '{bid}' in this floor's script.\n" + doc.Index();
                    pick = new List<LspBlock> { b };
                }
                else if (a.ContainsKey("near_x") && a.ContainsKey("near_y"))
                {
                    // The host point is moved into file space by subtracting the floor shift, the
                    // same convention used for xref hits.
                    var filePt = new Point3d(Num(a, "near_x", 0), Num(a, "near_y", 0), 0) - floor.Shift; // host -> file space
                    // Read-only blocks and blocks without an anchor are excluded, and the three
                    // anchors nearest the point are returned.
                    pick = doc.Blocks.Where(b => !b.ReadOnly && b.HasAnchor).OrderBy(b => b.Anchor.DistanceTo(filePt)).Take(3).ToList();
                    if (pick.Count == 0) return "error: this floor's script has no editable blocks";
                }
                else return "error: pass block_id, or near_x/near_y to find the blocks around a point";
                var sb = new System.Text.StringBuilder();
                foreach (var b in pick)
                {
                    // Anchors are reported back in host space by adding the shift: file (2000,500)
                    // with shift (10000,0) prints as host (12000,500).
                    sb.AppendLine($";;#begin {b.Id} — {b.Label} (lines {b.StartLine}-{b.EndLine}"
                        + (b.HasAnchor ? $", anchor host ({b.Anchor.X + floor.Shift.X:0},{b.Anchor.Y + floor.Shift.Y:0})" : "") + ")");
                    sb.AppendLine(b.BodyText);
                    sb.AppendLine(";;#end " + b.Id);
                }
                sb.AppendLine("Coordinates are FILE coords" + (floor.Shift.Length > 1.0
                    ? $" (host = file + ({floor.Shift.X:0},{floor.Shift.Y:0}))" : "")
                    + ". Emit SEARCH/REPLACE against this exact text; show the user the diff, then apply_lsp_edit with confirm=true.");
                return sb.ToString();
            }
            catch (InvalidOperationException e) { return "error: " + e.Message; }
        }

        private static string ApplyLspEdit(J a)
        {
            // The confirm flag is checked before any other argument, so an unconfirmed call never
            // reaches the editor.
            if (!Bool(a, "confirm", false)) return "error: apply_lsp_edit is gated — show the user the exact SEARCH/REPLACE diff and what it changes, and pass confirm=true only after they explicitly approve.";
            string bid = Str(a, "block_id", ""), diff = Str(a, "diff", "");
            if (bid.Length == 0 || diff.Length == 0) return "error: block_id and diff are required";
            // InvalidOperationException from the editor is turned into an error message; other
            // exceptions are not caught here.
            try { return LspEditor.Apply(Str(a, "floor", ""), bid, diff); }
            catch (InvalidOperationException e) { return "error: " + e.Message; }
        }

        private static string UpdateViews()
        {
            // The reactor is started before the forced regeneration; the result counts the rebuilt
            // views.
            SectionReactor.Start();
            int n = SectionReactor.Regenerate(force: true); // explicit call = immediate rebuild
            return n > 0 ? $"{n} section/elevation view(s) rebuilt" : "no section/elevation views stored yet — draw one with draw_section or draw_elevation";
        }

        // ---- schemas (JSON Schema, Anthropic native shape) ----
        private static J Def(string name, string desc, J props, params string[] required)
        {
            // Builds a tool definition with name, description and an object input_schema. The
            // required array is added only when at least one name is given.
            var schema = new J { ["type"] = "object", ["properties"] = props };
            if (required.Length > 0) schema["required"] = new JA(required.Select(r => (System.Text.Json.Nodes.JsonNode)r).ToArray());
            return new J { ["name"] = name, ["description"] = desc, ["input_schema"] = schema };
        }
        private static J Props(params (string name, string type, string desc)[] props)
        {
            // Each property gets a type and a description. A repeated name replaces the earlier
            // entry, because the indexer assignment overwrites it.
            var o = new J();
            foreach (var (name, type, desc) in props) o[name] = new J { ["type"] = type, ["description"] = desc };
            return o;
        }
    }
}

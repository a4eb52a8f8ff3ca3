/*
 * AutoCAD commands that create rooms, tag them with their area, set their building and room type,
 * and print furnishing-template data. CCROOM turns a picked point into a boundary polygon and asks
 * for a type and a name. If ProjectEdit.HitTest finds a project floor under the pick, the point
 * and boundary are shifted into that floor file's coordinates and the record is saved and drawn
 * there through ProjectEdit.EditFloor; otherwise it is saved in the current drawing via Txn.Run.
 * CCAREA and CCROOMTYPE search the current drawing's rooms first and fall back to the floor file,
 * using FindFloorRoom to convert the pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace FentaLix
{
    public class RoomCommands
    {
        /// <summary>
        /// Resolved on every access, so each command acts on whichever drawing is active when it
        /// runs.
        /// </summary>
        private static Document Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        [CommandMethod("CCROOM")]
        public void CcRoom()
        {
            Editor ed = Doc.Editor;
            PromptPointResult pp = ed.GetPoint("\nPick a point inside the room: ");
            if (pp.Status != PromptStatus.OK) return;

            List<Point3d> boundary = RoomBuilder.Detect(ed, pp.Value);
            // Detect may return null, and fewer than three points cannot enclose an area, so both
            // cases end the command before any prompt.
            if (boundary == null || boundary.Count < 3)
            {
                ed.WriteMessage("\nNo enclosed area found there — the walls may not form a closed loop.");
                return;
            }
            string type = PromptType(ed);
            PromptResult nr = ed.GetString("\nRoom name (Enter to skip): ");
            // A cancelled prompt or a null string both give an empty name.
            string name = nr.Status == PromptStatus.OK ? (nr.StringResult ?? "").Trim() : "";
            // The tag location starts at the centroid of the unrectified boundary, and HasTag
            // stays false, so no area tag is drawn until CCAREA sets it.
            var rec = new RoomRecord
            {
                Id = Guid.NewGuid(),
                Seed = pp.Value,
                Boundary = boundary,
                Type = type,
                Name = name,
                TagLoc = RoomGeometry.Centroid(boundary),
                HasTag = false
            };

            // Built-in shell: a host-project floor under the point — the record
            // is saved into that floor file, in the floor's own coordinates.
            ProjectEdit.FloorHit hit = null;
            // The lambda assigns the captured local, which is how the hit test's result leaves the
            // Txn.Run callback.
            Txn.Run((tr, db) => hit = ProjectEdit.HitTest(tr, db, pp.Value));
            if (hit != null)
            {
                // Subtracting the floor's offset converts host coordinates to floor-file
                // coordinates; for example, a pick at (12000,5000) with an offset of (10000,0) is
                // stored as (2000,5000).
                rec.Seed = pp.Value - hit.Offset;
                var fileB = new List<Point3d>(boundary.Count);
                foreach (Point3d bp in boundary) fileB.Add(bp - hit.Offset);
                bool ok = ProjectEdit.EditFloor(hit.AbsPath, (t, d) =>
                {
                    // Rectification and door lookup run against the floor file's database, so they
                    // see that file's walls. The centroid is recomputed because rectifying can
                    // change the boundary.
                    rec.Boundary = RoomBuilder.RectifyAtOpenings(t, d, fileB);
                    rec.TagLoc = RoomGeometry.Centroid(rec.Boundary);
                    rec.Doors = RoomBuilder.FindBoundaryDoors(t, d, rec.Boundary);
                    RoomStore.Save(t, d, rec);
                    RoomBuilder.Draw(t, d, rec);
                });
                // Area is divided by 1e6 to print square millimetres as m²; for example,
                // 12,000,000 prints as 12.00.
                ed.WriteMessage(ok
                    ? $"\nRoom created in {hit.File}: {rec.Area / 1e6:0.00} m², {rec.Doors.Count} boundary " +
                      "opening(s) — the xref reloads automatically. CCFURNISH/CCAREA find it right here."
                    : $"\nRoom creation in {hit.File} failed.");
                // Returning here keeps the room from also being written into the host drawing.
                return;
            }

            // Plain DWG: rectify + record in the host file.
            Txn.Run((tr, db) =>
            {
                // The same rectify, centroid and door steps as the floor path, but applied to the
                // host drawing's own database and host coordinates.
                rec.Boundary = RoomBuilder.RectifyAtOpenings(tr, db, boundary);
                rec.TagLoc = RoomGeometry.Centroid(rec.Boundary);
                // Which gaps are doorways is recorded here, so later re-draws
                // use this record.
                rec.Doors = RoomBuilder.FindBoundaryDoors(tr, db, rec.Boundary);
                RoomStore.Save(tr, db, rec);
                RoomBuilder.Draw(tr, db, rec);
            });
            // The wall reactor is started only on this plain-drawing path, not after a floor-file
            // edit.
            WallReactor.Start();
            ed.WriteMessage($"\nRoom created: {rec.Area / 1e6:0.00} m², {rec.Doors.Count} boundary opening(s).");
            ed.WriteMessage(" Run CCAREA to tag it.");
        }

        [CommandMethod("CCAREA")]
        public void CcArea()
        {
            Editor ed = Doc.Editor;
            PromptPointResult pp = ed.GetPoint("\nPick a point inside a room to tag: ");
            if (pp.Status != PromptStatus.OK) return;
            double area = 0; bool found = false;
            // Plain room in this DWG?
            Txn.Run((tr, db) =>
            {
                // If several boundaries contain the pick, the first one in LoadAll's order is
                // tagged.
                RoomRecord room = RoomStore.LoadAll(tr, db).FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, pp.Value));
                if (room == null) return;
                // The tag location is re-centred on every run, so re-tagging after a boundary
                // change moves the tag.
                room.HasTag = true; room.TagLoc = RoomGeometry.Centroid(room.Boundary);
                RoomStore.Save(tr, db, room); RoomBuilder.Draw(tr, db, room);
                area = room.Area; found = true;
            });
            // Built-in shell: tag the room recorded inside a project floor
            // (found in the floor's own file space).
            if (!found && FindFloorRoom(pp.Value, out ProjectEdit.FloorHit ah, out Point3d filePick) &&
                ProjectEdit.EditFloor(ah.AbsPath, (t, d) =>
                {
                    RoomRecord room = RoomStore.LoadAll(t, d).FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, filePick));
                    if (room == null) throw new System.InvalidOperationException("room not found in the floor file");
                    room.HasTag = true; room.TagLoc = RoomGeometry.Centroid(room.Boundary);
                    RoomStore.Save(t, d, room); RoomBuilder.Draw(t, d, room); area = room.Area;
                }))
            {
                ed.WriteMessage($"\nArea tag in {ah.File}: {area / 1e6:0.00} m² — the xref reloads automatically.");
                return;
            }
            // Reached when a local room was tagged, or when the floor path found no floor or did
            // not succeed.
            ed.WriteMessage(found ? $"\nArea tag: {area / 1e6:0.00} m²." : "\nNo room there. Run CCROOM on the space first.");
        }

        // CCROOMTYPE: pick a point in a room → set its type and building, then
        // re-draw the record.
        [CommandMethod("CCROOMTYPE")]
        public void CcRoomType()
        {
            Editor ed = Doc.Editor;
            PromptPointResult pp = ed.GetPoint("\nPick a point inside the room to type: ");
            if (pp.Status != PromptStatus.OK) return;

            RoomRecord room = null;
            // The current drawing is searched first; a room found here leaves ahit null.
            Txn.Run((tr, db) => room = RoomStore.LoadAll(tr, db)
                .FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, pp.Value)));
            ProjectEdit.FloorHit ahit = null; Point3d filePick = pp.Value;
            // The floor file is only read here. It is written later through EditFloor, and only
            // after both prompts succeed.
            if (room == null && FindFloorRoom(pp.Value, out ahit, out filePick))
                ProjectEdit.ReadFloor(ahit.AbsPath, (t, d) => room = RoomStore.LoadAll(t, d)
                    .FirstOrDefault(r => RoomGeometry.Contains(r.Boundary, filePick)));
            if (room == null) { ed.WriteMessage("\nNo room there. Run CCROOM on the space first."); return; }

            // An empty building or type is shown as a dash instead of being passed to the taxonomy
            // display functions.
            ed.WriteMessage($"\nCurrent: {(string.IsNullOrEmpty(room.Building) ? "—" : RoomTaxonomy.BuildingDisplay(room.Building))} / " +
                            $"{(string.IsNullOrEmpty(room.Type) ? "—" : RoomTaxonomy.Display(room.Type))}");
            string building = PromptBuilding(ed, room.Building);
            // Either prompt returning null ends the command with the record unchanged in storage.
            if (building == null) return;
            string type = PromptTaxonomyType(ed, building);
            if (type == null) return;

            room.Building = building;
            room.Type = type;
            bool ok;
            // A floor hit is only kept when no local room contained the pick and the room was
            // then read from the floor file, so a non-null hit marks a floor-file room.
            if (ahit != null)
            {
                ok = ProjectEdit.EditFloor(ahit.AbsPath, (t, d) =>
                {
                    RoomStore.Save(t, d, room);
                    RoomBuilder.Draw(t, d, room);
                });
                if (ok) ed.WriteMessage($"\n(saved into {ahit.File} — the xref reloads automatically)");
            }
            else
            {
                Txn.Run((tr, db) =>
                {
                    RoomStore.Save(tr, db, room);
                    RoomBuilder.Draw(tr, db, room);
                });
                // The local path has no failure result, so it always reports success.
                ok = true;
            }
            if (ok)
                ed.WriteMessage("\nRoom type set." + (FurnishingTemplates.Has(type)
                    ? "\n" + FurnishingTemplates.Describe(type)
                    : $"\n{RoomTaxonomy.Display(type)}: no furnishing template (engine leaves it empty for now)."));
        }

        // CCTEMPLATE: show the template data without drawing — describe one
        // room type's template, or list all templates and validate their
        // components against the catalog.
        [CommandMethod("CCTEMPLATE")]
        public void CcTemplate()
        {
            Editor ed = Doc.Editor;
            PromptResult pr = ed.GetString("\nRoom type to dump (Enter = list all templates): ");
            if (pr.Status != PromptStatus.OK) return;
            string type = (pr.StringResult ?? "").Trim();
            // An empty answer lists every template sorted by name and validates them; any other
            // text is passed to Describe as a room type.
            if (type.Length == 0)
            {
                ed.WriteMessage($"\n{FurnishingTemplates.RoomTypes.Count()} furnishing templates:");
                foreach (string t in FurnishingTemplates.RoomTypes.OrderBy(x => x))
                {
                    FurnishingTemplate ft = FurnishingTemplates.For(t);
                    ed.WriteMessage($"\n  {t} ({ft.Strategy}, {ft.Items.Count} item(s))");
                }
                var missing = FurnishingTemplates.Validate();
                ed.WriteMessage(missing.Count == 0 ? "\nAll template components resolve to catalog entries. ✓"
                    : "\nMISSING components: " + string.Join(", ", missing.Select(b => b.Item1 + ":" + b.Item2)));
                return;
            }
            ed.WriteMessage("\n" + FurnishingTemplates.Describe(type));
        }

        // ---- prompts ----
        // Building types as keywords. Returns the taxonomy key; Enter keeps
        // the current building.
        private static string PromptBuilding(Editor ed, string current)
        {
            var opt = new PromptKeywordOptions("\nBuilding type: ");
            // Unlike the room-type prompts, building keywords are not de-duplicated, so two keys
            // that reduce to the same keyword keep only the later key.
            var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (BuildingType b in RoomTaxonomy.Buildings)
            {
                string kw = Keyword(b.Key);
                byKey[kw] = b.Key;
                opt.Keywords.Add(kw);
            }
            // When current matches no building (for example, an empty string), FirstOrDefault
            // yields a default pair whose Key is null, so the first building's keyword becomes the
            // default.
            opt.Keywords.Default = byKey.FirstOrDefault(kv => kv.Value == current).Key ??
                                   Keyword(RoomTaxonomy.Buildings[0].Key);
            PromptResult r = ed.GetKeywords(opt);
            // A cancel, or a keyword missing from the map, returns null, which the caller treats
            // as abandoning the command.
            return r.Status == PromptStatus.OK && byKey.TryGetValue(r.StringResult, out string key) ? key : null;
        }

        // Room types of the chosen building as keywords; Enter picks the first.
        private static string PromptTaxonomyType(Editor ed, string building)
        {
            var opt = new PromptKeywordOptions("\nRoom type: ");
            var byKw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in RoomTaxonomy.RoomTypesFor(building))
            {
                string kw = Keyword(key);
                // A keyword that is already taken gets the current map size appended; for example,
                // a clash when the map holds 3 entries produces "Masterbed3".
                if (byKw.ContainsKey(kw)) kw += byKw.Count;
                byKw[kw] = key;
                opt.Keywords.Add(kw);
            }
            // A building with no room types returns null, the same result as a cancel.
            if (opt.Keywords.Count == 0) return null;
            opt.Keywords.Default = byKw.Keys.First();
            PromptResult r = ed.GetKeywords(opt);
            return r.Status == PromptStatus.OK && byKw.TryGetValue(r.StringResult, out string key2) ? key2 : null;
        }

        // Built-in shell: find the host floor (if any) and the pick in its own
        // file space.
        private static bool FindFloorRoom(Point3d pick, out ProjectEdit.FloorHit hit, out Point3d filePick)
        {
            ProjectEdit.FloorHit h = null;
            Txn.Run((tr, db) => h = ProjectEdit.HitTest(tr, db, pick));
            hit = h;
            // With no floor hit, filePick is the untouched pick and the method returns false.
            filePick = h == null ? pick : pick - h.Offset;
            return h != null;
        }

        private static string PromptType(Editor ed)
        {
            // AllowNone together with the "None" default lets Enter skip the type.
            var opt = new PromptKeywordOptions("\nRoom type: ") { AllowNone = true };
            var byKw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, display) in RoomTypes.Stub)
            {
                string kw = Keyword(display);
                if (byKw.ContainsKey(kw)) kw += byKw.Count;
                byKw[kw] = key;
                opt.Keywords.Add(kw);
            }
            opt.Keywords.Add("None");
            opt.Keywords.Default = "None";
            PromptResult r = ed.GetKeywords(opt);
            // A cancel or "None" returns an empty string, which leaves the room untyped rather
            // than ending CCROOM.
            if (r.Status != PromptStatus.OK || r.StringResult == "None") return "";
            // Keywords are built from display names but map back to keys; for example, "Master
            // bed" becomes the keyword "Masterbed" and returns "master-bed".
            return byKw.TryGetValue(r.StringResult, out string key2) ? key2 : "";
        }

        private static string Keyword(string display)
        {
            // Keywords are word-ish tokens; display names become "Masterbed" etc.
            var sb = new StringBuilder();
            // Every character that is not a letter or digit is dropped, so "Toilet / Bath" becomes
            // "ToiletBath". A name with nothing left falls back to "T".
            foreach (char ch in display) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.Length > 0 ? sb.ToString() : "T";
        }
    }
}

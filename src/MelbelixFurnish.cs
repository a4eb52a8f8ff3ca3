/*
 * Furnishes one room from a picked point. It first looks for a room record containing the point in
 * the active drawing. Failing that, it hit-tests the referenced floor files and repeats the search
 * there, in that floor's coordinates. It then builds a solve request from the room's template and
 * the surrounding obstacles, previews up to three solver arrangements as transient graphics, and
 * writes the accepted one as component records. The record goes into the active drawing, or into
 * the floor file when the room was found there. When `hit` is non-null, every later read and write
 * targets that floor file, and the preview is shifted by the hit's offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace FentaLix
{
    /// <summary>
    /// Commands: CCFURNISH. Dumb client: gather values, call the engine, show the ghost, write what we're told.
    /// </summary>
    public partial class FurnishCommands
    {
        /// <summary>
        /// Resolved afresh on every access, so it follows whichever document is active when a step
        /// runs.
        /// </summary>
        private static Document Doc
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("CCFURNISH")]
        public void CcFurnish()
        {
            Editor ed = Doc.Editor;
            // Type registration and preset auto-import run on every invocation, before any prompt;
            // an empty import report prints nothing.
            MelbelixTypes.RegisterAll();
            string imported = PresetLibrary.AutoImport(Doc);
            if (imported.Length > 0)
            {
                ed.WriteMessage("\n" + imported);
            }

            // A failing preset reload is swallowed, so the command carries on with whatever
            // presets are already loaded.
            try
            {
                Txn.Run(delegate(Transaction tr, Database db) { return PresetStore.ReloadInto(tr, db); });
            }
            catch
            {
            }

            PromptPointResult pp = ed.GetPoint("\nPick a point inside the room to furnish: ");
            if (pp.Status != PromptStatus.OK)
            {
                return;
            }

            RoomRecord room = null;
            // Takes the first room whose boundary contains the pick; with overlapping boundaries,
            // the order of LoadAll decides which room wins.
            Txn.Run(delegate(Transaction tr, Database db) { return room = RoomStore.LoadAll(tr, db).FirstOrDefault(delegate(RoomRecord r) { return RoomGeometry.Contains(r.Boundary, pp.Value); }); });

            ProjectEdit.FloorHit hit = null;
            if (room == null)
            {
                // Reached only when no room in the active drawing contains the pick; `hit` stays
                // null if no floor is under the point.
                Txn.Run(delegate(Transaction tr, Database db) { return hit = ProjectEdit.HitTest(tr, db, pp.Value); });
                if (hit != null)
                {
                    // Converts the pick into floor-file coordinates; e.g. a pick at (5000,3000)
                    // with offset (2000,0) is searched as (3000,3000) inside the file.
                    Point3d filePick = pp.Value - hit.Offset;
                    ProjectEdit.ReadFloor(hit.AbsPath, delegate(Transaction t, Database d)
                    {
                        try { PresetStore.ReloadInto(t, d); } catch { }
                        room = RoomStore.LoadAll(t, d).FirstOrDefault(delegate(RoomRecord r) { return RoomGeometry.Contains(r.Boundary, filePick); });
                    });
                    if (room == null)
                    {
                        // Clearing `hit` means a floor under the point but no room there is
                        // treated exactly like no floor at all.
                        hit = null;
                    }
                }
            }

            if (room == null)
            {
                ed.WriteMessage("\nNo room there. Run CCROOM on the space first.");
                return;
            }

            string type = room.Type;
            // A room type without a template is replaced by the user's choice. The new type is
            // saved and the room redrawn in whichever database holds the room, before any
            // furnishing happens.
            if (!FurnishingTemplates.Has(type))
            {
                type = PromptTemplatedType(ed);
                if (type == null)
                {
                    ed.WriteMessage("\nNo furnishing template chosen.");
                    return;
                }

                room.Type = type;
                if (hit != null)
                {
                    ProjectEdit.EditFloor(hit.AbsPath, delegate(Transaction t, Database d)
                    {
                        RoomStore.Save(t, d, room);
                        RoomBuilder.Draw(t, d, room);
                    });
                }
                else
                {
                    Txn.Run(delegate(Transaction tr, Database db)
                    {
                        RoomStore.Save(tr, db, room);
                        RoomBuilder.Draw(tr, db, room);
                    });
                }
            }

            FurnishingTemplate tmpl = FurnishingTemplates.For(type);
            ed.WriteMessage(string.Format("\nFurnishing as {0} ({1}).", RoomTaxonomy.Display(type), tmpl.Strategy));

            SolveRequest req = null;
            List<string> unresolved = new List<string>();
            if (hit != null)
            {
                // The request is built inside the floor file so that its obstacles come from that
                // file's own entities and coordinates.
                ProjectEdit.ReadFloor(hit.AbsPath, delegate(Transaction t, Database d) { req = BuildRequest(t, d, room, tmpl, unresolved); });
            }
            else
            {
                Txn.Run(delegate(Transaction tr, Database db) { return req = BuildRequest(tr, db, room, tmpl, unresolved); });
            }
            // `req` is null if the delegate never assigned it. It is empty when every template
            // role failed to resolve, since unresolved roles add no items.
            if (req == null || req.Items.Count == 0)
            {
                ed.WriteMessage("\nTemplate has no resolvable components.");
                return;
            }

            // The solver works in the room's own coordinates; this offset is applied only to the
            // preview and never to what Commit writes.
            Vector3d off = hit != null ? hit.Offset : new Vector3d(0, 0, 0);
            // Arrangement index passed to the solver, kept in the range 0 to 2.
            int arrangement = 0;
            SolveResult res = FurnishingSolver.Solve(req, arrangement);
            TransientGhost ghost = new TransientGhost();
            ShowGhost(ghost, Shifted(res, off));

            // Choice loop: cycle through three alternative arrangements.
            PromptKeywordOptions kw = new PromptKeywordOptions("\nPreview — [Next arrangement/Accept/Cancel] <Accept>: ") { AllowNone = true };
            kw.Keywords.Add("Next");
            kw.Keywords.Add("Accept");
            kw.Keywords.Add("Cancel");
            kw.Keywords.Default = "Accept";
            PromptResult r;
            string action;
            while (true)
            {
                r = ed.GetKeywords(kw);
                // Pressing Enter (None) means Accept; Esc or any other non-OK status is treated as
                // Cancel.
                action = r.Status == PromptStatus.None ? "Accept" : (r.Status == PromptStatus.OK ? r.StringResult : "Cancel");
                if (action != "Next")
                {
                    break;
                }
                // Cycles 0, 1, 2, 0, so a fourth Next returns to the first arrangement.
                arrangement = (arrangement + 1) % 3;
                res = FurnishingSolver.Solve(req, arrangement);
                // The previous preview is removed before the new one is added, so only one
                // arrangement is on screen at a time.
                ghost.Clear();
                ShowGhost(ghost, Shifted(res, off));
            }

            // Runs after the loop for every outcome, so no transient graphics outlive the command.
            ghost.Clear();
            if (action != "Accept")
            {
                ed.WriteMessage("\nFurnishing cancelled — nothing drawn.");
                return;
            }

            if (hit != null)
            {
                // EditFloor reports success as a bool; on false the command stops before printing
                // the placement summary.
                bool ok = ProjectEdit.EditFloor(hit.AbsPath, delegate(Transaction t, Database d) { Commit(t, d, room, tmpl, res); });
                if (!ok)
                {
                    ed.WriteMessage("\nFurnishing commit into " + hit.File + " failed — nothing drawn.");
                    return;
                }
            }
            else
            {
                Txn.Run(delegate(Transaction tr, Database db) { Commit(tr, db, room, tmpl, res); });
            }

            // Solver skips and roles missing from the catalog are merged into one list. Both
            // appear under the "didn't fit" label.
            List<string> skipped = new List<string>(res.Skipped);
            skipped.AddRange(unresolved.Select(delegate(string u) { return u + " (no catalog entry)"; }));
            ed.WriteMessage(string.Format("\nFurnished {0}: placed {1} item(s)", RoomTaxonomy.Display(type), res.Placed.Count) +
                            (tmpl.FloorTileHatch ? " + floor tile" : "") +
                            (hit != null ? " — written into " + hit.File + "; the xref reloads automatically." : "."));
            if (skipped.Count > 0)
            {
                ed.WriteMessage("\n  Skipped (didn't fit): " + string.Join(", ", skipped));
            }
        }

        /// <summary>Resolve each template entry into an engine request: boundary, grid gaps, items and obstacles.</summary>
        internal static SolveRequest BuildRequest(Transaction tr, Database db, RoomRecord room, FurnishingTemplate tmpl, List<string> unresolved)
        {
            // Boundary points are projected to XY and their Z is dropped; the template's grid gaps
            // pass straight through.
            SolveRequest req = new SolveRequest
            {
                Room = room,
                Boundary = room.Boundary.Select(delegate(Point3d p) { return new Vec2(p.X, p.Y); }).ToList(),
                GridGapX = tmpl.GridGapX,
                GridGapY = tmpl.GridGapY
            };

            // Each effective template entry maps to at most one item. Roles with no resolvable
            // type are appended to `unresolved` and produce nothing.
            foreach (TemplateItem e in FurnishingTemplates.EffectiveItems(tmpl))
            {
                IComponentType type = PresetRouting.Resolve(e.Role);
                if (type == null)
                {
                    unresolved.Add(e.Role);
                    continue;
                }

                // Role carries the resolved type's family, not the template's role name, while
                // Rule, Priority, Count, Clearance and FaceInto come from the template entry.
                req.Items.Add(new SolveItem
                {
                    Role = type.Family,
                    TypeKey = type.Key,
                    Layer = type.FurnitureLayer,
                    IsPreset = type.IsPreset,
                    Rule = e.Rule,
                    Hint = type.Hint,
                    Priority = e.Priority,
                    Count = e.Count,
                    Clearance = e.Clearance,
                    W = type.Footprint.Width,
                    D = type.Footprint.Depth,
                    FaceInto = e.FaceInto
                });
            }

            req.Obstacles = BuildObstacles(tr, db, room);
            return req;
        }

        /// <summary>Existing furniture (other rooms only — own-room components are regenerated), stairs, columns and door swings.</summary>
        private static List<Vec2[]> BuildObstacles(Transaction tr, Database db, RoomRecord room)
        {
            List<Vec2[]> obs = new List<Vec2[]>();
            // Ids of this room's components are excluded from obstacles, because Commit erases and
            // regenerates them.
            HashSet<Guid> ownIds = new HashSet<Guid>(ComponentStore.LoadAll(tr, db).Where(delegate(ComponentRecord c) { return c.RoomId == room.Id; }).Select(delegate(ComponentRecord c) { return c.Id; }));
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Every model-space entity is scanned. Stairs and columns always count; components
            // count only when their id is readable and they belong to another room.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null)
                {
                    continue;
                }

                string marker = WallXData.Marker(ent);
                if (marker == "STAIR" || marker == "COL")
                {
                    Vec2[] rect;
                    if (TryExtents(ent, out rect))
                    {
                        obs.Add(rect);
                    }
                }
                else
                {
                    Guid cid;
                    Vec2[] rect;
                    if (marker == "COMP" && WallXData.TryReadId(ent, "COMP", out cid) && !ownIds.Contains(cid) && TryExtents(ent, out rect))
                    {
                        obs.Add(rect);
                    }
                }
            }

            // Door swing: the clear band lies on the side of the wall the room centroid is on.
            Vec2 roomC = Geo2.Centroid(room.Boundary.Select(delegate(Point3d p) { return new Vec2(p.X, p.Y); }).ToList());
            // Doors whose opening record, host wall or position along the centerline cannot be
            // found are skipped and add no swing band.
            foreach (Guid oid in room.Doors)
            {
                OpeningRecord o = OpeningStore.Load(tr, db, oid);
                if (o == null)
                {
                    continue;
                }

                WallMaster m = WallBuilder.GetMaster(tr, db, o.HostId);
                Point3d pt;
                Vector3d tan;
                if (m == null || !WallBuilder.PointAtDist(m.Centerline, o.PosDist, out pt, out tan))
                {
                    continue;
                }

                Vec2 cl = new Vec2(pt.X, pt.Y);
                Vec2 uTan = new Vec2(tan.X, tan.Y).Unit;
                Vec2 perp = uTan.Perp;
                // Picks the perpendicular that points toward the room centroid. E.g. perp (0,1)
                // with the centroid above the door gives a positive dot, so `enter` stays (0,1).
                Vec2 enter = (roomC - cl).Dot(perp) >= 0 ? perp : perp * -1;
                // The band spans the door width along the wall and reaches one full width into the
                // room; a 900 door gives hw 450 and a 900 by 900 square.
                double hw = o.Width / 2.0;
                double throwW = o.Width;
                // quad ring
                obs.Add(new Vec2[]
                {
                    cl - uTan * hw,
                    cl + uTan * hw,
                    cl + uTan * hw + enter * throwW,
                    cl - uTan * hw + enter * throwW
                });
            }
            return obs;
        }

        /// <summary>
        /// Returns the entity's axis-aligned XY bounding box, counter-clockwise from the minimum
        /// corner. When reading GeometricExtents throws, the result is false and the entity adds no
        /// obstacle.
        /// </summary>
        private static bool TryExtents(Entity ent, out Vec2[] rect)
        {
            rect = null;
            try
            {
                Extents3d ex = ent.GeometricExtents;
                rect = new Vec2[] { new Vec2(ex.MinPoint.X, ex.MinPoint.Y), new Vec2(ex.MaxPoint.X, ex.MinPoint.Y), new Vec2(ex.MaxPoint.X, ex.MaxPoint.Y), new Vec2(ex.MinPoint.X, ex.MaxPoint.Y) };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Engine solves in floor-local coordinates; offset the placements for the preview.</summary>
        private static SolveResult Shifted(SolveResult res, Vector3d off)
        {
            // A near-zero offset returns the same instance. Otherwise only placements are copied,
            // which is enough because the command reads Skipped from the unshifted result.
            if (off.Length < 1e-9)
            {
                return res;
            }

            Vec2 o = new Vec2(off.X, off.Y);
            SolveResult outRes = new SolveResult();
            foreach (PlacedItem p in res.Placed)
            {
                outRes.Placed.Add(new PlacedItem { Role = p.Role, TypeKey = p.TypeKey, Layer = p.Layer, IsPreset = p.IsPreset, Center = p.Center + o, Rotation = p.Rotation, W = p.W, D = p.D });
            }

            return outRes;
        }

        private static void ShowGhost(TransientGhost ghost, SolveResult res)
        {
            List<Entity> ents = new List<Entity>();
            // Preview entities are built inside a transaction because the preset shapes are read
            // from the database. The ghost then holds them until Clear disposes them.
            Txn.Run(delegate(Transaction tr, Database db) { return ents = GhostEntities(tr, db, res); });
            foreach (Entity e in ents)
            {
                ghost.Add(e);
            }
        }

        /// <summary>Preset silhouettes in colour 8; an exact footprint rect always shown in colour 252 as the collision box.</summary>
        private static List<Entity> GhostEntities(Transaction tr, Database db, SolveResult res)
        {
            List<Entity> outList = new List<Entity>();
            // Keyed by role and type so each preview shape is built once per call. A null from a
            // failed catalog lookup is cached too and not retried.
            Dictionary<string, ComponentPreview> cache = new Dictionary<string, ComponentPreview>();
            foreach (PlacedItem p in res.Placed)
            {
                string key = p.Role + "|" + p.TypeKey;
                ComponentPreview shape;
                if (!cache.TryGetValue(key, out shape))
                {
                    IComponentType t = TypeCatalog.Get(p.Role, p.TypeKey) as IComponentType;
                    if (t != null)
                    {
                        shape = ComponentPreview.For(t, tr, db);
                    }

                    cache[key] = shape;
                }

                if (shape != null)
                {
                    foreach (ValueTuple<double, double>[] prim in shape.Shapes)
                    {
                        // Primitives with fewer than two points cannot form a polyline and are
                        // skipped.
                        if (prim.Length < 2)
                        {
                            continue;
                        }

                        Polyline pl = new Polyline { ColorIndex = 8 };
                        for (int i = 0; i < prim.Length; i++)
                        {
                            // Each shape point is rotated by the placement's rotation and then
                            // moved to its centre, giving world coordinates for the open polyline.
                            Vec2 w = p.Center + new Vec2(prim[i].Item1, prim[i].Item2).Rotate(p.Rotation);
                            pl.AddVertexAt(i, new Point2d(w.X, w.Y), 0, 0, 0);
                        }

                        outList.Add(pl);
                    }
                }

                // The footprint box uses half width and half depth around the same centre and
                // rotation as the solver's placement.
                Vec2[] c = Geo2.Rect(p.Center, p.W / 2.0, p.D / 2.0, p.Rotation);
                Polyline box = new Polyline { Closed = true, ColorIndex = 252 };
                for (int i = 0; i < 4; i++)
                {
                    box.AddVertexAt(i, new Point2d(c[i].X, c[i].Y), 0, 0, 0);
                }

                outList.Add(box);
            }

            return outList;
        }

        internal static void Commit(Transaction tr, Database db, RoomRecord room, FurnishingTemplate tmpl, SolveResult res)
        {
            // ToList materialises the room's components before erasing, so the store is not
            // enumerated while entries are being removed.
            foreach (ComponentRecord c in ComponentStore.LoadAll(tr, db).Where(delegate(ComponentRecord x) { return x.RoomId == room.Id; }).ToList())
            {
                ComponentBuilder.Erase(tr, db, c.Id);
                ComponentStore.Remove(tr, db, c.Id);
            }

            // Order matters: old components and FURNISH-tagged entities for this room go first, so
            // re-furnishing replaces rather than duplicates.
            EraseTagged(tr, db, "FURNISH", room.Id);
            if (tmpl.FloorTileHatch)
            {
                HatchBoundary(tr, db, room, "NET", 100, res.Placed);
            }

            foreach (PlacedItem p in res.Placed)
            {
                // Each commit issues fresh ids, so components from an earlier furnishing are never
                // reused. Z is fixed at 0.
                ComponentRecord rec = new ComponentRecord
                {
                    Id = Guid.NewGuid(),
                    Family = p.Role,
                    TypeKey = p.TypeKey,
                    Position = new Point3d(p.Center.X, p.Center.Y, 0),
                    Rotation = p.Rotation,
                    Layer = p.Layer,
                    RoomId = room.Id
                };
                ComponentStore.Save(tr, db, rec);
                ComponentBuilder.Draw(tr, db, rec);
            }
        }

        internal static void EraseTagged(Transaction tr, Database db, string marker, Guid id)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            List<ObjectId> ids = new List<ObjectId>();
            // Matches are collected first and erased in a second pass, so model space is not
            // modified while it is being enumerated.
            foreach (ObjectId x in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                Entity ent = tr.GetObject(x, OpenMode.ForRead) as Entity;
                Guid g;
                if (ent != null && WallXData.TryReadId(ent, marker, out g) && g == id)
                {
                    ids.Add(x);
                }
            }

            foreach (ObjectId eid in ids)
            {
                ((Entity)tr.GetObject(eid, OpenMode.ForWrite)).Erase();
            }
        }

        /// <summary>
        /// Builds one keyword per template room type, in alphabetical order. It returns the chosen
        /// type, or null when no types exist or the prompt does not end OK.
        /// </summary>
        private static string PromptTemplatedType(Editor ed)
        {
            PromptKeywordOptions kw = new PromptKeywordOptions("\nNo type set — furnish as: ");
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string t in FurnishingTemplates.RoomTypes.OrderBy(delegate(string x) { return x; }))
            {
                string key = Keyword(t);
                if (map.ContainsKey(key))
                {
                    // A collision gets the current map size appended; e.g. "Living room" then
                    // "Living-room" both become "Livingroom", and the second becomes "Livingroom1"
                    // when one key exists.
                    key += map.Count.ToString();
                }

                map[key] = t;
                kw.Keywords.Add(key);
            }

            if (kw.Keywords.Count == 0)
            {
                return null;
            }

            kw.Keywords.Default = map.Keys.First();
            PromptResult r = ed.GetKeywords(kw);
            string chosen;
            return r.Status == PromptStatus.OK && map.TryGetValue(r.StringResult, out chosen) ? chosen : null;
        }

        private static string Keyword(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
            }

            // Keeps only letters and digits so the result is a valid keyword; a name with none
            // falls back to "T".
            return sb.Length == 0 ? "T" : sb.ToString();
        }
    }

    /// <summary>Add/clear a batch of transient silhouette entities in one call.</summary>
    internal sealed class TransientGhost
    {
        private readonly List<Entity> ents = new List<Entity>();
        /// <summary>
        /// Empty viewport collection passed to both add and erase, so the two calls match for every
        /// entity.
        /// </summary>
        private readonly IntegerCollection vps = new IntegerCollection();

        public void Add(Entity e)
        {
            this.ents.Add(e);
            TransientManager.CurrentTransientManager.AddTransient(e, TransientDrawingMode.Main, 128, this.vps);
        }

        public void Clear()
        {
            // Erasure and disposal are each guarded separately, so one failing entity does not
            // stop the rest from being cleared. The list is then emptied, so repeated Clear calls
            // do nothing.
            foreach (Entity e in this.ents)
            {
                try
                {
                    TransientManager.CurrentTransientManager.EraseTransient(e, this.vps);
                }
                catch
                {
                }

                try
                {
                    e.Dispose();
                }
                catch
                {
                }
            }

            this.ents.Clear();
        }
    }
}

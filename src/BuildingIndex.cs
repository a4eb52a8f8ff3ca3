/*
 * Builds and queries a cached, flat index of the plug-in's tagged entities across the host drawing
 * and the floor and component files listed in its manifest. Build visits each source through
 * ProjectModel.ForEachSource. It turns tagged model-space entities and stored records (openings,
 * rooms, stairs, components, views) into IndexRecords, looks up a containing room for some of
 * them, and attaches a hashed-token embedding to each. A shared static snapshot and a per-file
 * dirty set, both guarded by Gate, let later builds rescan only changed files and keep the other
 * records. The snapshot is saved as JSON in the project folder and reloaded from there, and Query
 * filters it by field and can rank results by embedding similarity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The project semantic index. One denormalized, self-describing record per
    /// significant entity across the whole project, derived from the X-records the plug-in
    /// authors — never a second copy of truth. AI-facing by design: flat lines for exact
    /// queries, natural-language descriptions and a deterministic 128-dim hashed-token
    /// embedding for semantic similarity (local-only; no ONNX dependency).
    ///
    /// The scan reads only X-records + GeometricExtents per entity in the member files
    /// (host + floors + components). Only files whose write-time changed since the last
    /// build are rescanned, and the cache lives in the project folder.
    /// </summary>
    public static class BuildingIndex
    {
        /// <summary>
        /// Length of every Embed vector. Cached records keep vectors of this size, so changing it
        /// makes Cosine return 0 for them because the query vector's length would no longer match.
        /// </summary>
        const int VecDim = 128;

        /// <summary>
        /// Guards the dirty map and the swap of current; readers copy current into a local instead
        /// of locking.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Maps an absolute member file path to the handles marked changed in it since the last
        /// build. Keys compare case-insensitively so that differently cased paths to one file share
        /// an entry.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> dirty = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whole index state for one host drawing. It is serialized with IncludeFields, so its
        /// public fields round-trip through JSON.
        /// </summary>
        sealed class Snapshot
        {
            /// <summary>
            /// Full path of the host at build time. EnsureLoaded refuses a cached snapshot whose
            /// Host differs from the open drawing.
            /// </summary>
            public string Host = "";
            public List<IndexRecord> Records = new List<IndexRecord>();
            /// <summary>Member file → write-time ticks at build (change detection).</summary>
            public Dictionary<string, long> FileTicks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Stays null until Build or EnsureLoaded succeeds; both replace it as a whole object.
        /// </summary>
        static Snapshot current = null;

        // ---------------- dirty marking ----------------
        public static void MarkDirty(string absFile, string handle)
        {
            // An empty path could never match a member file, so it is ignored.
            if (string.IsNullOrEmpty(absFile)) return;
            lock (Gate)
            {
                HashSet<string> set;
                // Creates the file's set on first mark; the set absorbs repeated marks of the same
                // handle.
                if (!dirty.TryGetValue(absFile, out set)) dirty[absFile] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null handle is stored as "", so the file still counts as dirty.
                set.Add(handle ?? "");
            }
        }

        /// <summary>Member files that are dirty or whose write time changed since the cache.</summary>
        public static List<string> StaleFiles(Transaction tr, Database hostDb)
        {
            // A set, so a file that is both dirty and tick-changed is reported once.
            HashSet<string> stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> members = MemberFiles(tr, hostDb);
            // Dirty entries for files no longer in the manifest are not reported here; only a full
            // build clears them.
            lock (Gate) foreach (string k in dirty.Keys) if (members.Contains(k, StringComparer.OrdinalIgnoreCase)) stale.Add(k);
            // Local copy, so a concurrent swap of current cannot change the snapshot mid-loop.
            Snapshot snap = current;
            foreach (string f in members)
            {
                long t = SafeTicks(f);
                long old;
                // A file is stale when there is no snapshot, it was never scanned, or its write
                // ticks differ from those recorded at build time.
                if (snap == null || !snap.FileTicks.TryGetValue(f, out old) || old != t) stale.Add(f);
            }
            return stale.ToList();
        }

        public static Dictionary<string, List<string>> DirtyReport()
        {
            // Returns copies, so callers can enumerate them without holding Gate.
            lock (Gate) return dirty.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.OrdinalIgnoreCase);
        }

        // ---------------- build ----------------
        /// <summary>Scan the project (host + floors + components) and (re)build the index.
        /// <paramref name="full"/> rebuilds everything; otherwise only stale member files are
        /// rescanned and their old records replaced. Returns (record count, files
        /// actually scanned).</summary>
        public static (int records, int filesScanned) Build(Transaction tr, Database hostDb, bool full)
        {
            // Loads the on-disk cache first, so an incremental build after a restart can reuse the
            // saved records instead of rescanning everything.
            EnsureLoaded(hostDb);
            // A full build treats every existing member file as stale.
            List<string> stale = full ? MemberFiles(tr, hostDb) : StaleFiles(tr, hostDb);
            HashSet<string> staleSet = new HashSet<string>(stale, StringComparer.OrdinalIgnoreCase);
            // Nothing stale and an index present: returns the current count with 0 files scanned,
            // and nothing is saved.
            if (staleSet.Count == 0 && current != null) return (current.Records.Count, 0);

            // Levels are computed once and shared by every source scan for level assignment and
            // level names.
            List<Level> levels = ProjectModel.EffectiveLevels(tr, hostDb, BuildingModel.Load(tr, hostDb));
            // Host is stored as a full path so that it compares equal in EnsureLoaded.
            Snapshot snap = new Snapshot { Host = Full(hostDb.Filename) ?? "" };

            // keep records of unchanged files
            if (!full && current != null)
                foreach (IndexRecord r in current.Records)
                {
                    // r.File is project-relative, or empty for the host, so it is resolved back to
                    // an absolute path before the stale-set test. Records whose file cannot be
                    // resolved are dropped.
                    string abs = AbsOf(hostDb, r.File);
                    if (abs != null && !staleSet.Contains(abs)) snap.Records.Add(r);
                }

            // Records waiting for room lookup and embedding. repHost is a host-space point, and
            // needsRoom says whether to search the rooms for it.
            List<(IndexRecord rec, Point3d repHost, bool needsRoom)> pending = new List<(IndexRecord, Point3d, bool)>();
            // Rooms from every source, stale or not, so that a record in a rescanned file can find
            // a room stored in an unchanged file. Each room keeps its source's shift so host
            // points can be mapped back to it.
            List<(RoomRecord r, Vector3d shift)> rooms = new List<(RoomRecord, Vector3d)>();

            ProjectModel.ForEachSource(tr, hostDb, (t, d, shift) =>
            {
                string abs = Full(d.Filename);
                // The host gets an empty relative name. Other files use their project-relative
                // path, or the bare file name when that cannot be computed.
                string rel = (d == hostDb) ? "" : (ProjectModel.RelativeToProject(hostDb, abs) ?? Path.GetFileName(abs ?? "?"));
                // A source without a resolvable path, such as an unsaved drawing, is always
                // scanned.
                bool scan = abs == null || staleSet.Contains(abs);

                // Rooms are collected before the skip below, so unchanged files still contribute
                // rooms for lookup.
                foreach (RoomRecord r in RoomStore.LoadAll(t, d)) rooms.Add((r, shift));
                if (!scan) return;

                ScanSource(t, d, shift, rel, levels, pending);
                // Ticks are recorded only for files actually scanned; unchanged files get theirs
                // copied from the old snapshot below.
                if (abs != null) snap.FileTicks[abs] = SafeTicks(abs);
            });

            // keep file ticks for unchanged files too
            if (!full && current != null)
                foreach (KeyValuePair<string, long> kv in current.FileTicks)
                    if (!snap.FileTicks.ContainsKey(kv.Key) && !staleSet.Contains(kv.Key)) snap.FileTicks[kv.Key] = kv.Value;

            // resolve containing rooms + embed (once, at build)
            foreach ((IndexRecord rec, Point3d repHost, bool needsRoom) in pending)
            {
                // Only stair, opening and component records request a lookup; the result is ""
                // when no room contains the point.
                if (needsRoom) rec.Room = ContainingRoom(rooms, repHost);
                // The room is appended before embedding so that room names take part in text
                // similarity. For example, "door (D1) 900mm wide in a ext wall, level 0, file
                // host, in room Kitchen".
                if (rec.Room.Length > 0) rec.Desc = rec.Desc + ", in room " + rec.Room;
                // Embedding happens once here. Records kept from unchanged files keep the
                // description, room and vector they got when their file was last scanned.
                rec.Vec = Embed(rec.Desc);
                snap.Records.Add(rec);
            }

            lock (Gate)
            {
                // The new snapshot is published under Gate together with the clearing of dirty
                // marks.
                current = snap;
                foreach (string f in staleSet) dirty.Remove(f);
                // A full build also drops dirty entries for files that are no longer members.
                if (full) dirty.Clear();   // full rebuild covers every reported file
            }
            // Saved after publishing; a failed write is ignored, and the in-memory index is still
            // used.
            Persist(hostDb);
            // filesScanned is the size of the stale set, which can include files that
            // ForEachSource did not visit.
            return (snap.Records.Count, staleSet.Count);
        }

        /// <summary>Called by query commands: make sure the index is current for whatever is
        /// stale (cheap per-file ticks; rescans only changed files). No-op on a clean project.</summary>
        public static void EnsureFresh(Transaction tr, Database hostDb)
        {
            try
            {
                EnsureLoaded(hostDb);
                // Count of 0 covers both a missing cache and an empty one, and either case forces
                // a full build.
                if (Count == 0) Build(tr, hostDb, true);
                else if (StaleFiles(tr, hostDb).Count > 0) Build(tr, hostDb, false);
            }
            catch { }   // reads must keep answering even if the refresh hiccups
        }

        // ---------------- per-source scan (X-records only; cost = entity count, not geometry depth) ----------------
        static void ScanSource(Transaction t, Database d, Vector3d shift, string rel, List<Level> levels,
                               List<(IndexRecord rec, Point3d repHost, bool needsRoom)> pending)
        {
            // "host" in descriptions takes the place of the empty relative name.
            string fileDesc = rel.Length == 0 ? "host" : rel;
            // Axis identifiers are stored bare, and the other kinds get a prefix such as "stair:",
            // "room:", "comp:" or "op:". The loops after model space use this map to give store
            // records the handle of their drawn entity, or "" when none was found.
            Dictionary<string, string> handleByGuid = new Dictionary<string, string>();   // "kind:<guid>" → handle
            // Stairs already indexed from their block's X-record, so the stored-stair loop below
            // does not index them twice.
            HashSet<Guid> stairSeen = new HashSet<Guid>();                                // ids already described by a stair row

            BlockTable bt = (BlockTable)t.GetObject(d.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Only model space is scanned, and only entities that carry a marker are indexed.
            foreach (ObjectId oid in ms)
            {
                Entity ent = t.GetObject(oid, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                string m;
                // An entity whose marker cannot be read is skipped; a null marker means it is
                // untagged.
                try { m = WallXData.Marker(ent); } catch { continue; }
                if (m == null) continue;

                switch (m)
                {
                    case "AXIS":
                        {
                            Guid axisId; string role; double width; bool inferred;
                            if (!WallXData.ReadAxis(ent, out axisId, out role, out width, out inferred)) break;
                            // Length is taken only from polylines; any other axis entity reports
                            // 0.
                            double len = (ent as Polyline)?.Length ?? 0;
                            // Assign sets the bounding box and the level nearest to the extents
                            // midpoint.
                            IndexRecord r = Assign(New(ent, shift, rel, "wall", role, axisId), ent, shift, levels);
                            r.Params = string.Format("role={0} width={1:0} length={2:0}", role, width, len);
                            // Width is printed in mm and length converted to metres. For example,
                            // width 230 and length 4500 give "… wall 230mm thick, 4.5m long, …".
                            r.Desc = string.Format("{0} wall {1:0}mm thick, {2:0.0}m long, ", role.ToLowerInvariant(), width, len / 1000.0) +
                                     "level " + LevelName(levels, r.Level) + ", file " + fileDesc;
                            handleByGuid[axisId.ToString("N")] = r.Handle;
                            pending.Add((r, Rep(ent, shift), false));
                            break;
                        }
                    case "COL":
                        {
                            Guid colId; string shape; double a, b; bool inferred;
                            if (!WallXData.ReadCol(ent, out colId, out shape, out a, out b, out inferred)) break;
                            IndexRecord r = Assign(New(ent, shift, rel, "column", shape, colId), ent, shift, levels);
                            r.Params = string.Format("shape={0} a={1:0} b={2:0}", shape, a, b);
                            r.Desc = string.Format("{0} column {1:0}x{2:0}, ", shape.ToLowerInvariant(), a, b) +
                                     "level " + LevelName(levels, r.Level) + ", file " + fileDesc;
                            pending.Add((r, Rep(ent, shift), false));
                            break;
                        }
                    case "BEAM":
                    case "SLAB":
                    case "PLINTH":
                    case "PARAPET":
                        {
                            string baseKind; Guid id; int level; double w, dep;
                            // Structural kinds carry their level in the X-record, so it is used
                            // directly instead of the nearest-level guess.
                            if (!WallXData.ReadStruct(ent, out baseKind, out id, out level, out w, out dep)) break;
                            // The record type comes from the stored base kind, not the marker
                            // string.
                            string type = baseKind.ToLowerInvariant();
                            IndexRecord r = New(ent, shift, rel, type, "", id);
                            r.Level = level;
                            r.Params = string.Format("level={0} w={1:0} d={2:0}", level, w, dep);
                            // Anything that is not a beam, slab or parapet is described as a
                            // plinth, with no level in its text.
                            r.Desc = type == "beam" ? string.Format("beam {0:0}x{1:0}, level {2}, file {3}", w, dep, LevelName(levels, level), fileDesc)
                                   : type == "slab" ? string.Format("floor slab {0:0}mm thick, level {1}, file {2}", w, LevelName(levels, level), fileDesc)
                                   : type == "parapet" ? string.Format("parapet wall {0:0}mm, h {1:0}, level {2}, file {3}", w, dep, LevelName(levels, level), fileDesc)
                                   : string.Format("plinth/foundation band {0:0}mm, file {1}", w, fileDesc);
                            SetBbox(r, ent, shift);
                            pending.Add((r, Rep(ent, shift), false));
                            break;
                        }
                    case "STAIR":
                        {
                            // Stairs are indexed only when drawn as block references.
                            BlockReference br = ent as BlockReference;
                            if (br == null) break;
                            Guid sid;
                            if (!WallXData.TryReadId(ent, "STAIR", out sid)) break;
                            // The handle is registered before the stair data is read. If the data
                            // can't be used, the stored-stair loop below can still attach this
                            // handle.
                            handleByGuid["stair:" + sid.ToString("N")] = ent.Handle.ToString();
                            StairRecord rec = null;
                            StairRecord inline;
                            // The block's own X-record is preferred. Otherwise the file's stair
                            // store is used, but only when its path has at least two points.
                            if (WallXData.TryReadStair(br, out inline)) rec = inline;
                            else
                            {
                                StairRecord mirror = StairStore.Load(t, d, sid);   // legacy file-local stair
                                if (mirror != null && mirror.Path != null && mirror.Path.Count >= 2)
                                {
                                    rec = mirror;
                                    Vector3d soff = br.Position.GetAsVector();
                                    // The stored path is relative to the block, so it is moved by
                                    // the insertion point into drawing space.
                                    rec.Path = mirror.Path.Select(p => p + soff).ToList();
                                }
                            }
                            if (rec == null || rec.Path.Count == 0) break;
                            // The representative point is the average of the path vertices,
                            // flattened to z = 0 and moved into host space. For example, (0,0),
                            // (2000,0), (2000,3000) gives (1333.3, 1000) before the shift.
                            Point3d pHost = new Point3d(rec.Path.Average(p => p.X), rec.Path.Average(p => p.Y), 0) + shift;
                            IndexRecord r = new IndexRecord { File = rel, Handle = ent.Handle.ToString(), Guid = sid.ToString("N"),
                                                              Type = "stair", Sub = rec.TypeKey, Layer = ent.Layer ?? "A-STAIR",
                                                              Bbox = BoundaryBox(rec.Path, shift),
                                                              Params = string.Format("type={0} width={1:0} rise={2:0} risers={3}", rec.TypeKey, rec.Width, rec.Height, rec.Risers) };
                            // This key embeds the rounded representative point, while the
                            // store-based keys below embed the source shift.
                            r.Key = string.Format("{0}|stair:{1}|{2:0},{3:0}", rel, r.Guid, pHost.X, pHost.Y);
                            r.Level = NearestLevel(levels, pHost);
                            r.Desc = string.Format("{0} stair, {1:0}mm wide, rising {2:0}mm ", rec.TypeKey, rec.Width, rec.Height) +
                                     string.Format("({0} risers), level {1}, file {2}", rec.Risers, LevelName(levels, r.Level), fileDesc);
                            pending.Add((r, pHost, true));
                            stairSeen.Add(sid);
                            break;
                        }
                    case "ROOM":
                        {
                            Guid rid;
                            if (!WallXData.TryReadId(ent, "ROOM", out rid)) break;
                            // Room, component and opening symbols produce no record here and only
                            // register handles. For rooms the last handle seen wins.
                            handleByGuid["room:" + rid.ToString("N")] = ent.Handle.ToString();
                            break;
                        }
                    case "COMP":
                        {
                            Guid compId;
                            if (!WallXData.TryReadId(ent, "COMP", out compId)) break;
                            string compKey = "comp:" + compId.ToString("N");
                            // For components and opening symbols the first handle seen wins.
                            if (!handleByGuid.ContainsKey(compKey)) handleByGuid[compKey] = ent.Handle.ToString();
                            break;
                        }
                    case "OPSYM":
                        Guid opSymId;
                        if (WallXData.TryReadSymbolId(ent, out opSymId))
                        {
                            string opKey = "op:" + opSymId.ToString("N");
                            if (!handleByGuid.ContainsKey(opKey)) handleByGuid[opKey] = ent.Handle.ToString();
                        }
                        break;
                    default: break;
                }
            }

            // openings
            List<WallMaster> masters = WallBuilder.EnumerateMasters(t, d);
            foreach (OpeningRecord o in OpeningStore.LoadAll(t, d))
            {
                // Openings are placed along their host wall's centerline at PosDist. An opening is
                // skipped when its wall is not among this file's masters or the distance does not
                // give a point.
                WallMaster host = masters.FirstOrDefault(m => m.Id == o.HostId);
                if (host == null) continue;
                Point3d hp; Vector3d tg;
                if (!WallBuilder.PointAtDist(host.Centerline, o.PosDist, out hp, out tg)) continue;
                Point3d pHost = hp + shift;
                // The box is a square of side Width centered on the opening point. For example,
                // width 900 at (5000,2000) gives [4550,1550,5450,2450].
                IndexRecord r = new IndexRecord { File = rel, Handle = handleByGuid.ContainsKey("op:" + o.Id.ToString("N")) ? handleByGuid["op:" + o.Id.ToString("N")] : "", Guid = o.Id.ToString("N"),
                                                  Type = o.Family.ToLowerInvariant(), Sub = o.TypeKey, Layer = o.Layer,
                                                  Bbox = new[] { pHost.X - o.Width / 2.0, pHost.Y - o.Width / 2.0, pHost.X + o.Width / 2.0, pHost.Y + o.Width / 2.0 },
                                                  Params = string.Format("type={0} width={1:0} wall={2}", o.TypeKey, o.Width, host.Role) };
                r.Key = string.Format("{0}|op:{1}|{2:0},{3:0}", rel, r.Guid, shift.X, shift.Y);
                r.Level = NearestLevel(levels, pHost);
                r.Desc = string.Format("{0} ({1}) {2:0}mm wide in a {3} wall, ", r.Type, o.TypeKey, o.Width, host.Role.ToLowerInvariant()) +
                         "level " + LevelName(levels, r.Level) + ", file " + fileDesc;
                pending.Add((r, pHost, true));
            }

            // rooms
            foreach (RoomRecord r in RoomStore.LoadAll(t, d))
            {
                // Boundaries with fewer than 3 vertices cannot enclose an area and are skipped.
                if (r.Boundary.Count < 3) continue;
                // The representative point is the average of the vertices, not the area centroid.
                Point3d c = Centroid(r.Boundary) + shift;
                IndexRecord ir = new IndexRecord { File = rel, Handle = handleByGuid.TryGetValue("room:" + r.Id.ToString("N"), out string rh) ? rh : "", Guid = r.Id.ToString("N"),
                                                   Type = "room", Sub = r.Type, Layer = "A-AREA", Bbox = BoundaryBox(r.Boundary, shift),
                                                   Params = string.Format("type={0} area_m2={1:0.00} doors={2}", r.Type, r.Area / 1e6, r.Doors.Count) };
                ir.Key = string.Format("{0}|room:{1}|{2:0},{3:0}", rel, ir.Guid, shift.X, shift.Y);
                ir.Level = NearestLevel(levels, c);
                // A blank name falls back to the display text for the type, then to "room".
                string name = !string.IsNullOrWhiteSpace(r.Name) ? r.Name : RoomTypes.Display(r.Type);
                if (string.IsNullOrWhiteSpace(name)) name = "room";
                ir.Desc = string.Format("room '{0}' ({1}) {2:0.0} m2 with {3} door(s), ", name, r.Type, r.Area / 1e6, r.Doors.Count) +
                          "level " + LevelName(levels, ir.Level) + ", file " + fileDesc;
                // Rooms never request a containing-room lookup.
                pending.Add((ir, c, false));
            }

            // legacy file-local stairs — skip ones an X-record already covered
            foreach (StairRecord st in StairStore.LoadAll(t, d))
            {
                // Stored stairs with no path points have no location and are skipped.
                if (st.Path.Count == 0) continue;
                if (stairSeen.Contains(st.Id)) continue;
                // The stored path is used as it is, without a block offset, unlike the X-record
                // branch above.
                Point3d c = Centroid(st.Path) + shift;
                IndexRecord ir = new IndexRecord { File = rel, Handle = handleByGuid.TryGetValue("stair:" + st.Id.ToString("N"), out string rh) ? rh : "", Guid = st.Id.ToString("N"),
                                                   Type = "stair", Sub = st.TypeKey, Layer = "A-STAIR", Bbox = BoundaryBox(st.Path, shift),
                                                   Params = string.Format("type={0} width={1:0} rise={2:0} risers={3}", st.TypeKey, st.Width, st.Height, st.Risers) };
                ir.Key = string.Format("{0}|stair:{1}|{2:0},{3:0}", rel, ir.Guid, shift.X, shift.Y);
                ir.Level = NearestLevel(levels, c);
                ir.Desc = string.Format("{0} stair, {1:0}mm wide, rising {2:0}mm ({3} risers), ", st.TypeKey, st.Width, st.Height, st.Risers) +
                          "level " + LevelName(levels, ir.Level) + ", file " + fileDesc;
                pending.Add((ir, c, true));
            }

            // components
            foreach (ComponentRecord cpt in ComponentStore.LoadAll(t, d))
            {
                // Components get a fixed 600 by 600 box around their position, because no extents
                // are read for them.
                Point3d pHost = cpt.Position + shift;
                IndexRecord r = new IndexRecord { File = rel, Handle = handleByGuid.TryGetValue("comp:" + cpt.Id.ToString("N"), out string rh) ? rh : "", Guid = cpt.Id.ToString("N"),
                                                  Type = "component", Sub = cpt.Family, Layer = cpt.Layer,
                                                  Bbox = new[] { pHost.X - 300, pHost.Y - 300, pHost.X + 300, pHost.Y + 300 },
                                                  Params = string.Format("family={0} type={1} scale={2:0.##}", cpt.Family, cpt.TypeKey, cpt.Scale) };
                r.Key = string.Format("{0}|comp:{1}|{2:0},{3:0}", rel, r.Guid, shift.X, shift.Y);
                r.Level = NearestLevel(levels, pHost);
                r.Desc = cpt.Family + " fixture (" + cpt.TypeKey + "), level " + LevelName(levels, r.Level) + ", file " + fileDesc;
                pending.Add((r, pHost, true));
            }

            // section / elevation views
            foreach (SectionView sv in SectionStore.LoadAll(t, d))
            {
                Point3d pHost = sv.Placement + shift;
                // Views carry no handle, and their level is the stored reference level rather than
                // the nearest one.
                IndexRecord r = new IndexRecord { File = rel, Guid = sv.Id.ToString("N"), Type = sv.Elevation ? "elevation" : "section",
                                                  Sub = sv.Dir.ToString().ToLowerInvariant(), Layer = "A-SECT",
                                                  Bbox = new[] { pHost.X, pHost.Y, pHost.X, pHost.Y },
                                                  Params = string.Format("refLevel={0} dir={1}", sv.RefLevel, sv.Dir), Level = sv.RefLevel };
                r.Desc = (sv.Elevation ? string.Format("elevation view facing {0}", sv.Dir) : "section view")
                         + ", cut in level " + LevelName(levels, sv.RefLevel) + "'s plan, live-updating" + (rel.Length > 0 ? ", MISPLACED — stored in floor file " + fileDesc + " instead of the host" : "");
                r.Key = string.Format("{0}|view:{1}|{2:0},{3:0}", rel, r.Guid, shift.X, shift.Y);
                pending.Add((r, pHost, false));
            }
        }

        // ---------------- helpers ----------------
        static IndexRecord New(Entity ent, Vector3d shift, string rel, string type, string sub, Guid guid)
        {
            IndexRecord r = new IndexRecord
            {
                File = rel,
                Handle = ent.Handle.ToString(),
                Guid = guid == Guid.Empty ? "" : guid.ToString("N"),
                Type = type,
                Sub = sub,
                Layer = ent.Layer ?? "0",
            };
            // The key is relative file, handle and rounded shift, which separates the same handle
            // in different files or placements.
            r.Key = string.Format("{0}|{1}|{2:0},{3:0}", rel, r.Handle, shift.X, shift.Y);
            return r;
        }

        /// <summary>
        /// Returns the same record, so it can wrap New in one expression.
        /// </summary>
        static IndexRecord Assign(IndexRecord r, Entity ent, Vector3d shift, List<Level> levels)
        {
            SetBbox(r, ent, shift);
            r.Level = NearestLevel(levels, Rep(ent, shift));
            return r;
        }

        static void SetBbox(IndexRecord r, Entity ent, Vector3d shift)
        {
            try
            {
                // GeometricExtents can throw for entities without valid extents. Those get an
                // all-zero box.
                Extents3d e = ent.GeometricExtents;
                r.Bbox = new[] { e.MinPoint.X + shift.X, e.MinPoint.Y + shift.Y, e.MaxPoint.X + shift.X, e.MaxPoint.Y + shift.Y };
            }
            catch { r.Bbox = new[] { 0.0, 0.0, 0.0, 0.0 }; }
        }

        /// <summary>Host-space representative point of an entity (extents midpoint + XY-union offset).
        /// Extents only — never iterates geometry.</summary>
        static Point3d Rep(Entity ent, Vector3d shift)
        {
            try
            {
                Extents3d e = ent.GeometricExtents;
                return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2 + shift.X, (e.MinPoint.Y + e.MaxPoint.Y) / 2 + shift.Y, 0);
            }
            catch { return Point3d.Origin; }
        }

        static Point3d Centroid(IList<Point3d> pts)
        {
            double sx = 0, sy = 0;
            foreach (Point3d p in pts) { sx += p.X; sy += p.Y; }
            // Clamping to 1 avoids division by zero, so an empty list yields the origin.
            int n = Math.Max(1, pts.Count);
            return new Point3d(sx / n, sy / n, 0);
        }

        static double[] BoundaryBox(IList<Point3d> pts, Vector3d shift)
        {
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            foreach (Point3d p in pts)
            {
                minx = Math.Min(minx, p.X + shift.X); maxx = Math.Max(maxx, p.X + shift.X);
                miny = Math.Min(miny, p.Y + shift.Y); maxy = Math.Max(maxy, p.Y + shift.Y);
            }
            // An empty list returns zeros instead of the MaxValue/MinValue sentinels.
            return pts.Count > 0 ? new[] { minx, miny, maxx, maxy } : new[] { 0.0, 0.0, 0.0, 0.0 };
        }

        /// <summary>Nearest effective level by XY distance to the level's plan origin.</summary>
        static int NearestLevel(List<Level> levels, Point3d repHost)
        {
            // Returns -1 when there are no levels; on ties the first level in list order wins.
            int best = -1; double bestDist = double.MaxValue;
            foreach (Level l in levels)
            {
                // Only XY distance to each level's plan origin counts, so a point at (100,0) with
                // origins at (0,0) and (30000,0) gets the first level.
                Vector2d v = new Vector2d(repHost.X - l.PlanOrigin.X, repHost.Y - l.PlanOrigin.Y);
                if (v.Length < bestDist) { bestDist = v.Length; best = l.Index; }
            }
            return best;
        }

        static string LevelName(List<Level> levels, int index)
        {
            Level l = levels.FirstOrDefault(x => x.Index == index);
            // Produces "2 (First)" for a known level, or just the number, such as "-1", when none
            // matches.
            return l != null ? $"{index} ({l.Name})" : index.ToString();
        }

        static string ContainingRoom(List<(RoomRecord r, Vector3d shift)> rooms, Point3d pHost)
        {
            foreach ((RoomRecord r, Vector3d shift) in rooms)
            {
                if (r.Boundary.Count < 3) continue;
                // The host point is moved back into the room's own file coordinates by removing
                // that source's shift.
                Point3d local = new Point3d(pHost.X - shift.X, pHost.Y - shift.Y, 0);
                // The first room in collection order that contains the point wins.
                if (RoomGeometry.Contains(r.Boundary, local))
                {
                    string name = !string.IsNullOrWhiteSpace(r.Name) ? r.Name : RoomTypes.Display(r.Type);
                    return string.IsNullOrWhiteSpace(name) ? "room" : name;
                }
            }
            return "";
        }

        /// <summary>Host + every manifest-listed member that exists (floors and components).</summary>
        static List<string> MemberFiles(Transaction tr, Database hostDb)
        {
            List<string> files = new List<string>();
            string host = Full(hostDb.Filename);
            if (host != null) files.Add(host);
            ProjectManifest m = null;
            // If the manifest fails to load, only the host is a member.
            try { m = ProjectModel.Load(tr, hostDb); } catch { }
            if (m != null)
            {
                foreach (FloorEntry f in m.Floors)
                {
                    string abs = ProjectModel.Resolve(hostDb, f.File);
                    // Manifest entries whose files are missing are left out, so they are never
                    // scanned or reported stale.
                    if (abs != null && File.Exists(abs)) files.Add(abs);
                }
                foreach (ComponentEntry c in m.Components)
                {
                    string abs = ProjectModel.Resolve(hostDb, c.File);
                    if (abs != null && File.Exists(abs)) files.Add(abs);
                }
            }
            return files;
        }

        static string AbsOf(Database hostDb, string rel)
        {
            // An empty relative name means the host file.
            if (rel.Length == 0) return Full(hostDb.Filename);
            return ProjectModel.Resolve(hostDb, rel);
        }

        /// <summary>
        /// Returns null for an empty or invalid path; callers treat null as "no file".
        /// </summary>
        static string Full(string path) { try { return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path); } catch { return null; } }
        /// <summary>
        /// Missing files and read errors give 0 ticks.
        /// </summary>
        static long SafeTicks(string f) { try { return f != null && File.Exists(f) ? File.GetLastWriteTimeUtc(f).Ticks : 0; } catch { return 0; } }

        // ---------------- persistence ----------------
        static string IndexPath(Database hostDb)
        {
            string dir = ProjectModel.ProjectDir(hostDb);
            // Without a project folder there is no cache path, and both saving and loading are
            // skipped.
            if (dir == null) return null;
            string stem = Path.GetFileNameWithoutExtension(hostDb.Filename ?? "project");
            // The cache is named after the host file stem, or "project" when the drawing has no
            // file name.
            return Path.Combine(dir, stem + ".ccindex.json");
        }

        static void Persist(Database hostDb)
        {
            try
            {
                string path = IndexPath(hostDb);
                // Reads current without locking and writes the whole snapshot, including the
                // vectors.
                Snapshot snap = current;
                if (path == null || snap == null) return;
                JsonSerializerOptions opts = new JsonSerializerOptions { IncludeFields = true };
                File.WriteAllText(path, JsonSerializer.Serialize(snap, opts));
            }
            catch { /* cache only */ }
        }

        public static void EnsureLoaded(Database hostDb)
        {
            // Returns early when a snapshot for this host is already in memory.
            if (current != null && string.Equals(current.Host, Full(hostDb.Filename), StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                string path = IndexPath(hostDb);
                if (path == null || !File.Exists(path)) return;
                JsonSerializerOptions opts = new JsonSerializerOptions { IncludeFields = true };
                Snapshot snap = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path), opts);
                // A cached snapshot is used only if it was built for this host; a read or parse
                // error leaves current as it was.
                if (snap != null && string.Equals(snap.Host, Full(hostDb.Filename), StringComparison.OrdinalIgnoreCase))
                    lock (Gate) current = snap;
            }
            catch { }
        }

        // ===================================================================== query side

        public static int Count => current?.Records.Count ?? 0;
        /// <summary>
        /// Groups the current records by their Type string; it is empty when nothing is loaded.
        /// </summary>
        public static IEnumerable<IGrouping<string, IndexRecord>> ByType() => (current?.Records ?? new List<IndexRecord>()).GroupBy(r => r.Type);

        public static List<IndexRecord> Query(Database hostDb, IndexFilter f)
        {
            EnsureLoaded(hostDb);
            // Works on a local copy, so a concurrent rebuild cannot change the records mid-query.
            Snapshot snap = current;
            if (snap == null) return new List<IndexRecord>();

            IEnumerable<IndexRecord> q = snap.Records;
            // Filters are chained lazily and applied together when the list is built below.
            if (f.Level.HasValue) q = q.Where(r => r.Level == f.Level.Value);
            if (!string.IsNullOrEmpty(f.Type))
            {
                string ft = Normalize(f.Type);
                // Both sides are normalized, so "walls" matches a record of type "wall", or one
                // whose Sub normalizes to the same word.
                q = q.Where(r => Normalize(r.Type) == ft || Normalize(r.Sub) == ft);
            }
            // File matches by substring; the word "host" also selects host records, whose File is
            // empty.
            if (!string.IsNullOrEmpty(f.File)) q = q.Where(r => r.File.IndexOf(f.File, StringComparison.OrdinalIgnoreCase) >= 0 || (f.File == "host" && r.File.Length == 0));
            if (!string.IsNullOrEmpty(f.Layer)) q = q.Where(r => string.Equals(r.Layer, f.Layer, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(f.Room)) q = q.Where(r => r.Room.IndexOf(f.Room, StringComparison.OrdinalIgnoreCase) >= 0);

            List<IndexRecord> filtered = q.ToList();
            if (!string.IsNullOrEmpty(f.Text))
            {
                float[] qv = Embed(f.Text);
                // With Text set, results are ranked by similarity and those scoring 0.05 or less
                // are dropped. Without Text, snapshot order is kept.
                filtered = filtered.Select(r => (r, score: Cosine(qv, r.Vec)))
                                   .Where(x => x.score > 0.05f)
                                   .OrderByDescending(x => x.score)
                                   .Select(x => x.r).ToList();
            }
            // Limit is clamped to at least 1, so a zero or negative limit still returns one
            // record.
            return filtered.Take(Math.Max(1, f.Limit)).ToList();
        }

        static string Normalize(string s)
        {
            // A null input becomes "".
            s = (s ?? "").Trim().ToLowerInvariant();
            // crude singular/plural: "rooms" → "room", "walls" → "wall"
            if (s.Length > 1 && s.EndsWith("s", StringComparison.Ordinal)) return s.Substring(0, s.Length - 1);
            // Strings of length 1 or without a trailing "s" are returned unchanged.
            return s;
        }

        // ===================================================================== embeddings

        /// <summary>Deterministic local embedding: hashed word tokens into a fixed 128-dim unit
        /// vector (FNV-1a, sign from a disjoint hash bit). No ONNX dependency; similar text maps
        /// to similar vectors.</summary>
        public static float[] Embed(string text)
        {
            // Each token adds ±1 to one of 128 slots. Repeated tokens add weight, and different
            // tokens can land in the same slot.
            float[] v = new float[VecDim];
            foreach (string tok in Tokenize(text))
            {
                uint h = Fnv(tok);
                // The slot is the hash modulo 128, and the sign comes from bit 24 of the same
                // hash.
                int idx = (int)(h % (uint)VecDim);
                float sign = ((h >> 24) & 1u) == 0 ? 1f : -1f;
                v[idx] += sign;
            }
            double n = 0; for (int i = 0; i < VecDim; i++) n += v[i] * v[i];
            // Text with no letters or digits gives a zero vector, which is left unnormalized and
            // scores 0 against everything.
            if (n > 0)
            {
                float inv = (float)(1.0 / Math.Sqrt(n));
                for (int i = 0; i < VecDim; i++) v[i] *= inv;
            }
            return v;
        }

        public static float Cosine(float[] a, float[] b)
        {
            // Mismatched or empty vectors score 0.
            if (a.Length != b.Length || a.Length == 0) return 0;
            float s = 0;
            // This is a plain dot product. It equals the cosine because Embed returns unit-length
            // vectors.
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }

        static IEnumerable<string> Tokenize(string text)
        {
            StringBuilder sb = new StringBuilder();
            // Lowercases the text and splits it into runs of letters and digits. "ext-wall 230mm"
            // yields "ext", "wall" and "230mm".
            foreach (char c in (text ?? "").ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        static uint Fnv(string s)
        {
            unchecked
            {
                // 32-bit FNV-1a: XOR each UTF-16 unit into the hash, then multiply by the prime.
                // unchecked lets the product wrap.
                uint h = 2166136261u;
                foreach (char c in s) { h ^= c; h *= 16777619u; }
                return h;
            }
        }
    }
}

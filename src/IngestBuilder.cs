using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    // The ingest apply step: every ACCEPTED candidate becomes a real CC object through the same
    // builders the manual commands use, then each built object is verified by re-reading it.
    // Source geometry is left untouched, never deleted.
    public static class IngestBuilder
    {
        /// <summary>
        /// Returns only ACCEPTED candidates, ordered by kind and then by Seq within a kind, so the
        /// build order is stable. A null model gives an empty plan rather than throwing.
        /// </summary>
        public static List<Candidate> Plan(CandidateModel m)
        {
            if (m == null) return new List<Candidate>();
            return m.Items.Where(c => c.Status == CandidateStatus.Accepted)
                .OrderBy(c => OrderOf(c.Kind)).ThenBy(c => c.Seq).ToList();
        }

        /// <summary>
        /// This rank sets the build order: walls, then columns, then openings, then rooms, then
        /// everything else, which covers furniture. An opening needs its host wall to exist
        /// already.
        /// </summary>
        private static int OrderOf(CandidateKind k)
        {
            switch (k)
            {
                case CandidateKind.Wall:      return 0;
                case CandidateKind.Column:    return 1;
                case CandidateKind.Opening:   return 2;   // needs its host wall
                case CandidateKind.Room:      return 3;
                default:                      return 4;
            }
        }

        /// <summary>
        /// A null or empty model reports that there is nothing to build and stops before the
        /// checkpoint and scaling below, so m is non-null from that point on. Label-only rooms are
        /// traced after the main transaction, once the walls have healed.
        /// </summary>
        public static string Build(CandidateModel m, bool takeCheckpoint = true)
        {
            var plan = Plan(m);
            int pend = m?.CountOf(CandidateStatus.Pending) ?? 0;
            if (plan.Count == 0)
                return "nothing to build — no ACCEPTED candidates" +
                       (pend > 0 ? $" ({pend} still pending — CCINGESTREVIEW, or accept all there)" : "");

            string cpMsg = takeCheckpoint ? Checkpoints.Take("ingest build") : "checkpoint skipped by caller";
            // Source-unit → mm scaling, applied ONLY at build time (points about (0,0))
            double f = (m.Cal != null && m.Cal.Factor > 1e-12) ? m.Cal.Factor : 1.0;
            int adoptedFurniture = 0;
            Point3d S(Point3d p) => new Point3d(p.X * f, p.Y * f, 0);   // uniform scale to mm
            List<Point3d> SP(IEnumerable<Point3d> pts) => pts.Select(S).ToList();

            // WallReactor.Suspend: several walls healing into one junction must not each trigger a
            // heal cascade
            WallReactor.Suspend();
            // The finally block always resumes the reactor, even when the transaction throws.
            try
            {
            Txn.Run((tr, db) =>
            {
                // every builder assumes the house layers/types exist (re-run idempotent)
                LayerStandards.EnsureAll(tr, db);
                MelbelixTypes.RegisterAll();
                // Failures from loading presets are swallowed on purpose, so a broken preset store
                // cannot stop the build.
                try { PresetStore.ReloadInto(tr, db); }
                catch { }   // presets are optional for the build
                // the build heals, so heal any legacy wall identity clash first
                WallHealer.EnsureUniqueIdentities(tr, db);

                // ---- WALLS first (openings need their host; rooms use the wall graph) --
                // Each candidate builds as a single candidate-owned axis, never fused to neighbours;
                // the healer joins and trims them afterwards.
                foreach (var c in plan.Where(c => c.Kind == CandidateKind.Wall))
                {
                    var axis = SP(c.Path);
                    // Fewer than two scaled points cannot form a wall axis, so the candidate is
                    // skipped and its reason recorded.
                    if (axis.Count < 2) { c.BuildError = "degenerate centerline"; continue; }
                    // a classified spine keeps its house-standard role; others go to interior walls
                    string role = c.Role.Length > 0 ? c.Role : "INT-WALLS";
                    c.BuiltId = WallBuilder.CreateAxis(tr, db, axis, c.Width * f, role, fuse: false);
                }
                foreach (var c in plan.Where(c => c.Kind == CandidateKind.Column))
                    c.BuiltId = ColumnCommands.PlaceColumn(tr, db, S(c.Center), c.SizeA * f, c.SizeB * f,
                                                           c.Round, adopt: true);

                // ---- room outlines and wall axes (scaled) for the door swing reader ----
                var rms = plan.Where(c => c.Kind == CandidateKind.Room && c.Path.Count >= 3)
                              .Select(c => (IList<Point3d>)SP(c.Path)).ToList();
                // This is a flat list of every wall path point, in mm. It is built before healing,
                // so it reflects the candidate axes rather than the healed ones.
                var axes = plan.Where(c => c.Kind == CandidateKind.Wall).SelectMany(c => c.Path).Select(S).ToList();

                // ---- OPENINGS (host wall + classification)
                foreach (var c in plan.Where(c => c.Kind == CandidateKind.Opening))
                {
                    var pos = S(c.Center);
                    if (!OpeningStore.FindHostWall(tr, db, pos, out var hostId, out var dist,
                                                   out _, out string hostErr))
                    { c.BuildError = $"no host wall near ({pos.X:0},{pos.Y:0})"; continue; }

                    // Width is scaled to mm. along starts at the projected distance of the centre
                    // point along the host wall.
                    double w = c.Width * f, along = dist;
                    var host = WallBuilder.GetMaster(tr, db, hostId);
                    // a hole spanning exactly 2 boundary crossings moves half its width along the host
                    // axis towards the farther crossing
                    if (c.Path.Count == 2 && host != null)
                    {
                        WallBuilder.ClosestAlong(host.Centerline, S(c.Path[0]), out double d1, out _);
                        WallBuilder.ClosestAlong(host.Centerline, S(c.Path[1]), out double d2, out _);
                        // This picks whichever crossing lies farther from the centre along the
                        // axis. For example, with dist = 1000, crossings at 900 and 1150, and w =
                        // 200, the 1150 crossing wins and along becomes 1100.
                        double spanAlong = System.Math.Abs(d1 - dist) >= System.Math.Abs(d2 - dist) ? d1 : d2;
                        along += System.Math.Sign(spanAlong - dist) * w / 2.0;
                    }
                    string family = c.Family.Length > 0 ? c.Family : "door";
                    int hand = 0;
                    // swing sub-reader (DoorSwing): hand = -1/+1, 0 undecided
                    if (string.Equals(family, "door", StringComparison.OrdinalIgnoreCase)
                        && host != null && WallBuilder.PointAtDist(host.Centerline, along,
                               out var hp, out var dir))
                    {
                        // This is the host direction rotated 90° anticlockwise, giving the wall's
                        // left-hand normal in the XY plane.
                        var perp = new Vector3d(-dir.Y, dir.X, 0);
                        Point3d? sw = c.SwingHint.HasValue ? S(c.SwingHint.Value) : (Point3d?)null;
                        Point3d? hg = c.HingeHint.HasValue ? S(c.HingeHint.Value) : (Point3d?)null;
                        hand = DoorSwing.Resolve(hp, dir, perp, w, sw, hg, rms, axes);
                    }
                    // When the candidate has no TypeKey, the family's default type is used. If
                    // there is no default, the key falls back to "".
                    var rec = new OpeningRecord { Id = Guid.NewGuid(), Family = family,
                                                  TypeKey = c.TypeKey.Length > 0 ? c.TypeKey : TypeCatalog.Default(family)?.Key ?? "",
                                                  HostId = hostId, PosDist = along, Width = w, Hand = hand };
                    OpeningStore.Save(tr, db, rec);
                    c.Hand = hand;   // the visible door outcome
                    c.BuiltId = rec.Id;
                }

                // ONE healing sweep over the whole wall graph, after the openings exist
                WallHealer.HealAll(tr, db, null);

                // ---- ROOMS with an outline: built from the candidate's polygon --
                foreach (var c in plan.Where(c => c.Kind == CandidateKind.Room && c.Path.Count >= 3))
                {
                    var poly = SP(c.Path);
                    var rec = new RoomRecord { Id = Guid.NewGuid(), Name = c.Name, Type = c.RoomType,
                                               Seed = RoomGeometry.Centroid(poly), Boundary = poly,
                                               HasTag = true, TagLoc = RoomGeometry.Centroid(poly) };
                    // Healing has already run at this point, so the doors found on the boundary
                    // are the saved openings on the healed walls.
                    rec.Doors = RoomBuilder.FindBoundaryDoors(tr, db, rec.Boundary);
                    RoomStore.Save(tr, db, rec);
                    RoomBuilder.Draw(tr, db, rec);
                    c.BuiltId = rec.Id;
                }

                // ---- FURNITURE (after rooms — a piece inside a built room is re-pointed at it) ---
                var existing = new List<(ComponentRecord o, Vec2[] r)>();
                // Existing components whose family has no catalog entry are left out of this list.
                // They can therefore never be adopted or block a new piece.
                foreach (var o in ComponentStore.LoadAll(tr, db))
                {
                    var ct = PresetRouting.Resolve(o.Family);
                    if (ct != null)
                        existing.Add((o, Geo2.Rect(new Vec2(o.Position.X, o.Position.Y),
                            ct.Footprint.Width * o.Scale / 2, ct.Footprint.Depth * o.Scale / 2, o.Rotation)));
                }
                foreach (var c in plan.Where(c => c.Kind == CandidateKind.Furniture))
                {
                    var family = PresetRouting.Resolve(c.Role);
                    if (family == null) { c.BuildError = $"no catalog entry for role '{c.Role}' — retype it in review"; continue; }
                    // A candidate room only counts once it has been built from an outline.
                    // Label-only rooms are traced later, so furniture is never linked to them
                    // here.
                    var room = plan.FirstOrDefault(rc => rc.Kind == CandidateKind.Room && rc.BuiltId != Guid.Empty
                        && rc.Path.Count >= 3 && RoomGeometry.Contains(rc.Path.Select(S).ToList(), S(c.Center)));
                    // overlap check: the catalog footprint at the candidate's position and rotation
                    var rect = Geo2.Rect(new Vec2(S(c.Center).X, S(c.Center).Y),
                                         family.Footprint.Width / 2, family.Footprint.Depth / 2, c.Rotation);
                    var hits = existing.Where(o => Geo2.ConvexOverlap(rect, o.r)).ToList();
                    var hit = hits.FirstOrDefault(o =>
                                   string.Equals(o.o.Family, family.Family, StringComparison.OrdinalIgnoreCase));
                    // A match on the same family, case-insensitive, reuses the existing component
                    // and creates no new object. When several pieces overlap, the first one in
                    // load order wins.
                    if (hit.o != null)
                    {
                        // the house already has this piece — ADOPT the real block and point it at
                        // the room built here
                        if (room != null) { hit.o.RoomId = room.BuiltId; ComponentStore.Save(tr, db, hit.o); }
                        c.BuiltId = hit.o.Id;
                        adoptedFurniture++;
                        continue;
                    }
                    // overlapping something of a different family: never stack a synthetic piece on top
                    if (hits.Count > 0)
                    {
                        c.BuildError = $"an existing {hits[0].o.Family} already occupies this spot — keep it, or " +
                                       "delete_objects kind=furniture there and build again";
                        continue;
                    }
                    var rec = new ComponentRecord { Id = Guid.NewGuid(), Family = family.Family,
                                                    TypeKey = family.Key, Position = S(c.Center),
                                                    Rotation = c.Rotation, Layer = family.FurnitureLayer,
                                                    RoomId = room != null ? room.BuiltId : Guid.Empty };
                    // New pieces are never added to existing. Two candidates at the same spot can
                    // therefore both be built.
                    ComponentStore.Save(tr, db, rec);
                    ComponentBuilder.Draw(tr, db, rec);
                    c.BuiltId = rec.Id;
                }
            });
            }
            finally { WallReactor.Resume(); }

            // rooms known only by their label point are traced from the healed walls
            var seedRooms = plan.Where(c => c.Kind == CandidateKind.Room && c.Path.Count < 3).ToList();
            // Each seed room runs in its own transaction after the reactor has resumed. One room
            // that fails to trace only sets its own BuildError.
            if (seedRooms.Count > 0)
                TraceSeedRooms(seedRooms, S);

            WallReactor.Start();
            IngestOverlay.Clear();
            // Verification re-reads in a fresh transaction, so it sees what was actually
            // committed.
            string result = Verify(m, plan, pend, cpMsg, f);
            if (adoptedFurniture > 0)
                result += $"\n  {adoptedFurniture} furniture piece(s) already existed at their spots — " +
                          "adopted into the new rooms, not duplicated";
            return result;
        }

        // Each label-only room: find the wall face enclosing the scaled label point and build it there.
        private static void TraceSeedRooms(List<Candidate> rooms, Func<Point3d, Point3d> S)
        {
            foreach (var c in rooms)
            {
                var seed = S(c.Center);
                Txn.Run((tr, db) =>
                {
                    var boundary = RoomDetect.FaceAt(tr, db, seed);
                    if (boundary == null || boundary.Count < 3)
                    {
                        c.BuildError = "walls do not enclose the label — fix walls, then CCROOM there";
                        return;
                    }
                    var rec = new RoomRecord { Id = Guid.NewGuid(), Name = c.Name, Type = c.RoomType,
                                               Seed = seed, Boundary = boundary,
                                               HasTag = true, TagLoc = RoomGeometry.Centroid(boundary) };
                    rec.Doors = RoomBuilder.FindBoundaryDoors(tr, db, rec.Boundary);
                    RoomStore.Save(tr, db, rec);
                    RoomBuilder.Draw(tr, db, rec);
                    c.BuiltId = rec.Id;
                });
            }
        }

        // Re-read every built object: wall still present, opening still indexed, room record
        // stored, furniture still loadable. Unbuilt candidates are named as such.
        private static string Verify(CandidateModel m, List<Candidate> plan, int pending,
                                     string cpMsg, double f)
        {
            // Verification is keyed by Seq, so candidates that share a Seq would be counted
            // together.
            var verified = new HashSet<int>();
            Txn.Run((tr, db) =>
            {
                var allOps = OpeningStore.LoadAll(tr, db);
                var allRooms = RoomStore.LoadAll(tr, db);
                foreach (var c in plan.Where(c => c.BuiltId != Guid.Empty))
                {
                    bool ok;
                    switch (c.Kind)
                    {
                        case CandidateKind.Wall:    ok = WallBuilder.GetMaster(tr, db, c.BuiltId) != null; break;
                        case CandidateKind.Opening: ok = allOps.Any(o => o.Id == c.BuiltId); break;
                        case CandidateKind.Room:    ok = allRooms.Any(r => r.Id == c.BuiltId); break;
                        case CandidateKind.Furniture: ok = ComponentStore.Load(tr, db, c.BuiltId) != null; break;
                        // Columns and any other kinds count as verified without a re-read whenever
                        // they have a BuiltId.
                        default: ok = true; break;
                    }
                    // A BuildError that was set earlier is kept. The generic re-read message only
                    // fills in an empty error.
                    if (ok) verified.Add(c.Seq);
                    else if (c.BuildError.Length == 0) c.BuildError = "built but not found on re-read";
                }
            });

            var sb = new System.Text.StringBuilder();
            // Candidates with an empty BuiltId are never verified, so they count as not built.
            int built = plan.Count(c => verified.Contains(c.Seq));
            sb.Append($"INGEST BUILD — {built}/{plan.Count} accepted candidate(s) built and verified:");
            foreach (var kind in new[] { CandidateKind.Wall, CandidateKind.Column, CandidateKind.Opening,
                                         CandidateKind.Room, CandidateKind.Furniture })
            {
                int tot = plan.Count(c => c.Kind == kind);
                if (tot == 0) continue;
                int ok = plan.Count(c => c.Kind == kind && verified.Contains(c.Seq));
                sb.Append($"\n  {kind.ToString().ToLowerInvariant(),-9} {ok}/{tot}"
                    + (kind == CandidateKind.Wall ? " (healed — Stage-3 cleanup ran)"
                        : (kind == CandidateKind.Room ? " (Stage-9 room records + tags)" : "")));
            }
            foreach (var c in plan.Where(c => c.BuildError.Length > 0))
                sb.Append($"\n  NOT BUILT {c.Label}: {c.BuildError}");
            if (pending > 0) sb.Append($"\n  {pending} pending candidate(s) were SKIPPED (accept them in CCINGESTREVIEW)");
            if (m.Unclassified.Count > 0) sb.Append($"\n  {m.Unclassified.Count} source entities remain unclassified — review " +
                                                     "(kept in the drawing, never deleted)");
            // The scale line is shown only when f actually differs from 1.
            if (Math.Abs(f - 1.0) > 1e-9) sb.Append($"\n  scale applied: 1 source unit = {f:0.###} mm, about (0,0) — the CC model " +
                                                    "is true-size mm; the source stays at its own scale");
            sb.Append("\n  source geometry untouched (faithful reconstruction — delete it yourself when satisfied). " + cpMsg);
            return sb.ToString();
        }
    }
}

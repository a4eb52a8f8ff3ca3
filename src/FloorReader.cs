using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix;

/// <summary>Reads a floor's drawing into a FloorModel. Read-only: no locking beyond the caller's
/// transaction, no saving. One snapshot per read — callers that need freshness call Read again.</summary>
public static class FloorReader
{

    private static readonly HashSet<string> DerivedMarkers = new()
    {
        "FACE","OPSYM","STAIRNUM","ROOM","ROOMTAG","FURNISH","COMP",
        "STRUCTEDGE","SECTION","STAIRSEC","SCHED"
    };

    /// <summary>Every floor the current drawing knows: each level record (local, File empty) and each
    /// xref floor whose file exists. When every level is an xref floor and the host drawing holds wall
    /// masters, the host drawing gets its own selectable entry too.</summary>
    public static List<FloorTarget> All(Transaction tr, Database hostDb)
    {
        var all = new List<FloorTarget>();
        var levels = BuildingModel.Load(tr, hostDb);
        var xrefs = ProjectModel.ListXrefs(tr, hostDb, null);
        foreach (var lv in levels)
        {
            var t = new FloorTarget { Level = lv.Index, LevelName = lv.Name, File = lv.SourceFile ?? "" };
            if (t.File.Length > 0)
            {
                string? abs = ProjectModel.Resolve(hostDb, t.File);
                // A level whose xref file can't be resolved or doesn't exist gets no target, so
                // Resolve and FromText never offer a floor that Read cannot open.
                if (abs == null || !System.IO.File.Exists(abs)) continue;   // missing xref: no target (nothing to read)
                t.AbsPath = abs;
                // The first insert of the matching xref supplies the shift from floor to host
                // coordinates. An xref that is attached but not inserted leaves Shift at its
                // default.
                var xr = xrefs.FirstOrDefault(v => string.Equals(v.FullPath, abs, StringComparison.OrdinalIgnoreCase) && v.Inserts.Count > 0);
                if (xr != null) t.Shift = xr.Inserts[0].GetAsVector();
            }
            all.Add(t);
        }
        // The host entry exists only when every level is an xref floor. Otherwise a local level
        // already reads the host drawing, and adding it would make two targets for the same
        // drawing. Level -1 never matches a level reference.
        if (all.Count > 0 && all.All(t => t.File.Length > 0) && WallBuilder.EnumerateMasters(tr, hostDb).Count > 0)
            all.Add(new FloorTarget { Level = -1, LevelName = "(host drawing)" });
        return all;
    }

    /// <summary>Resolves one floor reference: level index ("2"), ordinals ("first"…), prefixed indexes
    /// ("L3", "level 4"), file-name fragment, or level name fragment.
    /// Exactly one floor must match — otherwise the error lists the floors or what matched, nothing is guessed.</summary>
    public static FloorTarget? Resolve(Transaction tr, Database hostDb, string? spec, out string error)
    {
        error = "";
        var all = All(tr, hostDb);
        if (all.Count == 0) { error = "no levels/floors defined — CCLEVEL/CCFLOOR first"; return null; }
        spec = (spec ?? "").Trim();
        if (spec.Length == 0) { error = "empty floor reference"; return null; }
        // explicit level references first, then file or level name fragments
        var lvls = LevelRefs(spec, all);
        if (int.TryParse(spec, out int bareLevel)) lvls.Add(bareLevel);
        // Explicit level references win. Fragment matching runs only when no level index matched,
        // so "2" never also picks up a file named "plan2".
        var hits = all.Where(t => lvls.Contains(t.Level)).ToList();
        if (hits.Count == 0)
            hits = all.Where(t => t.File.IndexOf(spec, StringComparison.OrdinalIgnoreCase) >= 0
                               || t.LevelName.IndexOf(spec, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Exactly one hit is returned. With zero or several hits nothing is guessed; the error
        // lists the candidates.
        if (hits.Count == 1) return hits[0];
        error = hits.Count == 0
            ? "no floor matches '" + spec + "' — floors: " + string.Join(", ", all.Select(t => $"[{t.Level}] {t.LevelName}"))
            : "'" + spec + "' matches several floors: " + string.Join(", ", hits.Select(t => $"[{t.Level}] {t.LevelName}"));
        return null;
    }

    /// <summary>Floors a chat message refers to — an explicit level/ordinal reference, or an xref floor
    /// whose file name appears in the text.</summary>
    public static List<FloorTarget> FromText(Transaction tr, Database hostDb, string text)
    {
        var all = All(tr, hostDb);
        var lvls = new HashSet<int>(LevelRefs(text, all));
        var hits = all.Where(t => lvls.Contains(t.Level)).ToList();
        // A file-name match is added only if the same target isn't already in the list, so a floor
        // referenced both by level and by file name appears once.
        foreach (var t in all)
            if (t.File.Length > 0
                && text.IndexOf(System.IO.Path.GetFileNameWithoutExtension(t.File), StringComparison.OrdinalIgnoreCase) >= 0
                && !hits.Contains(t)) hits.Add(t);
        return hits;
    }

    /// <summary>"level 3"/"floor 2"/"2nd floor"/"ground floor"/"L3", or a level name (longer than two
    /// characters) contained in the text. Numbers after level/floor/l match whole words only ("2" ≠ "L12").</summary>
    private static List<int> LevelRefs(string? text, List<FloorTarget> all)
    {
        // Padding with spaces lets the "gf " entry match at the very end of the text, and lets the
        // regex's \b anchor see a boundary at either edge.
        string t = " " + (text ?? "").ToLowerInvariant() + " ";
        var matches = new HashSet<int>();
        (string word, int level)[] ordinals =
        {
            ("ground", 0),   ("gf ", 0),
            ("first", 1),    ("1st", 1),
            ("second", 2),   ("2nd", 2),
            ("third", 3),    ("3rd", 3),
            ("fourth", 4),   ("4th", 4),
            ("fifth", 5),    ("5th", 5),
            ("sixth", 6),    ("6th", 6),
            ("seventh", 7),  ("7th", 7),
            ("terrace", int.MaxValue),   // no fixed index
        };
        // Ordinals are matched as plain substrings, so any text containing "first" or "2nd" adds
        // that level. "terrace" has no fixed index and is skipped; it is listed so it never yields
        // a level.
        foreach (var (w, lv) in ordinals)
            if (t.Contains(w) && lv != int.MaxValue) matches.Add(lv);
        // "level ~(index)", "floor ~(index)", lone "L~(index)" / "l ~(index)"
        foreach (System.Text.RegularExpressions.Match m in
            System.Text.RegularExpressions.Regex.Matches(t, @"\b(?:level|floor|l)\s*(\d+)\b"))
            if (int.TryParse(m.Groups[1].Value, out int lv)) matches.Add(lv);
        // level name contained in the text
        foreach (var f in all)
            if (f.LevelName.Length > 2 && t.Contains(f.LevelName.ToLowerInvariant())) matches.Add(f.Level);
        return matches.ToList();
    }

    /// <summary>The floor the active drawing IS (matched by its full path).</summary>
    public static FloorTarget? ActiveFloor(Transaction tr, Database hostDb)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        string? path = null;
        // An unsaved or unnamed drawing can make GetFullPath throw. That case is treated as having
        // no active floor.
        try { path = doc == null ? null : System.IO.Path.GetFullPath(doc.Database.Filename); } catch { }
        if (path == null) return null;
        // Local levels have no AbsPath, so only an xref floor whose file is the active drawing can
        // match.
        return All(tr, hostDb).FirstOrDefault(t => string.Equals(t.AbsPath, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads the whole floor — the host drawing itself, or the xref floor's own drawing.</summary>
    public static FloorModel Read(Transaction hostTr, Database hostDb, FloorTarget target)
    {
        var m = new FloorModel { Target = target };
        // A local level reads the host through the caller's transaction. An xref floor is read
        // from its own file through a separate callback.
        if (target.File.Length == 0) Collect(hostTr, hostDb, m);
        else ProjectEdit.ReadFloor(target.AbsPath, (t, d) => Collect(t, d, m));
        return m;
    }

    /// <summary>Collects the marked entities of model space, the plain ones, and the stored openings,
    /// rooms, stairs and components into the model.</summary>
    private static void Collect(Transaction t, Database d, FloorModel m)
    {
        // A failure loading views leaves Views empty and doesn't stop the rest of the read.
        try
        {
            foreach (var v in SectionStore.LoadAll(t, d))
                m.Views.Add(new ViewInfo { Id = v.Id, Elevation = v.Elevation, Dir = v.Dir.ToString(), Placement = v.Placement, RefLevel = v.RefLevel });
        }
        catch { }
        var wallMap = new Dictionary<Guid, string>();
        var others = new Dictionary<string, int>();
        var seenStairs = new HashSet<string>();
        var bt = (BlockTable)t.GetObject(d.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId oid in (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
        {
            var e = t.GetObject(oid, OpenMode.ForRead) as Entity;
            if (e == null) continue;
            string? marker = null;
            // A marker that can't be read is treated as no marker, so the entity counts as plain.
            try { marker = WallXData.Marker(e); } catch { }
            if (marker == null)
            {
                // an entity without a marker is counted as plain
                m.PlainEntities++;
                // the largest closed polyline on a site/boundary/plot layer is the site boundary
                if (e is Autodesk.AutoCAD.DatabaseServices.Polyline sitePl && sitePl.Closed && sitePl.NumberOfVertices >= 3)
                {
                    string sl = (e.Layer ?? "").ToUpperInvariant();
                    if (sl.Contains("SITE") || sl.Contains("BOUNDARY") || sl.Contains("PLOT"))
                    {
                        var loop = new List<Point3d>();
                        for (int i = 0; i < sitePl.NumberOfVertices; i++) loop.Add(sitePl.GetPoint3dAt(i));
                        // Keeps only the largest closed loop, so several site polylines still give
                        // one boundary.
                        if (RoomGeometry.Area(loop) > RoomGeometry.Area(m.SiteBoundary)) m.SiteBoundary = loop;
                    }
                }
                // bare lines/polylines longer than one unit are remembered, up to twelve
                if (m.PlainLines.Count < 12)
                {
                    if (e is Autodesk.AutoCAD.DatabaseServices.Line pl && pl.Length > 1.0)
                        m.PlainLines.Add(new PlainLineInfo { Kind = "line", A = pl.StartPoint, B = pl.EndPoint,
                            Layer = e.Layer ?? "", Length = pl.Length });
                    else if (e is Autodesk.AutoCAD.DatabaseServices.Polyline pp && pp.NumberOfVertices >= 2 && pp.Length > 1.0)
                        m.PlainLines.Add(new PlainLineInfo { Kind = "polyline", A = pp.GetPoint3dAt(0), B = pp.GetPoint3dAt(pp.NumberOfVertices - 1),
                            Layer = e.Layer ?? "", Length = pp.Length });
                }
                continue;
            }
            if (marker == "STAIR" && e is BlockReference sbr
                && WallXData.TryReadId(e, "STAIR", out Guid sid))
            {
                StairRecord? sr = null;
                // Stair data inline on the block is preferred. The stored record's path is in
                // block-local coordinates, so it is shifted by the block position before use.
                if (WallXData.TryReadStair(sbr, out var rec)) sr = rec;
                else
                {
                    var full = StairStore.Load(t, d, sid);
                    if (full != null && full.Path != null && full.Path.Count >= 2)
                    {
                        sr = full;
                        Vector3d off = sbr.Position.GetAsVector();
                        sr.Path = full.Path.Select(p => p + off).ToList();
                    }
                }
                if (sr == null || sr.Path.Count == 0) continue;
                var c = Centroid(sr.Path);
                // The key combines the id with the centroid rounded to whole units. Copies of one
                // stair block at different places are kept; duplicate reads of the same spot are
                // dropped.
                if (!seenStairs.Add($"{sid:N}|{c.X:0}|{c.Y:0}")) continue;   // same stair already read
                // A first segment of one unit or less gives no usable direction, so the run falls
                // back to +X.
                Vector3d dir = sr.Path.Count >= 2 && sr.Path[0].DistanceTo(sr.Path[1]) > 1.0
                    ? (sr.Path[1] - sr.Path[0]).GetNormal() : Vector3d.XAxis;
                m.Stairs.Add(new StairInfo
                {
                    Id = sid, TypeKey = sr.TypeKey, Width = sr.Width, Height = sr.Height,
                    Risers = sr.Risers, Riser = sr.Riser, Going = sr.Going,
                    Flights = Math.Max(1, sr.Path.Count - 1), Path = new List<Point3d>(sr.Path),
                    Centroid = c, RunDir = dir
                });
                continue;
            }
            if (marker == "AXIS" && e is Autodesk.AutoCAD.DatabaseServices.Polyline ap
                && WallXData.ReadAxis(e, out Guid wid, out string role, out double width, out bool trustA))
            {
                var w = new WallInfo { Id = wid, Role = role, Width = width, Handle = e.Handle.ToString() };
                for (int i = 0; i < ap.NumberOfVertices; i++) w.Centerline.Add(ap.GetPoint3dAt(i));
                m.Walls.Add(w);
                wallMap[wid] = w.Handle;
                continue;
            }
            if (marker == "COL" && WallXData.ReadCol(e, out Guid coid, out string shape, out double ca, out double cb, out bool trustB))
            {
                Point3d cc;
                try
                {
                    var x = e.GeometricExtents;
                    cc = new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, 0);
                }
                catch { continue; }
                m.Columns.Add(new ColumnInfo { Id = coid, Shape = shape, A = ca, B = cb, Center = cc, Handle = e.Handle.ToString() });
                continue;
            }
            if ((marker == "BEAM" || marker == "SLAB" || marker == "PLINTH" || marker == "PARAPET")
                && WallXData.ReadStruct(e, out string sk, out Guid ssid, out int slevel, out double sw, out double sd))
            {
                var c = Point3d.Origin;
                try
                {
                    var x = e.GeometricExtents;
                    c = new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, 0);
                }
                catch { }
                m.Structs.Add(new StructInfo { Kind = sk.ToLowerInvariant(), Id = ssid, Level = slevel, W = sw, D = sd, Center = c, Handle = e.Handle.ToString() });
                continue;
            }
            // Derived and already-handled markers are left out of the tally. Others counts only
            // unrecognised markers, including a recognised marker whose data failed to read.
            if (!DerivedMarkers.Contains(marker) && marker != "AXIS" && marker != "COL" && marker != "STAIR")
                others[marker] = others.TryGetValue(marker, out int n) ? n + 1 : 1;
        }
        foreach (var ot in others) m.Others.Add(new OtherInfo { Marker = ot.Key, Count = ot.Value });
        var wallMasters = WallBuilder.EnumerateMasters(t, d);
        foreach (var o in OpeningStore.LoadAll(t, d))
        {
            var host = wallMasters.FirstOrDefault(x => x.Id == o.HostId);
            // An opening whose host wall is missing, or whose distance falls outside the
            // centerline, is left out.
            if (host != null && WallBuilder.PointAtDist(host.Centerline, o.PosDist, out var pt, out _))
                m.Openings.Add(new OpeningInfo { Id = o.Id, Family = o.Family.ToLowerInvariant(), TypeKey = o.TypeKey,
                    Width = o.Width, WallId = o.HostId, Center = pt });
        }
        foreach (var r in RoomStore.LoadAll(t, d))
        {
            if (r.Boundary.Count < 3) continue;
            string name = !string.IsNullOrWhiteSpace(r.Name) ? r.Name : RoomTypes.Display(r.Type);
            if (string.IsNullOrWhiteSpace(name)) name = "room";
            m.Rooms.Add(new RoomInfo { Id = r.Id, Name = name, Type = r.Type,
                AreaM2 = r.Area / 1e6, Boundary = new List<Point3d>(r.Boundary),
                Centroid = Centroid(r.Boundary), Doors = r.Doors.Count });
        }
        // stored stairs not already read from the tagged blocks
        foreach (var r in StairStore.LoadAll(t, d))
        {
            // Stairs already read from tagged blocks are skipped by id, so a stair appears once
            // even if it is both stored and placed.
            if (r.Path.Count == 0 || m.Stairs.Any(x => x.Id == r.Id)) continue;
            Vector3d dir = r.Path.Count >= 2 && r.Path[0].DistanceTo(r.Path[1]) > 1.0
                ? (r.Path[1] - r.Path[0]).GetNormal() : Vector3d.XAxis;
            m.Stairs.Add(new StairInfo { Id = r.Id, TypeKey = r.TypeKey, Width = r.Width,
                Height = r.Height, Risers = r.Risers, Riser = r.Riser, Going = r.Going,
                Flights = Math.Max(1, r.Path.Count - 1), Path = new List<Point3d>(r.Path),
                Centroid = Centroid(r.Path), RunDir = dir });
        }
        foreach (var c in ComponentStore.LoadAll(t, d))
        {
            // equipment doesn't self-describe its footprint — resolve through the catalog
            double w = 0, dep = 0;
            // The catalog footprint is scaled by the instance scale, e.g. 600 × 1.5 = 900. An
            // unknown type leaves 0 × 0.
            try { if (TypeCatalog.Get(c.Family, c.TypeKey) is IComponentType ct) { w = ct.Footprint.Width * c.Scale; dep = ct.Footprint.Depth * c.Scale; } } catch { }
            m.Components.Add(new ComponentInfo { Id = c.Id, Family = c.Family, TypeKey = c.TypeKey,
                Position = c.Position, W = w, D = dep, Rotation = c.Rotation });
        }
    }

    private static Point3d Centroid(IList<Point3d> pts)
    {
        double x = 0, y = 0;
        foreach (var p in pts) { x += p.X; y += p.Y; }
        // Guarding with 1 makes an empty list give the origin instead of NaN.
        int n = Math.Max(1, pts.Count);
        return new Point3d(x / n, y / n, 0);
    }

    /// <summary>Summaries of up to two floors a message refers to (levels in skipLevels left out),
    /// read on the main thread. Empty when there is no active document or the read fails.</summary>
    public static string AugmentContext(string userText, ICollection<int>? skipLevels = null)
    {
        // Document locking and transactions must run on the main thread, so the whole read is
        // marshalled there.
        return MainThread.Invoke(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";
            var sb = new System.Text.StringBuilder();
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var fts = FromText(tr, doc.Database, userText);
                    // levels the caller already covers are skipped
                    if (skipLevels != null) fts = fts.Where(t => !skipLevels.Contains(t.Level)).ToList();
                    // At most two floors are summarised, to keep the added context short.
                    foreach (var tg in fts.Take(2))
                    {
                        var m = Read(tr, doc.Database, tg);
                        sb.AppendLine();
                        sb.AppendLine(m.Summary(60));
                    }
                    // Commit is called even though the read makes no changes.
                    tr.Commit();
                }
            }
            catch { }
            return sb.ToString();
        });
    }

}

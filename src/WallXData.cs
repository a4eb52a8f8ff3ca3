/*
 * Writes and reads tagged XData records under one registered application name, so entities the
 * plugin creates can be found and decoded later. Each buffer starts with the 1001 application
 * name, then a 1000 marker string at index 1 naming the record kind, and usually a GUID in
 * 32-digit "N" form at index 2, then fixed typed fields. Every writer has a reader that must agree
 * with it index by index. Readers check length and marker, parse inside a try, and report failure
 * instead of throwing. EnsureRegApp must run in the database before any of these buffers is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using HostAp = Autodesk.AutoCAD.ApplicationServices.Application;

// ═══════════════════════════════════════════════════════════════════════════
//  FentaLix — data layer
//  Wall-axis + XData discipline.
// ═══════════════════════════════════════════════════════════════════════════

namespace FentaLix
{
    /// <summary>
    /// MELBELIX_WALL XData discipline.
    /// Every object AXIS creates carries a marker so its own work can be found
    /// again by reading the XData. Never clobber foreign XData.
    /// </summary>
    public static class WallXData
    {
        /// <summary>
        /// Every reader looks its data up with GetXDataForApplication(AppName), so a buffer stored
        /// under any other name is invisible to all of them.
        /// </summary>
        public const string AppName = "MELBELIX_WALL";
        /// <summary>
        /// Markers sit at index 1 and are compared with exact, case-sensitive string equality, so a
        /// reader decodes only records that carry the marker it checks for.
        /// </summary>
        public const string AxisMarker = "AXIS";
        public const string FaceMarker = "FACE";
        public const string ColMarker = "COL";
        public const string SymMarker  = "OPSYM";    // opening symbol block, carries opening id + center
        // stair path + storeyed snapshot/schedule carriers
        public const string StairMarker = "STAIR";     // centerline LWPOLYLINE carries path + dims
        public const string StairSecMarker = "STAIRSEC"; // sectioned stair presentation
        public const string StairNumMarker = "STAIRNUM"; // carries level for the multi-storey renderer
        public const string SchedMarker = "SCHED";     // per-storey schedule derived data
        public const string CompMarker  = "COMP";      // derived-comparison report output
        public const string RoomMarker = "ROOM";   // centerline carries room id
        public const string RoomTagMarker = "ROOMTAG";   // its presentation leader tag
        public const string FurnishMarker = "FURNISH";
        public const string BeamMarker = "BEAM";
        public const string StructEdgeMarker = "STRUCTEDGE";   // exterior slab rim edge
        public const string SlabMarker = "SLAB";     // slab/void
        public const string PlinthMarker = "PLINTH";
        public const string ParapetMarker = "PARAPET";
        public const string SectionMarker = "SECTION";
        // wall axis = CENTERLINE layer
        public const string AxisLayer = "CENTERLINE";

        /// <summary>
        /// Opens the regapp table for read and upgrades it only when the name is missing, so
        /// repeated calls do nothing. The new record is registered with the transaction and is
        /// committed or discarded along with it.
        /// </summary>
        public static void EnsureRegApp(Transaction tr, Database db)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(AppName)) return;
            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord { Name = AppName };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Has MELBELIX_WALL XData at all (probe/purge sweep).</summary>
        public static bool IsOurs(DBObject o)
        {
            // A non-entity, or any exception, counts as not ours. Having a buffer under AppName is
            // enough, whatever its marker.
            Entity e = o as Entity;
            if (e == null) return false;
            try
            {
                return e.GetXDataForApplication(AppName) != null;
            }
            catch { return false; }
        }

        /// <summary>XData marker string (AXIS / FACE / OPSYM / ...) or null.</summary>
        public static string Marker(Entity e)
        {
            // A buffer that holds only the application name has length 1 and yields null instead
            // of a marker.
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return null;
            try
            {
                TypedValue[] v = rb.AsArray();
                return v.Length > 1 ? Convert.ToString(v[1].Value) : null;
            }
            catch { return null; }
        }

        public static ResultBuffer AxisXData(Guid id, string role, double width, bool fill)
        {
            // Layout: 0 app, 1 AXIS, 2 id, 3 role (null becomes "EXT-WALLS"), 4 width as a 1040
            // real, 5 fill as a 1070 short of 1 or 0. ReadAxis expects exactly these indices.
            return new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, AxisMarker),
                new TypedValue(1000, id.ToString("N")),
                new TypedValue(1000, role ?? "EXT-WALLS"),
                new TypedValue(1040, width),
                new TypedValue(1070, (short)(fill ? 1 : 0)));
        }

        public static bool ReadAxis(Entity e, out Guid id, out string role, out double width, out bool fill)
        {
            // The outs are preset before any check. A malformed id makes ParseExact throw, which
            // is caught and returned as false. Fill tests bit 0, so a stored 3 also reads as true.
            id = Guid.Empty; role = "EXT-WALLS"; width = 0; fill = false;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                if (v.Length < 6 || Convert.ToString(v[1].Value) != AxisMarker) return false;
                id = Guid.ParseExact(Convert.ToString(v[2].Value), "N");
                role = Convert.ToString(v[3].Value);
                width = Convert.ToDouble(v[4].Value);
                fill = (Convert.ToInt16(v[5].Value) & 1) != 0;
                return true;
            }
            catch { return false; }
        }

        public static ResultBuffer FaceXData()
        {
            // Holds only two entries, the app name and FACE, so TryReadId fails its length check
            // on a face; Marker is how one is recognised.
            return new ResultBuffer(new TypedValue(1001, AppName), new TypedValue(1000, FaceMarker));
        }

        // Opening marker — two layouts exist. This one parks the centre as a
        // single 1011 point at index 3; the full-record overload below stores it
        // as the last two 1040 scalars. TryReadSymbolCenter knows both.
        public static ResultBuffer SymbolXData(Guid openingId, Point3d center)
        {
            // Four entries: 0 app, 1 OPSYM, 2 id, 3 centre as a 1011 point. TryReadOpening rejects
            // this layout because it has no record fields, while TryReadSymbolCenter and
            // TryReadSymbolId read it.
            return new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, SymMarker),
                new TypedValue(1000, openingId.ToString("N")),
                new TypedValue(1011, center));
        }

        // Serialize the opening fields so a plan can be rebuilt from them. The
        // centre is stored as two trailing scalars.
        public static ResultBuffer SymbolXData(OpeningRecord rec, Point3d center)
        {
            // Eleven entries: 2 id, 3 family (null becomes "door"), 4 type key, 5 host id, 6
            // position distance, 7 width, 8 hand as a short, 9 and 10 centre X and Y. Z is not
            // stored, so readers rebuild the centre at z = 0.
            return new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, SymMarker),
                new TypedValue(1000, rec.Id.ToString("N")),
                new TypedValue(1000, rec.Family ?? "door"),
                new TypedValue(1000, rec.TypeKey ?? ""),
                new TypedValue(1000, rec.HostId.ToString("N")),
                new TypedValue(1040, rec.PosDist),
                new TypedValue(1040, rec.Width),
                new TypedValue(1070, (short)rec.Hand),
                new TypedValue(1040, center.X),
                new TypedValue(1040, center.Y));
        }

        /// <summary>Opening record + circle center; false if not a full opening symbol.</summary>
        public static bool TryReadOpening(Entity e, out OpeningRecord rec, out Point3d center)
        {
            rec = null; center = Point3d.Origin;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                if (v.Length < 3 || Convert.ToString(v[1].Value) != SymMarker) return false;
                // A non-point at index 3 marks the full layout. A four-entry symbol buffer passes
                // neither this test nor the next one, so it ends at false.
                if (v.Length >= 11 && !(v[3].Value is Point3d))
                {
                    rec = new OpeningRecord
                    {
                        Id = Guid.ParseExact(Convert.ToString(v[2].Value), "N"),
                        Family = Convert.ToString(v[3].Value),
                        TypeKey = Convert.ToString(v[4].Value),
                        HostId = Guid.ParseExact(Convert.ToString(v[5].Value), "N"),
                        PosDist = Convert.ToDouble(v[6].Value),
                        Width = Convert.ToDouble(v[7].Value),
                        Hand = Convert.ToInt16(v[8].Value)
                    };
                    center = new Point3d(Convert.ToDouble(v[9].Value), Convert.ToDouble(v[10].Value), 0);
                    return true;
                }
                // back-compat: the full-record payload WITH the leading 1011 point.
                if (v.Length >= 10 && v[3].Value is Point3d leadingCenter)
                {
                    rec = new OpeningRecord
                    {
                        Id = Guid.ParseExact(Convert.ToString(v[2].Value), "N"),
                        Family = Convert.ToString(v[4].Value),
                        TypeKey = Convert.ToString(v[5].Value),
                        HostId = Guid.ParseExact(Convert.ToString(v[6].Value), "N"),
                        PosDist = Convert.ToDouble(v[7].Value),
                        Width = Convert.ToDouble(v[8].Value),
                        Hand = Convert.ToInt16(v[9].Value)
                    };
                    center = leadingCenter;
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        public static bool TryReadSymbolId(Entity e, out Guid openingId)
        {
            // Delegates to TryReadSymbolCenter, so it succeeds as soon as the id parses, whether
            // or not a centre is found.
            Point3d c;
            return TryReadSymbolCenter(e, out openingId, out c);
        }

        // generic (marker, id) for wall/element linkage markers
        // (door swings, assembly members).
        public static ResultBuffer IdXData(string marker, Guid id)
        {
            // Three entries (0 app, 1 marker, 2 id), which TryReadId reads back.
            return new ResultBuffer(new TypedValue(1001, AppName),
                new TypedValue(1000, marker), new TypedValue(1000, id.ToString("N")));
        }

        public static bool TryReadId(Entity e, string marker, out Guid id)
        {
            id = Guid.Empty;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                // Only indices 1 and 2 are read, so any longer record whose marker matches also
                // yields its id; for example, TryReadId(e, AxisMarker, out id) works on a wall
                // axis.
                if (v.Length < 3 || Convert.ToString(v[1].Value) != marker) return false;
                id = Guid.ParseExact(Convert.ToString(v[2].Value), "N");
                return true;
            }
            catch { return false; }
        }

        // ── stair path ──────────────────

        /// <summary>STAIR XData: id + stair dimensions + the centreline path.</summary>
        public static ResultBuffer StairXData(StairRecord r)
        {
            // The fixed header has eleven entries: 2 id; 3 to 6 height, width, riser and going as
            // reals; 7 to 9 risers, side and rail as shorts; 10 the point count. A null path
            // writes a count of 0.
            ResultBuffer rb = new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, StairMarker),
                new TypedValue(1000, r.Id.ToString("N")),
                new TypedValue(1040, r.Height),
                new TypedValue(1040, r.Width),
                new TypedValue(1040, r.Riser),
                new TypedValue(1040, r.Going),
                new TypedValue(1070, (short)r.Risers),
                new TypedValue(1070, (short)r.Side),
                new TypedValue(1070, (short)r.Rail),
                new TypedValue(1070, (short)(r.Path?.Count ?? 0)));
            // Path points follow the header from index 11 as 1011 entries, in path order, which is
            // where TryReadStair starts looking.
            if (r.Path != null) foreach (Point3d pt in r.Path) rb.Add(new TypedValue(1011, pt));
            return rb;
        }

        public static bool TryReadStair(Entity e, out StairRecord rec)
        {
            rec = null;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                if (v.Length < 11 || Convert.ToString(v[1].Value) != StairMarker) return false;
                StairRecord rr = new StairRecord
                {
                    Id = Guid.ParseExact(Convert.ToString(v[2].Value), "N"),
                    Height = Convert.ToDouble(v[3].Value),
                    Width = Convert.ToDouble(v[4].Value),
                    Riser = Convert.ToDouble(v[5].Value),
                    Going = Convert.ToDouble(v[6].Value),
                    Risers = Convert.ToInt16(v[7].Value),
                    Side = Convert.ToInt16(v[8].Value),
                    Rail = Convert.ToInt16(v[9].Value)
                };
                // The stored count caps how many points are taken, and non-point entries are
                // skipped. With a count of 3 and five points appended, only the first three are
                // kept.
                int n = Convert.ToInt16(v[10].Value);
                List<Point3d> path = new List<Point3d>();
                for (int i = 11; i < v.Length && path.Count < n; i++)
                    if (v[i].Value is Point3d pt) path.Add(pt);
                // A path with fewer than two points is refused, so a record written with a null or
                // one-point path does not read back.
                if (path.Count < 2) return false;
                rr.Path = path;
                rec = rr;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Opening-symbol id + circle center from its embedded XData (locator).
        /// True once the id is read; the center stays at the origin if neither layout matches.</summary>
        public static bool TryReadSymbolCenter(Entity e, out Guid openingId, out Point3d center)
        {
            openingId = Guid.Empty;
            center = Point3d.Origin;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                if (v.Length < 3 || Convert.ToString(v[1].Value) != SymMarker) return false;
                openingId = Guid.ParseExact(Convert.ToString(v[2].Value), "N");
                // Full-record layout first: center as scalars at indices 9,10.
                if (v.Length >= 11 && !(v[9].Value is Point3d) && v[9].Value is double cx
                    && v[10].Value is double cy)
                {
                    center = new Point3d(cx, cy, 0);
                    return true;
                }
                // Then the legacy 1011-point layout.
                if (v.Length >= 4 && v[3].Value is Point3d legacy)
                {
                    center = legacy;
                    return true;
                }
                return true;
            }
            catch { return false; }
        }

        // ── structural XData (beam/col/slab/plinth/parapet) ──

        /// <summary>XData for any structural marker carrying (id, level, w, d):
        /// BEAM, SLAB, PLINTH, PARAPET.</summary>
        public static ResultBuffer StructXData(string marker, Guid id, int level, double w, double d)
        {
            // Six entries: 2 id, 3 level as a 1070 short, 4 and 5 the two reals w and d.
            return new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, marker),
                new TypedValue(1000, id.ToString("N")),
                new TypedValue(1070, (short)level),
                new TypedValue(1040, w),
                new TypedValue(1040, d));
        }

        /// <summary>Reads a BEAM / SLAB / PLINTH / PARAPET marker written by StructXData.</summary>
        public static bool ReadStruct(Entity e, out string marker, out Guid id, out int level, out double w, out double d)
        {
            marker = null; id = Guid.Empty; level = 0; w = 0; d = 0;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                // COL records also have six or more entries, but their index 3 is a shape string,
                // so the marker filter below keeps them out.
                if (v.Length < 6) return false;
                string m = Convert.ToString(v[1].Value);
                if (m != BeamMarker && m != SlabMarker && m != PlinthMarker && m != ParapetMarker) return false;
                marker = m;
                id = Guid.ParseExact(Convert.ToString(v[2].Value), "N");
                level = Convert.ToInt16(v[3].Value);
                w = Convert.ToDouble(v[4].Value);
                d = Convert.ToDouble(v[5].Value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>XData for a COL: id, shape, A, B, poche flag.</summary>
        public static ResultBuffer ColXData(Guid id, string shape, double a, double b, bool poche)
        {
            // Seven entries: 3 shape (null becomes "Rectangular"), 4 and 5 dimensions A and B, 6
            // poche flag as a short of 1 or 0.
            return new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, ColMarker),
                new TypedValue(1000, id.ToString("N")),
                new TypedValue(1000, shape ?? "Rectangular"),
                new TypedValue(1040, a), new TypedValue(1040, b),
                new TypedValue(1070, (short)(poche ? 1 : 0)));
        }

        public static bool ReadCol(Entity e, out Guid id, out string shape, out double a, out double b, out bool poche)
        {
            // Needs seven entries and the COL marker. Poche tests bit 0, like the axis fill flag.
            id = Guid.Empty; shape = "Rectangular"; a = 0; b = 0; poche = false;
            ResultBuffer rb = e.GetXDataForApplication(AppName);
            if (rb == null) return false;
            try
            {
                TypedValue[] v = rb.AsArray();
                if (v.Length < 7 || Convert.ToString(v[1].Value) != ColMarker) return false;
                id = Guid.ParseExact(Convert.ToString(v[2].Value), "N");
                shape = Convert.ToString(v[3].Value);
                a = Convert.ToDouble(v[4].Value);
                b = Convert.ToDouble(v[5].Value);
                poche = (Convert.ToInt16(v[6].Value) & 1) != 0;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Blank the FentaLix XData block on an entity.</summary>
        public static void Strip(Entity e)
        {
            // Assigning a buffer that holds only the application name is the AutoCAD way to remove
            // that application's XData; XData from other applications on the entity stays.
            e.XData = new ResultBuffer(new TypedValue(1001, AppName));
        }

        /// <summary>
        /// Lightweight polylines give their vertices in order as 3D points, and lines give their
        /// two endpoints. Arc bulges are not sampled, and a closed polyline does not repeat its
        /// first vertex. Any other entity gives an empty list, never null.
        /// </summary>
        public static List<Point3d> ReadCenterline(Entity e)
        {
            List<Point3d> pts = new List<Point3d>();
            Polyline pl = e as Polyline;
            if (pl != null)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i));
            }
            else if (e is Line ln)
            {
                pts.Add(ln.StartPoint);
                pts.Add(ln.EndPoint);
            }
            return pts;
        }
    }
}

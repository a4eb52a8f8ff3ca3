using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>The rows of one schedule table: a title, the column heads and widths (paper mm), the data rows.</summary>
    internal sealed class ScheduleGrid
    {
        public string Title = "";
        public string[] Head = new string[0];
        public double[] Widths = new double[0];
        public List<string[]> Rows = new List<string[]>();
    }

    /// <summary>
    /// The door, window and stair schedules of the drawing: one stack of tables at one anchor in
    /// model space, tallied from the stored openings and stairs (of the floor files too, on a
    /// project host). The anchor is kept in the named-object dictionary; a refresh rewrites the
    /// tables only where their contents changed. The stack is one object: a single table gone
    /// is drawn again, but once the user has erased them all the anchor is forgotten and the
    /// schedule stays deleted.
    /// </summary>
    public static class Schedules
    {
        public const string AnchorKey = "MELBELIX_SCHEDULE";
        public const string DoorTitle = "DOOR SCHEDULE", WindowTitle = "WINDOW SCHEDULE", StairTitle = "STAIR SCHEDULE", RoomTitle = "ROOM SCHEDULE";

        /// <summary>Paper sizes of a table, in millimetres: text height, row height, gap between stacked tables.</summary>
        internal const double TextMm = 2.5, RowMm = 7, GapMm = 10;

        /// <summary>Places the schedule stack at <paramref name="at"/>, replacing one placed before.</summary>
        public static void Place(Transaction tr, Database db, Point3d at)
        {
            Delete(tr, db);
            var stack = Guid.NewGuid();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var xr = new Xrecord { Data = new ResultBuffer(new TypedValue(10, at), new TypedValue(1, stack.ToString("N"))) };
            nod.SetAt(AnchorKey, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
            Lay(tr, db, at, stack, new List<Table>());
        }

        /// <summary>Brings the placed tables up to date with the drawing; nothing when none is placed.</summary>
        public static void Refresh(Transaction tr, Database db) => Update(tr, db);

        /// <summary>Erases the schedule tables and forgets the anchor, so no refresh redraws them; returns the tables erased.</summary>
        public static int Delete(Transaction tr, Database db)
        {
            int n = 0;
            foreach (var t in Live(tr, db))
            {
                t.UpgradeOpen();
                t.Erase();
                n++;
            }
            Forget(tr, db);
            return n;
        }

        /// <summary>True when it changed anything.</summary>
        internal static bool Update(Transaction tr, Database db)
        {
            if (!TryAnchor(tr, db, out Point3d at, out Guid stack)) return false;
            var live = Live(tr, db);
            // Every table erased by hand: the user deleted the schedule.
            if (live.Count == 0) { Forget(tr, db); return true; }
            return Lay(tr, db, at, stack, live);
        }

        /// <summary>Fills the stack's tables top-down from the anchor, making the missing ones; true when any was written.</summary>
        private static bool Lay(Transaction tr, Database db, Point3d at, Guid stack, List<Table> live)
        {
            Collect(tr, db, out var openings, out var stairs);
            double unit = Config.AnnotationScale;
            bool changed = false;
            foreach (var g in Grids(openings, stairs))
            {
                var t = live.FirstOrDefault(x => x.Rows.Count > 0 && x.Cells[0, 0].TextString == g.Title);
                if (t == null)
                {
                    LayerStandards.EnsureLayer(tr, db, "A-ANNO");
                    WallXData.EnsureRegApp(tr, db);
                    t = new Table();
                    Txn.AppendToModelSpace(tr, db, t);
                    t.Layer = "A-ANNO";
                    t.XData = WallXData.IdXData(WallXData.SchedMarker, stack);
                    Fill(t, g, at, unit);
                    changed = true;
                }
                else if (!Same(t, g, at))
                {
                    t.UpgradeOpen();
                    Fill(t, g, at, unit);
                    changed = true;
                }
                at -= new Vector3d(0, t.Height + GapMm * unit, 0);
            }
            return changed;
        }

        /// <summary>The door, window and stair schedules of the records given.</summary>
        internal static List<ScheduleGrid> Grids(List<OpeningRecord> openings, List<StairRecord> stairs)
        {
            var doors = new ScheduleGrid { Title = DoorTitle, Head = new[] { "MARK", "TYPE", "WIDTH", "HEIGHT", "QTY" }, Widths = new[] { 15.0, 45, 20, 20, 15 } };
            var windows = new ScheduleGrid { Title = WindowTitle, Head = new[] { "MARK", "TYPE", "WIDTH", "HEIGHT", "SILL", "QTY" }, Widths = new[] { 15.0, 45, 20, 20, 20, 15 } };
            // Any family but window is a door, as OpeningRecord.Layer has it.
            foreach (var grp in openings
                .GroupBy(o => (win: string.Equals(o.Family, "window", StringComparison.OrdinalIgnoreCase), o.TypeKey, w: Math.Round(o.Width)))
                .OrderBy(g => g.Key.TypeKey, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key.w))
            {
                var o = grp.First();
                if (grp.Key.win)
                    windows.Rows.Add(new[] { "W" + (windows.Rows.Count + 1), TypeName(o), Mm(grp.Key.w),
                        Mm(Config.LintelHeight - Config.SillHeight), Mm(Config.SillHeight), grp.Count().ToString(CultureInfo.InvariantCulture) });
                else
                    doors.Rows.Add(new[] { "D" + (doors.Rows.Count + 1), TypeName(o), Mm(grp.Key.w),
                        Mm(Config.LintelHeight), grp.Count().ToString(CultureInfo.InvariantCulture) });
            }
            var st = new ScheduleGrid { Title = StairTitle, Head = new[] { "MARK", "TYPE", "WIDTH", "RISE", "RISERS", "RISER", "GOING" }, Widths = new[] { 15.0, 30, 20, 20, 18, 18, 18 } };
            foreach (var s in stairs)
                st.Rows.Add(new[] { "S" + (st.Rows.Count + 1), s.TypeKey, Mm(s.Width), Mm(s.Height),
                    s.Risers.ToString(CultureInfo.InvariantCulture), s.Riser.ToString("0.#", CultureInfo.InvariantCulture), Mm(s.Going) });
            return new List<ScheduleGrid> { doors, windows, st };
        }

        /// <summary>The room schedule (the sheet set's; the model-space stack has none).</summary>
        internal static ScheduleGrid RoomGrid(List<RoomRecord> rooms)
        {
            var g = new ScheduleGrid { Title = RoomTitle, Head = new[] { "NAME", "TYPE", "AREA (m2)" }, Widths = new[] { 45.0, 35, 25 } };
            foreach (var r in rooms.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                g.Rows.Add(new[] { r.Name ?? "", RoomTypes.Display(r.Type) ?? r.Type ?? "", (r.Area / 1e6).ToString("0.00", CultureInfo.InvariantCulture) });
            return g;
        }

        /// <summary>Writes the grid into the table at <paramref name="at"/> (top-left), sized by paper mm times <paramref name="unit"/>.</summary>
        internal static void Fill(Table t, ScheduleGrid g, Point3d at, double unit)
        {
            int cols = g.Head.Length;
            t.SetSize(g.Rows.Count + 2, cols);
            t.Position = at;
            t.SetRowHeight(RowMm * unit);
            for (int c = 0; c < cols; c++) t.Columns[c].Width = g.Widths[c] * unit;
            t.Cells.TextHeight = TextMm * unit;
            for (int r = 0; r < g.Rows.Count + 2; r++)
                for (int c = 0; c < cols; c++)
                    t.Cells[r, c].TextString = Text(g, r, c);
            t.GenerateLayout();
        }

        private static string Text(ScheduleGrid g, int r, int c) =>
            r == 0 ? (c == 0 ? g.Title : "") : r == 1 ? g.Head[c] : g.Rows[r - 2][c];

        private static bool Same(Table t, ScheduleGrid g, Point3d at)
        {
            if (t.Rows.Count != g.Rows.Count + 2 || t.Columns.Count != g.Head.Length || t.Position.DistanceTo(at) > 1e-6) return false;
            for (int r = 0; r < t.Rows.Count; r++)
                for (int c = 0; c < g.Head.Length; c++)
                    if (t.Cells[r, c].TextString != Text(g, r, c)) return false;
            return true;
        }

        /// <summary>The openings and stairs of the drawing and, on a project host, of its floor files.</summary>
        private static void Collect(Transaction tr, Database db, out List<OpeningRecord> openings, out List<StairRecord> stairs)
        {
            var o = new List<OpeningRecord>();
            var s = new List<StairRecord>();
            ProjectModel.ForEachSource(tr, db, (t, d, shift) => { o.AddRange(OpeningStore.LoadAll(t, d)); s.AddRange(StairStore.LoadAll(t, d)); });
            openings = o;
            stairs = s;
        }

        /// <summary>The schedule tables in model space that are not erased.</summary>
        private static List<Table> Live(Transaction tr, Database db)
        {
            var list = new List<Table>();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Table t && !t.IsErased && WallXData.Marker(t) == WallXData.SchedMarker)
                    list.Add(t);
            return list;
        }

        /// <summary>True while a schedule stack is placed (its anchor is kept).</summary>
        internal static bool IsPlaced(Transaction tr, Database db) => TryAnchor(tr, db, out _, out _);

        private static bool TryAnchor(Transaction tr, Database db, out Point3d at, out Guid stack)
        {
            at = Point3d.Origin;
            stack = Guid.Empty;
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(AnchorKey) || !(tr.GetObject(nod.GetAt(AnchorKey), OpenMode.ForRead) is Xrecord xr) || xr.Data == null) return false;
            var v = xr.Data.AsArray();
            if (v.Length < 2 || !(v[0].Value is Point3d p) || !Guid.TryParseExact(Convert.ToString(v[1].Value), "N", out stack)) return false;
            at = p;
            return true;
        }

        private static void Forget(Transaction tr, Database db)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(AnchorKey)) return;
            nod.UpgradeOpen();
            tr.GetObject(nod.Remove(AnchorKey), OpenMode.ForWrite).Erase();
        }

        private static string TypeName(OpeningRecord o) => TypeCatalog.Get(o.Family, o.TypeKey)?.Display ?? o.TypeKey ?? "";
        private static string Mm(double v) => v.ToString("0", CultureInfo.InvariantCulture);

        // ---- keeping a placed schedule up to date ----

        private static bool watching, idleHooked, dirty;
        private static Document boundDoc;

        /// <summary>
        /// From now on a change to the drawing's own objects refreshes the placed schedule at the
        /// next idle, so a door drawn by a command or by the agent shows up in it. Started when a
        /// schedule is placed; follows the active drawing.
        /// </summary>
        public static void Watch()
        {
            if (watching) return;
            watching = true;
            var dm = Application.DocumentManager;
            dm.DocumentActivated += (s, e) => Bind(e?.Document);
            Bind(dm.MdiActiveDocument);
        }

        private static void Bind(Document doc)
        {
            if (doc == null || doc == boundDoc) return;
            if (boundDoc != null)
            {
                try
                {
                    boundDoc.Database.ObjectAppended -= OnObject;
                    boundDoc.Database.ObjectModified -= OnObject;
                    boundDoc.Database.ObjectErased -= OnErased;
                }
                catch { }
            }
            boundDoc = doc;
            doc.Database.ObjectAppended += OnObject;
            doc.Database.ObjectModified += OnObject;
            doc.Database.ObjectErased += OnErased;
        }

        // The schedule's own tables never count, or every refresh would ask for another.
        private static bool Relevant(DBObject o) => o is Entity e && WallXData.IsOurs(e) && WallXData.Marker(e) != WallXData.SchedMarker;

        private static void OnObject(object sender, ObjectEventArgs e) { try { if (Relevant(e.DBObject)) Mark(); } catch { } }
        private static void OnErased(object sender, ObjectErasedEventArgs e) { try { if (Relevant(e.DBObject)) Mark(); } catch { } }

        private static void Mark()
        {
            dirty = true;
            if (idleHooked) return;
            idleHooked = true;
            try { Application.Idle += OnIdle; }
            catch { idleHooked = false; }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            try { Application.Idle -= OnIdle; } catch { }
            idleHooked = false;
            if (!dirty) return;
            dirty = false;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Reading the stores may open their dictionaries for write; a refresh that
                    // changed nothing is dropped, so an idle never marks the drawing modified.
                    if (Update(tr, doc.Database)) tr.Commit();
                }
            }
            catch { }
        }
    }
}

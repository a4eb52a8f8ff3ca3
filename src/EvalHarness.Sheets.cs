/*
 * Regression cases for the evaluation harness: each builds a small plan in a drawing database and
 * checks what the app's readers, exporters and schedule commands give back. Every case goes
 * through Case, which counts a null result as a pass and a returned reason or any thrown exception
 * as a fail, recording both in the shared Result. The circulation case writes walls, doors and
 * rooms through the stores, reads them back through FloorReader, keeps only its own far-off region
 * and analyzes it. The sheet cases share one temp folder and one SheetData made by the first
 * export case, so they must run in order. The schedule case and the plan builder swap the host's
 * working database and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        // The app's questions answered ON A REAL BUILT PLAN: a 6x4m plan built through the normal
        // stores (walls, doors, rooms) and read back through the floor reader. It has an exterior
        // 1000 door into the lounge and an internal 900 door into the bedroom. Does the entrance
        // reading name the right door, and is the bedroom reached through the internal door?
        private static void CirculationBuildCase(Result r)
        {
            // Suspend and Resume bracket the whole build so the reactor stays off for every store
            // write, and the finally turns it back on even when the build throws.
            Case(r, "circ: built plan (walls+doors+rooms) analyzes through the Stage-16 reader", () =>
            {
                WallReactor.Suspend();
                try
                {
                    Txn.Run((tr, db) =>
                    {
                        // The exterior ring repeats its first point to close: 5 points give the 4
                        // sides of a 6000x4000 rectangle from x=100000 to 106000, 200 thick.
                        Guid ext = WallBuilder.CreateAxis(tr, db, new List<Point3d> { new Point3d(100000, 0, 0), new Point3d(106000, 0, 0), new Point3d(106000, 4000, 0), new Point3d(100000, 4000, 0), new Point3d(100000, 0, 0) }, 200, "EXT-WALLS", false);
                        // The 150-thick internal wall at x=103000 splits the rectangle into two
                        // halves, each 3000 wide.
                        Guid inner = WallBuilder.CreateAxis(tr, db, new List<Point3d> { new Point3d(103000, 0, 0), new Point3d(103000, 4000, 0) }, 150, "INT-WALLS", false);
                        // HostId ties each opening to a Guid that CreateAxis returned: the 1000
                        // door sits on the 200 exterior wall and the 900 door on the 150 internal
                        // wall.
                        OpeningStore.Save(tr, db, new OpeningRecord { Id = Guid.NewGuid(), Family = "door", TypeKey = "single-swing", HostId = ext, PosDist = 1500, Width = 1000, Hand = 0 });
                        OpeningStore.Save(tr, db, new OpeningRecord { Id = Guid.NewGuid(), Family = "door", TypeKey = "single-swing", HostId = inner, PosDist = 2000, Width = 900, Hand = 0 });
                        // The room boundaries sit on the inner wall faces: 100 is half the 200
                        // exterior wall, and 102925 is 103000 minus half of 150.
                        RoomStore.Save(tr, db, new RoomRecord
                        {
                            Id = Guid.NewGuid(), Name = "Lounge", Type = "living", Seed = new Point3d(101500, 2000, 0),
                            Boundary = new List<Point3d> { new Point3d(100100, 100, 0), new Point3d(102925, 100, 0), new Point3d(102925, 3900, 0), new Point3d(100100, 3900, 0) }
                        });
                        RoomStore.Save(tr, db, new RoomRecord
                        {
                            Id = Guid.NewGuid(), Name = "Bed", Type = "bedroom", Seed = new Point3d(104500, 2000, 0),
                            Boundary = new List<Point3d> { new Point3d(103075, 100, 0), new Point3d(105900, 100, 0), new Point3d(105900, 3900, 0), new Point3d(103075, 3900, 0) }
                        });
                        // Healing runs after every wall, opening and room is written, so it sees
                        // the finished plan.
                        WallHealer.HealAll(tr, db, null);
                    });
                }
                finally { WallReactor.Resume(); }

                // The read runs in its own Txn.Run after the build and after the reactor has
                // resumed.
                FloorModel model = Txn.Run<FloorModel>((tr, db) => FloorReader.Read(tr, db, new FloorTarget()));
                // The test plan sits far out at x=100000: whatever else the drawing holds is filtered off.
                model.Walls.RemoveAll(w => w.Centerline.Count == 0 || w.Centerline[0].X < 99000);
                // The 99000 cut leaves a 1000mm margin left of the plan's edge at x=100000. Walls
                // are tested on their first centerline point, and the Count check runs first so
                // [0] cannot throw.
                model.Rooms.RemoveAll(x => x.Centroid.X < 99000);
                model.Openings.RemoveAll(o => o.Center.X < 99000);
                model.Stairs.RemoveAll(s => s.Centroid.X < 99000);

                // Analyze only sees the filtered model, so content elsewhere in the drawing cannot
                // change the room count or the entrance.
                CirculationReport rep = Circulation.Analyze(model, CircKb());
                if (rep.Rooms.Count != 2)
                    return string.Format("expected 2 rooms after the region filter, got {0}", rep.Rooms.Count);
                // Entrance is text, so the check only asks that it mention the 1000 width of the
                // exterior door.
                if (rep.Entrance.Length == 0 || !rep.Entrance.Contains("1000"))
                    return "the 1000mm exterior door was not recognized as the entrance: " + rep.Entrance;
                // Bedroom behind the internal door: reachable, through it the narrowest way.
                RoomFinding bed = rep.Rooms.FirstOrDefault(f => f.Room == "Bed");
                if (bed == null || !bed.Reachable)
                    return "the bedroom behind the internal door reads unreachable";
                // The path from the entrance to the bedroom passes the 1000 door and then the 900
                // door, so the narrowest width must come out at 900, within 0.5mm.
                if (Math.Abs(bed.NarrowestMm - 900) > 0.5)
                    return string.Format("bedroom narrowest {0:0}, expected 900 (the internal door)", bed.NarrowestMm);
                return Expect(rep.Violations.Count == 0, "unexpected violations: " + string.Join(" | ", rep.Violations));
            });
        }

        private static ResolvedIntent Resolve(string request)
        {
            // The lookup runs inside its own transaction, and the resolved intent is returned out
            // of it.
            return Txn.Run<ResolvedIntent>((tr, db) => TargetFinder.Resolve(tr, db, request));
        }

        private static List<string> ToolNames()
        {
            // Only definitions that are JsonObjects count. A missing name becomes "" and is
            // dropped, while a name that is not a string makes GetValue throw.
            return ToolRegistry.Definitions().OfType<JsonObject>()
                .Select(d => d["name"]?.GetValue<string>() ?? "")
                .Where(n => n.Length > 0)
                .ToList();
        }

        private static void SheetCases(Result r)
        {
            // All three sheet cases work in this one temp folder.
            string dir = Path.Combine(Path.GetTempPath(), "melbelix-eval-sheets");
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "plan.dwg");
            string outFile = Path.Combine(dir, "plan-sheets.dwg");
            string keep = Path.Combine(dir, "keep.dwg");
            // Outputs from earlier runs are removed before any case starts, and any delete failure
            // is ignored.
            foreach (string stale in new[] { src, outFile, keep, Path.Combine(dir, "empty.dwg") })
            {
                try { File.Delete(stale); } catch { }
            }

            // The first case fills this in and the second one reads it, so the second reports its
            // own failure when the export never produced data.
            SheetData data = null;
            Case(r, "sheets: a saved plan exports to cover + plan + schedules; verified by re-opening", () =>
            {
                data = MakeSheetSourcePlan(src);
                // Build never receives outFile, yet the checks below reopen it, so the test relies
                // on Build writing plan-sheets.dwg beside the source.
                string report = SheetSet.Build(data, new SheetOptions());
                if (!report.StartsWith("sheet set created", StringComparison.OrdinalIgnoreCase))
                    return "build refused: " + Trunc(report);

                int layouts = 0, viewports = 0, tables = 0, texts = 0, xrefs = 0;
                bool stamped = false, hasPlan = false, locked = false;
                double scale = 0;
                // The output is opened as a side database with no default drawing and no document;
                // CloseInput(true) finishes reading it in before the transaction starts.
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(outFile, FileOpenMode.OpenForReadAndAllShare, true, null);
                    db.CloseInput(true);
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        stamped = ((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)).Contains("MELBELIX_SHEETSET");
                        foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                        {
                            Layout layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                            // Model is skipped, so layouts counts paper layouts only.
                            if (string.Equals(layout.LayoutName, "Model", StringComparison.OrdinalIgnoreCase))
                                continue;
                            layouts++;
                            if (layout.LayoutName.Contains("FLOOR PLAN"))
                                hasPlan = true;
                            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
                            {
                                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                                if (obj is Viewport vp)
                                {
                                    viewports++;
                                    // These keep the values of the last viewport seen, which is
                                    // the only one when the expected count of 1 holds.
                                    locked = vp.Locked;
                                    scale = vp.CustomScale;
                                }
                                else if (obj is Table)
                                {
                                    tables++;
                                }
                                else if (obj is DBText)
                                {
                                    texts++;
                                }
                            }
                        }
                        // External references are counted across the whole block table, not per
                        // layout.
                        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                        {
                            if (((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsFromExternalReference)
                                xrefs++;
                        }
                    }
                }

                // The expected export has 3 paper layouts, one of them a FLOOR PLAN; one locked
                // viewport at CustomScale 0.05, which is 1/20 to match "1:20" in the report; 5
                // tables; at least 20 texts; one xref; and the stamp. The report must also count
                // the plan's single door, window and room.
                return Expect(layouts == 3 && hasPlan && viewports == 1 && locked && Math.Abs(scale - 0.05) < 1e-6
                        && tables == 5 && texts >= 20 && xrefs == 1 && stamped
                        && report.Contains("1:20") && report.Contains("1 door(s)") && report.Contains("1 window(s)") && report.Contains("1 room(s)"),
                    string.Format("layouts={0} plan={1} vp={2} locked={3} scale={4} ", layouts, hasPlan, viewports, locked, scale)
                    + string.Format("tables={0} texts={1} xrefs={2} stamped={3} report='{4}'", tables, texts, xrefs, stamped, Trunc(report)));
            });

            Case(r, "sheets: fail closed — foreign file refused, Drariza file REPLACED, bad paper taught", () =>
            {
                if (data == null)
                    return "no sheet data — the export case above failed first";
                // A second build to the same path hits the file the first case made, so it must
                // say REPLACED.
                string again = SheetSet.Build(data, new SheetOptions());
                if (!again.Contains("REPLACED"))
                    return "re-export did not report REPLACED: " + Trunc(again);

                // A fresh default drawing saved as keep.dwg carries no stamp, so it stands for a
                // drawing that Build did not make.
                using (Database foreign = new Database(true, true))
                {
                    foreign.SaveAs(keep, DwgVersion.AC1032);
                }
                string refused;
                // Build may either return an error string or throw InvalidOperationException, so
                // both are folded into one message before the check.
                try
                {
                    refused = SheetSet.Build(data, new SheetOptions { FileName = "keep.dwg" });
                }
                catch (InvalidOperationException ex)
                {
                    refused = ex.Message;
                }
                // The refusal must begin with "error" and must say the file is never overwritten.
                if (!refused.StartsWith("error", StringComparison.OrdinalIgnoreCase) || !refused.Contains("never overwritten"))
                    return "a foreign dwg at the target path was not refused: " + Trunc(refused);

                string paper;
                try
                {
                    paper = SheetSet.Build(data, new SheetOptions { Paper = "A9" });
                }
                catch (InvalidOperationException ex)
                {
                    paper = ex.Message;
                }
                // The unknown size A9 must produce an error that lists valid names, checked here
                // by the presence of "A1".
                return Expect(paper.StartsWith("error", StringComparison.OrdinalIgnoreCase) && paper.Contains("A1"),
                    "an unknown paper size did not teach the valid names: " + Trunc(paper));
            });

            Case(r, "sheets: an unsaved or EMPTY drawing refuses with the fix", () =>
            {
                string unsaved, empty;
                // This database is never saved, so Collect is expected to throw with a message
                // containing SAVED. The "(collected)" placeholder makes the check fail if Collect
                // returns.
                using (Database db = new Database(true, true))
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        SheetSet.Collect(tr, db);
                        unsaved = "(collected)";
                    }
                    catch (InvalidOperationException ex)
                    {
                        unsaved = ex.Message;
                    }
                }

                // The empty drawing is saved and then reopened, so it has a file path but no
                // content and has to fail for emptiness alone.
                string emptyPath = Path.Combine(dir, "empty.dwg");
                using (Database db = new Database(true, true))
                {
                    db.SaveAs(emptyPath, DwgVersion.AC1032);
                }
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(emptyPath, FileOpenMode.OpenForReadAndAllShare, true, null);
                    db.CloseInput(true);
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            SheetSet.Collect(tr, db);
                            empty = "(collected)";
                        }
                        catch (InvalidOperationException ex)
                        {
                            empty = ex.Message;
                        }
                    }
                }
                return Expect(unsaved.Contains("SAVED") && empty.Contains("nothing to publish"),
                    "unsaved='" + Trunc(unsaved) + "' empty='" + Trunc(empty) + "'");
            });
        }

        private static void SchedCases(Result r)
        {
            Case(r, "sched: ERASED schedule tables stay deleted (anchor forgotten); delete/re-place round-trips", () =>
            {
                int placed, refreshed, erasedRefresh, erasedRefreshAgain, deleted, afterDelete, afterDeleteRefresh;
                // The working database is swapped to the test database for the whole sequence and
                // restored in the finally, even if a step throws.
                Database previous = HostApplicationServices.WorkingDatabase;
                using (Database db = new Database(true, true))
                {
                    HostApplicationServices.WorkingDatabase = db;
                    try
                    {
                        // One transaction carries the whole sequence, so every count sees the
                        // effects of the steps before it.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            // One placement is expected to create 3 tables, and a refresh must
                            // leave the count at 3.
                            Schedules.Place(tr, db, new Point3d(0, 0, 0));
                            placed = SchedTables(tr, db).Count;
                            Schedules.Refresh(tr, db);
                            refreshed = SchedTables(tr, db).Count;
                            foreach (Entity table in SchedTables(tr, db))
                            {
                                // SchedTables opened the tables ForRead, so each one is upgraded
                                // before it is erased.
                                table.UpgradeOpen();
                                table.Erase();
                            }
                            // Two refreshes after erasure must both leave 0 tables; a refresh that
                            // rebuilt them from its anchor would break this.
                            Schedules.Refresh(tr, db);
                            erasedRefresh = SchedTables(tr, db).Count;
                            Schedules.Refresh(tr, db);
                            erasedRefreshAgain = SchedTables(tr, db).Count;
                            // The tables are placed again at a new point, then Delete must report
                            // 3 removed, and a later refresh must not bring them back.
                            Schedules.Place(tr, db, new Point3d(500, 500, 0));
                            deleted = Schedules.Delete(tr, db);
                            afterDelete = SchedTables(tr, db).Count;
                            Schedules.Refresh(tr, db);
                            afterDeleteRefresh = SchedTables(tr, db).Count;
                            tr.Commit();
                        }
                    }
                    finally
                    {
                        HostApplicationServices.WorkingDatabase = previous;
                    }
                }
                return Expect(placed == 3 && refreshed == 3 && erasedRefresh == 0 && erasedRefreshAgain == 0
                        && deleted == 3 && afterDelete == 0 && afterDeleteRefresh == 0,
                    string.Format("placed={0} refreshed={1} erase->refresh={2}/{3} ", placed, refreshed, erasedRefresh, erasedRefreshAgain)
                    + string.Format("delete={0} after={1}/{2}", deleted, afterDelete, afterDeleteRefresh));
            });
        }

        // The live (not erased) schedule tables in model space.
        private static List<Entity> SchedTables(Transaction tr, Database db)
        {
            // A model-space entity counts when it is not erased and its xdata yields a SCHED id
            // through WallXData.TryReadId.
            List<Entity> found = new List<Entity>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && !e.IsErased && WallXData.TryReadId(e, "SCHED", out Guid _))
                    found.Add(e);
            }
            return found;
        }

        // A 9x6m plan with one internal wall, a door, a window and a room, saved to src and
        // collected back off the saved file.
        private static SheetData MakeSheetSourcePlan(string src)
        {
            // Any earlier copy of src is deleted first, so SaveAs writes a new file.
            try { File.Delete(src); } catch { }
            // The working database is restored in the finally even if building or saving the plan
            // throws.
            Database previous = HostApplicationServices.WorkingDatabase;
            using (Database db = new Database(true, true))
            {
                HostApplicationServices.WorkingDatabase = db;
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // A closed 9000x6000 exterior ring, 200 thick, with a 150 internal wall at
                        // x=4500 that splits it in half.
                        WallBuilder.CreateAxis(tr, db, new List<Point3d> { new Point3d(0, 0, 0), new Point3d(9000, 0, 0), new Point3d(9000, 6000, 0), new Point3d(0, 6000, 0), new Point3d(0, 0, 0) }, 200, "EXT-WALLS", false);
                        WallBuilder.CreateAxis(tr, db, new List<Point3d> { new Point3d(4500, 0, 0), new Point3d(4500, 6000, 0) }, 150, "INT-WALLS", false);
                        WallHealer.HealAll(tr, db, null);
                        // (4500,3000) is the midpoint of the internal wall. The door is saved only
                        // when a host is found; a miss leaves no door, and the export's "1
                        // door(s)" check then fails.
                        if (OpeningStore.FindHostWall(tr, db, new Point3d(4500, 3000, 0), out Guid doorHost, out double doorDist, out _, out _))
                        {
                            // TypeKey is null when the catalog has no default door type, because
                            // of the ?. operator.
                            OpeningStore.Save(tr, db, new OpeningRecord { Id = Guid.NewGuid(), Family = "door", TypeKey = TypeCatalog.Default("door")?.Key, HostId = doorHost, PosDist = doorDist, Width = 900 });
                        }
                        // (2000,0) lies on the bottom exterior edge, so the window gets an
                        // exterior host.
                        if (OpeningStore.FindHostWall(tr, db, new Point3d(2000, 0, 0), out Guid windowHost, out double windowDist, out _, out _))
                        {
                            OpeningStore.Save(tr, db, new OpeningRecord { Id = Guid.NewGuid(), Family = "window", TypeKey = TypeCatalog.Default("window")?.Key, HostId = windowHost, PosDist = windowDist, Width = 1200 });
                        }
                        // Healing runs again after the openings are added, just as it ran after
                        // the walls.
                        WallHealer.HealAll(tr, db, null);
                        // The room boundary is inset from the wall faces: 100 is half of 200, and
                        // 4425 is 4500 minus half of 150.
                        RoomStore.Save(tr, db, new RoomRecord
                        {
                            Id = Guid.NewGuid(), Name = "Living", Type = "living", Seed = new Point3d(2000, 3000, 0),
                            Boundary = new List<Point3d> { new Point3d(100, 100, 0), new Point3d(4425, 100, 0), new Point3d(4425, 5900, 0), new Point3d(100, 5900, 0) }
                        });
                        tr.Commit();
                    }
                    // The save comes after Commit, so the file holds the committed plan.
                    db.SaveAs(src, DwgVersion.AC1032);
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previous;
                }
            }

            // The data is collected from the saved file, not the in-memory database, so it comes
            // from disk the same way the export reads it.
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(src, FileOpenMode.OpenForReadAndAllShare, true, null);
                db.CloseInput(true);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    SheetData data = SheetSet.Collect(tr, db);
                    tr.Commit();
                    return data;
                }
            }
        }

        /// <summary>
        /// Case never rethrows, so one failing case cannot stop the cases after it.
        /// </summary>
        private static void Case(Result r, string name, Func<string> check)
        {
            try
            {
                string why = check();
                if (why == null)
                {
                    r.Pass++;
                    r.Lines.Add("PASS  " + name);
                }
                else
                {
                    r.Fail++;
                    r.Lines.Add("FAIL  " + name + " — " + why);
                }
            }
            catch (Exception ex)
            {
                r.Fail++;
                r.Lines.Add("FAIL  " + name + " — threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static string Expect(bool ok, string why)
        {
            // A null result means the case passed, which is the convention Case reads.
            return ok ? null : why;
        }

        private static string Throws(Action act)
        {
            // Throws returns null when the action completes and the message when it throws
            // InvalidOperationException; any other exception propagates up to Case.
            try
            {
                act();
                return null;
            }
            catch (InvalidOperationException ex)
            {
                return ex.Message;
            }
        }

        private static string Trunc(string s)
        {
            // Reasons are capped at 120 characters: a 200-character report keeps its first 120 and
            // gains "…".
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }
    }
}

/*
 * Provides drawing commands that place and edit door and window openings hosted on walls. Each
 * opening is stored as an xrecord under a named dictionary, keyed by its Guid. The record refers
 * to its host wall by Guid and by a distance along the wall centerline, not by geometry. Most edit
 * commands follow the same order: read the record through the symbol id in the picked entity's
 * xdata, change it, save it back under the same key, then call WallHealer.Heal so the walls are
 * rebuilt from the saved data. Placement looks for the nearest wall centerline within a tolerance,
 * restricted to the pick's plan when the file has several plan origins. If the pick falls on a
 * floor xref instead, the record is written into that floor file.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DocApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>Door / window commands.</summary>
    public class OpeningCommands
    {
        /// <summary>
        /// Resolved on every access, so each command works on whichever drawing is active when it
        /// runs.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document Doc =>
            DocApp.DocumentManager.MdiActiveDocument;

        [CommandMethod("CCDOOR")]
        public void CcDoor() => Place("door", Config.DoorWidth);

        [CommandMethod("CCWINDOW")]
        public void CcWindow() => Place("window", Config.WindowWidth);

        private static void Place(string family, double defWidth)
        {
            var ed = Doc.Editor;
            var ppr = ed.GetPoint("\nPick a point on the host wall for the " + family + ": ");
            if (ppr.Status != PromptStatus.OK) return;

            // Captured by the lambda and assigned inside Txn.Run, so they are read only after that
            // call returns.
            var host = Guid.Empty;
            var posDist = 0.0;
            var found = false;
            Txn.Run((tr, db) =>
            {
                WallHealer.EnsureUniqueIdentities(tr, db);
                found = OpeningStore.FindHostWall(tr, db, ppr.Value, out host, out posDist,
                    out _, out _);
            });

            // Not a wall in this file → maybe an opening belonging to a floor xref: redirect
            // into that floor file (the host wall isn't a live entity of this DWG).
            ProjectEdit.FloorHit hit = null;
            // Example: a pick at (5000,2000) on a floor whose hit.Offset is (3000,0) gives
            // (2000,2000) in the floor file.
            var filePick = Point3d.Origin; // the pick expressed in the floor file's own WCS
            if (!found)
            {
                Txn.Run((tr, db) => hit = ProjectEdit.HitTest(tr, db, ppr.Value));
                if (hit != null)
                {
                    filePick = ppr.Value - hit.Offset;
                    // This read only checks that the floor holds a wall near the pick; host and
                    // position are discarded and looked up again inside EditFloor, against the
                    // file as it is being written.
                    ProjectEdit.ReadFloor(hit.AbsPath, (t, d) =>
                        found = OpeningStore.FindHostWall(t, d, filePick, out _, out _, out _, out _));
                    // Clearing hit makes the next check report "no wall" instead of falling into
                    // the floor-file branch.
                    if (!found) hit = null; // no wall in the floor at all
                }
            }

            if (!found)
            {
                ed.WriteMessage("\nNo wall found near that point.");
                return;
            }
            // Zero and negative widths are refused by the prompt, and a cancel returns before
            // anything is written.
            if (!TryGetDouble(ed, "Opening width", defWidth, out var width)) return;
            // If the catalog has no default for the family, null is passed and PromptType falls
            // back to the family's first type.
            var typeKey = PromptType(ed, family, TypeCatalog.Default(family)?.Key);

            // Floor-file path: the chosen type/size is written straight into the floor file.
            if (hit != null)
            {
                // The success message is printed only when EditFloor returns true; the throw below
                // stops the write when the wall is no longer found in the floor file.
                if (ProjectEdit.EditFloor(hit.AbsPath, (t, d) =>
                {
                    WallHealer.EnsureUniqueIdentities(t, d);
                    if (!OpeningStore.FindHostWall(t, d, filePick, out var fHost, out var fPos,
                        out _, out _))
                        throw new InvalidOperationException("the wall was not found in the floor file");
                    OpeningStore.Save(t, d, new OpeningRecord
                    {
                        Id = Guid.NewGuid(), Family = family, TypeKey = typeKey,
                        HostId = fHost, PosDist = fPos, Width = width, Hand = 0
                    });
                    // Healing runs inside the same floor-file callback, so the saved opening and
                    // the rebuilt walls are written together.
                    WallHealer.HealAll(t, d);
                }))
                    ed.WriteMessage($"\n{family} placed in {hit.File}: {typeKey}, width {width:0.#} — "
                        + "the xref reloads automatically (CCWATCH).");
                return;
            }

            var rec = new OpeningRecord
            {
                Id = Guid.NewGuid(),
                Family = family,
                TypeKey = typeKey,
                HostId = host,
                PosDist = posDist,
                Width = width,
                Hand = 0
            };
            // Save comes before Heal so the heal reads the new record; these run in separate
            // transactions.
            Save(rec);
            WallHealer.Heal();
            WallReactor.Start();
            ed.WriteMessage($"\n{family} placed: {typeKey}, width {width:0.#}.");
        }

        [CommandMethod("CCSWAP")]
        public void CcSwap() => PickAndEdit("\nSelect a door/window to edit: ");

        [CommandMethod("CCEDIT")]
        public void CcEdit() => PickAndEdit("\nSelect a door/window to edit: ");

        /// <summary>
        /// Dispatches on the xdata tag of the picked entity: STAIR goes to the stair swap, COMP to
        /// the component swap, and everything else to the opening dialog. STAIR is tested first.
        /// </summary>
        private static void PickAndEdit(string msg)
        {
            if (!TryPick(Doc.Editor, msg, out var oid)) return;
            var kind = "opening";
            Txn.Run((tr, db) =>
            {
                // A non-entity leaves kind as "opening", and EditObject then reports that no
                // opening record exists.
                if (tr.GetObject(oid, OpenMode.ForRead) is Entity ent)
                {
                    if (WallXData.TryReadId(ent, "STAIR", out _)) kind = "stair";
                    else if (WallXData.TryReadId(ent, "COMP", out _)) kind = "component";
                }
            });
            if (kind == "stair") { StairCommands.SwapStair(oid); return; }
            if (kind == "component") { ComponentCommands.Swap(oid); return; }
            EditObject(oid);
        }

        /// <summary>Properties dialog for an existing door/window.</summary>
        public static void EditObject(ObjectId oid)
        {
            var ed = Doc.Editor;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza door/window."); return; }
            bool changed;
            // The dialog can change type, width and hand together; if it throws, the command-line
            // prompt below is used and can change only the type.
            try
            {
                changed = SwapUi.EditOpening(rec.Family, rec.TypeKey, rec.Width, rec.Hand,
                    out var newType, out var newWidth, out var newHand);
                if (changed)
                {
                    rec.TypeKey = newType;
                    rec.Width = newWidth;
                    rec.Hand = newHand;
                }
            }
            catch
            {
                var newType = PromptType(ed, rec.Family, rec.TypeKey);
                // Counts as a change only when a type came back and differs from the current one,
                // ignoring case.
                changed = !string.IsNullOrEmpty(newType)
                    && !string.Equals(newType, rec.TypeKey, StringComparison.OrdinalIgnoreCase);
                if (changed) rec.TypeKey = newType;
            }
            if (!changed) return;
            Save(rec);
            WallHealer.Heal();
            ed.WriteMessage("\nUpdated.");
        }

        [CommandMethod("CCWIDTH")]
        public void CcWidth()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            if (!TryGetDouble(ed, "New width", rec.Width, out var w)) return;
            rec.Width = w;
            Save(rec);
            WallHealer.Heal();
            ed.WriteMessage($"\nWidth = {w:0.#}.");
        }

        [CommandMethod("CCFLIP")]
        public void CcFlip()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window to flip: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            // Cycles the hand through four states; for example, 3 becomes 0.
            rec.Hand = (rec.Hand + 1) % 4;
            Save(rec);
            WallHealer.Heal();
            ed.WriteMessage("\nFlipped.");
        }

        [CommandMethod("CCMOVEX")]
        public void CcMoveX()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window to move: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            var pt = ed.GetPoint("\nNew location (on a wall): ");
            if (pt.Status != PromptStatus.OK) return;
            // RetargetHost changes only HostId and PosDist; when it fails, the record is left as
            // it was and nothing is saved.
            if (!RetargetHost(rec, pt.Value)) { ed.WriteMessage("\nNo wall at the target point."); return; }
            Save(rec);
            WallHealer.Heal();
            ed.WriteMessage("\nMoved & repaired.");
        }

        [CommandMethod("CCCOPYX")]
        public void CcCopyX()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window to copy: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            var pt = ed.GetPoint("\nCopy to (on a wall): ");
            if (pt.Status != PromptStatus.OK) return;
            // A fresh Id makes Save add a second xrecord instead of overwriting the source. Host
            // and position stay unset until RetargetHost fills them, and a failed retarget saves
            // nothing.
            var copy = new OpeningRecord
            {
                Id = Guid.NewGuid(),
                Family = rec.Family,
                TypeKey = rec.TypeKey,
                Width = rec.Width,
                Hand = rec.Hand
            };
            if (!RetargetHost(copy, pt.Value)) { ed.WriteMessage("\nNo wall at the target point."); return; }
            Save(copy);
            WallHealer.Heal();
            ed.WriteMessage("\nCopied & repaired.");
        }

        [CommandMethod("CCMIRRORX")]
        public void CcMirrorX()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window to mirror: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            var p1 = ed.GetPoint("\nMirror line first point: ");
            if (p1.Status != PromptStatus.OK) return;
            var p2 = ed.GetPoint("\nMirror line second point: ");
            if (p2.Status != PromptStatus.OK) return;
            var center = Point3d.Origin;
            var haveCenter = false;
            // The opening's current centre is the point at PosDist along the host's centerline.
            Txn.Run((tr, db) =>
            {
                var m = WallBuilder.GetMaster(tr, db, rec.HostId);
                if (m != null && WallBuilder.PointAtDist(m.Centerline, rec.PosDist, out var c, out _))
                {
                    center = c;
                    haveCenter = true;
                }
            });
            // When the host or that point cannot be found, the position is kept and only the hand
            // changes; a reflected point that lands on no wall also keeps the old host.
            if (haveCenter) RetargetHost(rec, Reflect(center, p1.Value, p2.Value));
            // XOR with 1 swaps the hand between 0 and 1, or between 2 and 3, and keeps the other
            // bit.
            rec.Hand ^= 1;
            Save(rec);
            WallHealer.Heal();
            ed.WriteMessage("\nMirrored & repaired.");
        }

        [CommandMethod("CCDEL")]
        public void CcDel()
        {
            var ed = Doc.Editor;
            if (!TryPick(ed, "\nSelect a door/window to delete: ", out var oid)) return;
            var rec = Read(oid);
            if (rec == null) { ed.WriteMessage("\nNot a Drariza opening."); return; }
            // The record is removed by its Id, not by the picked entity; the heal afterwards
            // rebuilds the walls without it.
            Txn.Run((tr, db) => OpeningStore.Remove(tr, db, rec.Id));
            WallHealer.Heal();
            ed.WriteMessage("\nDeleted & wall healed.");
        }

        // ---------------------------------------------------------------- helpers

        private static bool TryPick(Editor ed, string msg, out ObjectId oid)
        {
            var peo = new PromptEntityOptions(msg);
            peo.SetRejectMessage("\nMust be an entity.");
            var per = ed.GetEntity(peo);
            // oid is assigned even when the prompt is cancelled, so callers must check the return
            // value.
            oid = per.ObjectId;
            return per.Status == PromptStatus.OK;
        }

        /// <summary>
        /// Returns null when the id is not an entity, carries no symbol id, has no stored record,
        /// or the record fails to parse.
        /// </summary>
        private static OpeningRecord Read(ObjectId oid)
        {
            OpeningRecord rec = null;
            Txn.Run((tr, db) =>
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is Entity ent &&
                    WallXData.TryReadSymbolId(ent, out var id))
                    rec = OpeningStore.Load(tr, db, id);
            });
            return rec;
        }

        private static void Save(OpeningRecord rec)
        {
            Txn.Run((tr, db) => OpeningStore.Save(tr, db, rec));
        }

        /// <summary>Re-derive host + position from a moved/copied opening's new location.</summary>
        private static bool RetargetHost(OpeningRecord rec, Point3d p)
        {
            var found = false;
            var host = Guid.Empty;
            var posDist = 0.0;
            Txn.Run((tr, db) =>
            {
                WallHealer.EnsureUniqueIdentities(tr, db);
                found = OpeningStore.FindHostWall(tr, db, p, out host, out posDist, out _, out _);
            });
            if (found)
            {
                rec.HostId = host;
                rec.PosDist = posDist;
            }
            return found;
        }

        private static Point3d Reflect(Point3d q, Point3d a, Point3d b)
        {
            // Projects q onto the line a–b and mirrors it across that foot point. Example:
            // a=(0,0), b=(10,0), q=(3,4) gives u=(1,0), proj=(3,0) and a result of (3,−4). Z is
            // forced to 0, and a line shorter than 1e-9 returns q unchanged.
            var d = b - a;
            if (d.Length < 1e-9) return q;
            var u = d.GetNormal();
            var proj = a + u * (q - a).DotProduct(u);
            return new Point3d(2 * proj.X - q.X, 2 * proj.Y - q.Y, 0);
        }

        private static bool TryGetDouble(Editor ed, string msg, double def, out double value)
        {
            // UseDefaultValue makes a bare Enter return def with an OK status.
            var pdo = new PromptDoubleOptions($"\n{msg} <{def:0.#}>: ")
            {
                DefaultValue = def,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            var r = ed.GetDouble(pdo);
            value = r.Value;
            return r.Status == PromptStatus.OK;
        }

        private static string PromptType(Editor ed, string family, string current)
        {
            var types = new List<IObjectType>(TypeCatalog.ForFamily(family));
            // With no catalog types, the current key is returned unchanged, which may be null.
            if (types.Count == 0) return current;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pko = new PromptKeywordOptions($"\n{family} type") { AllowNone = true };
            foreach (var o in types)
            {
                var kw = Keyword(o.Key);
                // The map turns the typed keyword back into the catalog key, ignoring case.
                map[kw] = o.Key;
                pko.Keywords.Add(kw);
            }
            // Defaults to the current type, or to the first catalog type when the current one is
            // null.
            var def = current ?? types[0].Key;
            pko.Keywords.Default = Keyword(def);
            var r = ed.GetKeywords(pko);
            // A cancel or an empty reply yields def instead of null.
            return r.Status == PromptStatus.OK && map.TryGetValue(r.StringResult, out var k) ? k : def;
        }

        private static string Keyword(string key)
        {
            // Splits on hyphens and upper-cases the first letter of each part, so "single-swing"
            // becomes "SingleSwing". Empty parts from doubled hyphens are skipped.
            var parts = key.Split('-');
            var sb = new System.Text.StringBuilder();
            foreach (var p in parts)
                if (p.Length > 0) { sb.Append(char.ToUpperInvariant(p[0])); if (p.Length > 1) sb.Append(p.Substring(1)); }
            return sb.ToString();
        }
    }

    /// <summary>Opening xrecord: family, type, host wall, position along it, width and hand.</summary>
    public sealed class OpeningRecord
    {
        public Guid Id;
        public string Family = "door";
        public string TypeKey = "single-swing";
        public Guid HostId;
        public double PosDist;
        public double Width;
        public int Hand;
        /// <summary>
        /// Any family equal to "window", ignoring case, maps to A-GLAZ; every other family maps to
        /// A-DOOR.
        /// </summary>
        public string Layer => string.Equals(Family, "window", StringComparison.OrdinalIgnoreCase)
            ? "A-GLAZ" : "A-DOOR";
    }

    /// <summary>Stores openings, keyed by id (one xrecord each under a named dictionary).</summary>
    public static class OpeningStore
    {
        public const string DictName = "MELBELIX_OPENINGS";

        /// <summary>
        /// Returns the dictionary opened for write when it exists. The named objects dictionary is
        /// upgraded and a new entry added only when it is missing and create is true; otherwise
        /// null is returned.
        /// </summary>
        private static DBDictionary GetDict(Transaction tr, Database db, bool create)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            if (!create) return null;
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        public static void Save(Transaction tr, Database db, OpeningRecord o)
        {
            var dict = GetDict(tr, db, true);
            // Values are written in a fixed order: Id, family, type and host as group-1 strings
            // (Guids in "N" format), position and width as group-40 doubles, and hand as a
            // group-70 short. Parse reads them back by position, so the two must change together.
            var rb = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
                new TypedValue(1, o.Id.ToString("N")),
                new TypedValue(1, o.Family),
                new TypedValue(1, o.TypeKey),
                new TypedValue(1, o.HostId.ToString("N")),
                new TypedValue(40, o.PosDist),
                new TypedValue(40, o.Width),
                new TypedValue(70, (short)o.Hand));
            var xr = new Xrecord { Data = rb };
            // Keying by the record's Id means a re-save replaces that opening's entry instead of
            // adding another.
            dict.SetAt(o.Id.ToString("N"), xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static OpeningRecord Load(Transaction tr, Database db, Guid id)
        {
            var dict = GetDict(tr, db, false);
            if (dict == null) return null;
            var key = id.ToString("N");
            return dict.Contains(key)
                ? Parse(((Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead)).Data)
                : null;
        }

        public static void Remove(Transaction tr, Database db, Guid id)
        {
            var dict = GetDict(tr, db, false);
            var key = id.ToString("N");
            // Missing dictionaries or keys are ignored, so removing an unknown Id does nothing.
            if (dict != null && dict.Contains(key)) dict.Remove(key);
        }

        public static List<OpeningRecord> LoadAll(Transaction tr, Database db)
        {
            var list = new List<OpeningRecord>();
            var dict = GetDict(tr, db, false);
            if (dict == null) return list;
            foreach (DBDictionaryEntry e in dict)
            {
                // Entries that are not xrecords, or that fail to parse, are skipped instead of
                // stopping the load.
                if (tr.GetObject(e.Value, OpenMode.ForRead) is Xrecord xr)
                {
                    var rec = Parse(xr.Data);
                    if (rec != null) list.Add(rec);
                }
            }
            return list;
        }

        /// <returns>null if the xrecord is from a different/older build or malformed</returns>
        private static OpeningRecord Parse(Autodesk.AutoCAD.DatabaseServices.ResultBuffer rb)
        {
            if (rb == null) return null;
            try
            {
                var v = rb.AsArray();
                // Fewer than seven values count as malformed, and extra values are ignored; any
                // conversion error is caught below and also yields null.
                if (v.Length < 7) return null;
                return new OpeningRecord
                {
                    Id = Guid.ParseExact(Convert.ToString(v[0].Value), "N"),
                    Family = Convert.ToString(v[1].Value),
                    TypeKey = Convert.ToString(v[2].Value),
                    HostId = Guid.ParseExact(Convert.ToString(v[3].Value), "N"),
                    PosDist = Convert.ToDouble(v[4].Value),
                    Width = Convert.ToDouble(v[5].Value),
                    Hand = Convert.ToInt16(v[6].Value)
                };
            }
            catch { return null; }
        }

        /// <summary>Find the wall master an opening belongs on: of the masters on the pick's
        /// own plan, the one whose centerline passes nearest the pick. With a single plan
        /// origin (or none) every master is considered.</summary>
        public static bool FindHostWall(Transaction tr, Database db, Point3d pick,
            out Guid hostId, out double posDist, out double width, out string role)
        {
            hostId = Guid.Empty;
            posDist = 0;
            width = 0;
            // These defaults, including the role, are what callers see when no wall qualifies.
            role = "EXT-WALLS";
            var origins = PlanOrigins(tr, db);
            // With more than one distinct origin, the pick is assigned to its nearest origin; -1
            // turns the per-plan filter off.
            int pickSec = origins.Count > 1 ? NearestOrigin(pick, origins) : -1;
            var best = double.MaxValue;
            foreach (var m in WallBuilder.EnumerateMasters(tr, db))
            {
                // A wall belongs to the plan whose origin lies nearest its centerline centroid,
                // and walls of other plans are skipped.
                if (pickSec >= 0 && NearestOrigin(WallRep(m.Centerline), origins) != pickSec) continue;
                WallBuilder.ClosestAlong(m.Centerline, pick, out var pd, out var dist);
                // Half the wall width plus a join allowance, never less than 600.
                var tol = Math.Max(m.Width * 0.5 + 150.0, 600.0);
                // The strict less-than means that among equally near walls, the first one
                // enumerated wins.
                if (dist <= tol && dist < best)
                {
                    best = dist;
                    hostId = m.Id;
                    posDist = pd;
                    width = m.Width;
                    role = m.Role;
                }
            }
            return best < double.MaxValue;
        }

        /// <summary>Distinct plan origins present in this file.</summary>
        private static List<Point3d> PlanOrigins(Transaction tr, Database db)
        {
            // Origins within 1.0 of one already kept are treated as the same plan, and the first
            // one seen is kept.
            var list = new List<Point3d>();
            foreach (var l in BuildingModel.Load(tr, db))
            {
                var dup = false;
                foreach (var o in list)
                    if (o.DistanceTo(l.PlanOrigin) < 1.0) { dup = true; break; }
                if (!dup) list.Add(l.PlanOrigin);
            }
            return list;
        }

        private static int NearestOrigin(Point3d p, List<Point3d> origins)
        {
            // An empty list returns 0; FindHostWall calls this only when there are at least two
            // origins.
            int best = 0;
            var bd = double.MaxValue;
            for (int i = 0; i < origins.Count; i++)
            {
                var d = origins[i].DistanceTo(p);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>A wall's representative point: the centroid of its centerline points.</summary>
        private static Point3d WallRep(List<Point3d> cl)
        {
            double x = 0, y = 0;
            // Max(1, …) avoids division by zero, so an empty centerline yields the origin.
            var n = Math.Max(1, cl.Count);
            foreach (var p in cl) { x += p.X; y += p.Y; }
            return new Point3d(x / n, y / n, 0);
        }
    }
}

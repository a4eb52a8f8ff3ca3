using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// A stored section or elevation view. Only its parameters are stored, never its geometry,
    /// so the generator can draw it again from the plan whenever the plan changes.
    /// </summary>
    public class SectionView
    {
        public Guid Id = Guid.NewGuid();
        /// <summary>False for a section along a cut line, true for an elevation of one face.</summary>
        public bool Elevation;
        /// <summary>
        /// A section looks this way; an elevation shows this face, seen from outside it (North is
        /// the north face, looked at southwards).
        /// </summary>
        public ViewDir Dir = ViewDir.South;
        /// <summary>
        /// Index of the level whose plan the line is drawn in. The other levels' plans are cut
        /// along the same line, moved by the difference of their plan origins.
        /// </summary>
        public int RefLevel;
        /// <summary>Where the view is drawn: the left end of its line at elevation 0.</summary>
        public Point3d Placement;
        /// <summary>The plan's content hash when the view was last built; 0 means never built.</summary>
        public long Hash;
        /// <summary>A section's cut line, or an elevation's view line just outside its face.</summary>
        public Point3d From, To;
    }

    /// <summary>
    /// The drawing's section and elevation views, one Xrecord each under a dictionary of the
    /// named objects dictionary, and the hash of the plan content they are drawn from.
    /// </summary>
    public static class SectionStore
    {
        public const string DictName = "MELBELIX_SECTIONS";

        private static DBDictionary GetDict(Transaction tr, Database db, bool create) => Txn.NamedDict(tr, db, DictName, create);

        public static void Save(Transaction tr, Database db, SectionView v)
        {
            var dict = GetDict(tr, db, true);
            // Value order here is the read order in Parse.
            var rb = new ResultBuffer(
                new TypedValue(1, v.Id.ToString("N")),
                new TypedValue(70, (short)(v.Elevation ? 1 : 0)),
                new TypedValue(70, (short)v.Dir),
                new TypedValue(70, (short)v.RefLevel),
                new TypedValue(10, v.Placement),
                new TypedValue(10, v.From),
                new TypedValue(10, v.To),
                new TypedValue(160, v.Hash));
            string key = v.Id.ToString("N");
            // A rebuilt view rewrites its own record in place rather than replacing the object,
            // so every rebuild does not erase and add a dictionary entry.
            if (dict.Contains(key))
            {
                ((Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite)).Data = rb;
                return;
            }
            var xr = new Xrecord { Data = rb };
            dict.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static List<SectionView> LoadAll(Transaction tr, Database db)
        {
            var list = new List<SectionView>();
            var dict = GetDict(tr, db, false);
            if (dict == null) return list;
            foreach (DBDictionaryEntry e in dict)
            {
                var v = tr.GetObject(e.Value, OpenMode.ForRead) is Xrecord xr ? Parse(xr.Data) : null;
                if (v != null) list.Add(v);
            }
            return list;
        }

        /// <returns>null when the record is malformed, so one bad record does not hide the others</returns>
        private static SectionView Parse(ResultBuffer rb)
        {
            if (rb == null) return null;
            try
            {
                var t = rb.AsArray();
                if (t.Length < 8) return null;
                return new SectionView
                {
                    Id = Guid.ParseExact(Convert.ToString(t[0].Value), "N"),
                    Elevation = Convert.ToInt32(t[1].Value) != 0,
                    Dir = (ViewDir)Convert.ToInt32(t[2].Value),
                    RefLevel = Convert.ToInt32(t[3].Value),
                    Placement = (Point3d)t[4].Value,
                    From = (Point3d)t[5].Value,
                    To = (Point3d)t[6].Value,
                    Hash = Convert.ToInt64(t[7].Value),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// A hash of what the views are drawn from: walls, openings, stairs and levels. It reads
        /// the stored records only, so a zoom, a view's own output or any other entity leaves it
        /// unchanged, while moving a wall changes it.
        /// </summary>
        public static long ContentHash(Transaction tr, Database db)
        {
            var sb = new StringBuilder();
            // Sorted by id so the order entities sit in model space does not count.
            foreach (var w in WallBuilder.EnumerateMasters(tr, db).OrderBy(w => w.Id))
            {
                sb.Append("|W").Append(w.Id.ToString("N")).Append(w.Role).Append(N(w.Width));
                foreach (var p in w.Centerline) sb.Append(N(p.X)).Append(N(p.Y));
            }
            foreach (var o in OpeningStore.LoadAll(tr, db).OrderBy(o => o.Id))
                sb.Append("|O").Append(o.Id.ToString("N")).Append(o.Family).Append(o.TypeKey).Append(o.HostId.ToString("N"))
                  .Append(N(o.PosDist)).Append(N(o.Width)).Append(o.Hand);
            foreach (var s in StairStore.LoadAll(tr, db).OrderBy(s => s.Id))
            {
                sb.Append("|S").Append(s.Id.ToString("N")).Append(s.TypeKey).Append(N(s.Height)).Append(N(s.Width))
                  .Append(N(s.Riser)).Append(N(s.Going)).Append(s.Risers).Append(',').Append(s.Side);
                foreach (var p in s.Path) sb.Append(N(p.X)).Append(N(p.Y));
            }
            // A floor file's content is read from the file, so a save of it counts as a change.
            foreach (var l in SectionGenerator.Levels(tr, db))
                sb.Append("|L").Append(l.Index).Append(l.Name).Append(N(l.FFL)).Append(N(l.Height))
                  .Append(N(l.PlanOrigin.X)).Append(N(l.PlanOrigin.Y)).Append(l.SourceFile)
                  .Append(ProjectModel.Resolve(db, l.SourceFile) is string f ? File.GetLastWriteTimeUtc(f).Ticks : 0);
            // FNV-1a over the text.
            ulong h = 14695981039346656037UL;
            foreach (char c in sb.ToString()) { h ^= c; h *= 1099511628211UL; }
            // 0 marks a view that was never built, so no plan may hash to it.
            return h == 0 ? 1 : (long)h;
        }

        // Rounded to a hundredth of a millimetre so float noise from a rewrite is not a change.
        private static string N(double x) => "," + x.ToString("0.00", CultureInfo.InvariantCulture);
    }
}

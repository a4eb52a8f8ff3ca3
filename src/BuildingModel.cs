using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// One storey of the building. PlanOrigin is where its plan sits in the drawing that stores the
    /// level; SourceFile, when set, is the floor's own drawing (relative to the project folder).
    /// </summary>
    public class Level
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public double FFL { get; set; }
        public double Height { get; set; }
        public double SlabThickness { get; set; }
        public Point3d PlanOrigin { get; set; }
        public string SourceFile { get; set; } = "";

        internal Level Copy() => (Level)MemberwiseClone();
    }

    /// <summary>
    /// The level list kept in the drawing: one xrecord per level in a dictionary of the named-object
    /// dictionary, so it travels with the DWG like the openings and rooms do.
    /// </summary>
    internal static class BuildingModel
    {
        public const string DictName = "MELBELIX_LEVELS";

        private static DBDictionary GetDict(Transaction tr, Database db, bool create) => Txn.NamedDict(tr, db, DictName, create);

        /// <summary>The stored levels, lowest index first; empty when the drawing has none.</summary>
        public static List<Level> Load(Transaction tr, Database db)
        {
            var list = new List<Level>();
            var dict = GetDict(tr, db, false);
            if (dict == null) return list;
            foreach (DBDictionaryEntry e in dict)
                if (tr.GetObject(e.Value, OpenMode.ForRead) is Xrecord xr)
                {
                    var l = Parse(xr.Data);
                    if (l != null) list.Add(l);
                }
            return list.OrderBy(l => l.Index).ToList();
        }

        /// <summary>Replaces the whole level list.</summary>
        public static void Save(Transaction tr, Database db, List<Level> levels)
        {
            var dict = GetDict(tr, db, true);
            foreach (var key in dict.Cast<DBDictionaryEntry>().Select(e => e.Key).ToList())
                tr.GetObject(dict.Remove(key), OpenMode.ForWrite).Erase();
            foreach (var l in levels) Upsert(tr, db, l);
        }

        /// <summary>Adds the level, or replaces the stored one with the same index.</summary>
        public static void Upsert(Transaction tr, Database db, Level level)
        {
            var dict = GetDict(tr, db, true);
            var data = new ResultBuffer(
                new TypedValue(90, level.Index),
                new TypedValue(1, level.Name ?? ""),
                new TypedValue(40, level.FFL),
                new TypedValue(40, level.Height),
                new TypedValue(40, level.SlabThickness),
                new TypedValue(10, level.PlanOrigin),
                new TypedValue(1, level.SourceFile ?? ""));
            string key = "L" + level.Index;
            // Rewriting the existing xrecord keeps its id, so one index never has two entries.
            if (dict.Contains(key))
                ((Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite)).Data = data;
            else
            {
                var xr = new Xrecord { Data = data };
                dict.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }

        /// <returns>null when the xrecord is not a level of this build</returns>
        private static Level Parse(ResultBuffer rb)
        {
            var v = rb?.AsArray();
            if (v == null || v.Length < 7) return null;
            try
            {
                return new Level
                {
                    Index = Convert.ToInt32(v[0].Value), Name = (string)v[1].Value,
                    FFL = Convert.ToDouble(v[2].Value), Height = Convert.ToDouble(v[3].Value),
                    SlabThickness = Convert.ToDouble(v[4].Value), PlanOrigin = (Point3d)v[5].Value,
                    SourceFile = (string)v[6].Value,
                };
            }
            catch (InvalidCastException) { return null; }
        }
    }
}

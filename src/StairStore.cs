/*
 * Keeps the values a stair was built with as Xrecords in a named-object dictionary and reads them
 * back. StairRecord holds the values: From fills it from a solution, ApplyTo pushes part of it
 * into object parameters, and ComputeElevations stamps run heights. Save writes one flat
 * ResultBuffer in a fixed order: ten header values, then side and rail, then the path with its
 * count, then the profile with its count. Parse walks the same order by index and accepts shorter
 * records. Every StairStore call needs the caller's open transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// What a placed stair was built with, so it can be edited later and the footprint
    /// rebuilt exactly. Stored as an Xrecord in the named object dictionary (MELBELIX_STAIRS),
    /// keyed by the record's id.
    /// </summary>
    public sealed class StairRecord
    {
        public Guid Id;
        public string TypeKey = "straight";
        public double Height, RunLength, Width;
        public int Risers;
        public double Riser, Going;
        public int Flight1Risers, Flight2Risers;
        public int Side = 1;
        public int Rail = (int)RailMode.Auto;
        public List<Point3d> Path = new List<Point3d>();  // curved plan: centreline via points
        public List<StairPath.StairRun> Profile = new List<StairPath.StairRun>();  // height profile

        /// <summary>
        /// Copies only the scalar solution values, so Side, Rail, Path and Profile keep their
        /// defaults. A fresh Id is drawn on each call, so two records made from one solution get
        /// different dictionary keys.
        /// </summary>
        public static StairRecord From(StairSolution s)
        {
            return new StairRecord
            {
                Id = Guid.NewGuid(), TypeKey = s.TypeKey,
                Height = s.Height, RunLength = s.RunLength, Width = s.Width,
                Risers = s.Risers, Riser = s.Riser, Going = s.Going,
                Flight1Risers = s.Flight1Risers, Flight2Risers = s.Flight2Risers
            };
        }

        /// <summary>
        /// Passes seven values; RunLength, TypeKey, Side, Rail, Path and Profile are not carried
        /// over.
        /// </summary>
        public void ApplyTo(ObjectParams p)
        {
            p.Width = Width; p.Risers = Risers; p.Riser = Riser; p.Going = Going;
            p.Flight1Risers = Flight1Risers; p.Flight2Risers = Flight2Risers; p.Height = Height;
        }

        /// <summary>Stamp each run's base elevation from the rises of the runs before it.</summary>
        public void ComputeElevations()
        {
            // Each run starts where the rises before it end. With Riser 175 and runs of Rise 3
            // then 2, the Z values come out as 0 and 525.
            double z = 0;
            if (Profile == null) return;
            foreach (StairPath.StairRun rn in Profile) { rn.Z = z; z += rn.Rise * Riser; }
        }
    }

    public static class StairStore
    {
        public const string DictName = "MELBELIX_STAIRS";

        private static DBDictionary GetDict(Transaction tr, Database db, bool create)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // An existing dictionary is opened for write whatever create says, so reading callers
            // get it writable too.
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            if (!create) return null;
            // The root dictionary is upgraded only when a new entry is actually added. Registering
            // the new dictionary with the transaction makes it commit or roll back with the
            // caller's work.
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        public static void Save(Transaction tr, Database db, StairRecord r)
        {
            DBDictionary d = GetDict(tr, db, true);
            var rb = new ResultBuffer();
            // Group codes set the value types: 1 for strings, 40 for doubles, 90 for 32-bit ints,
            // 70 for shorts and 10 for points. Parse reads by position, so this order must match
            // its indexes 0 to 12.
            rb.Add(new TypedValue(1, r.Id.ToString("N")));
            rb.Add(new TypedValue(1, r.TypeKey));
            rb.Add(new TypedValue(40, r.Height)); rb.Add(new TypedValue(40, r.RunLength));
            rb.Add(new TypedValue(40, r.Width));
            rb.Add(new TypedValue(90, r.Risers));
            rb.Add(new TypedValue(40, r.Riser)); rb.Add(new TypedValue(40, r.Going));
            rb.Add(new TypedValue(90, r.Flight1Risers)); rb.Add(new TypedValue(90, r.Flight2Risers));
            rb.Add(new TypedValue(70, (short)r.Side)); rb.Add(new TypedValue(70, (short)r.Rail));
            // The centreline path: point count, then the points.
            rb.Add(new TypedValue(90, r.Path.Count));
            // Each point takes one value, so the path fills indexes 13 to 12 + count.
            foreach (Point3d p in r.Path) rb.Add(new TypedValue(10, p));
            // The height profile: count, then five values per run – landing
            // flag (70), rise in risers (90), plan length (40), steps (90),
            // second length (40).
            rb.Add(new TypedValue(90, r.Profile?.Count ?? 0));
            if (r.Profile != null)
                foreach (StairPath.StairRun rn in r.Profile)
                {
                    // The landing flag is stored as a short 1 or 0 and read back as nonzero means
                    // true.
                    rb.Add(new TypedValue(70, (short)(rn.Landing ? 1 : 0)));
                    rb.Add(new TypedValue(90, rn.Risers));
                    rb.Add(new TypedValue(40, rn.Length));
                    rb.Add(new TypedValue(90, rn.Steps));
                    rb.Add(new TypedValue(40, rn.Length2));
                }
            var xr = new Xrecord { Data = rb };
            // The key is the Id in its 32-hex-digit "N" form, the same form Load and Remove look
            // up.
            d.SetAt(r.Id.ToString("N"), xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static StairRecord Load(Transaction tr, Database db, Guid id)
        {
            DBDictionary d = GetDict(tr, db, false);
            if (d == null) return null;
            string key = id.ToString("N");
            if (!d.Contains(key)) return null;
            var xr = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead);
            // Returns null when Parse cannot read the stored data.
            return Parse(xr.Data);
        }

        public static void Remove(Transaction tr, Database db, Guid id)
        {
            DBDictionary d = GetDict(tr, db, false);
            string key = id.ToString("N");
            // A missing dictionary or key is ignored, with no error.
            if (d != null && d.Contains(key)) d.Remove(key);
        }

        public static List<string> RawKeys(Transaction tr, Database db)
        {
            var keys = new List<string>();
            DBDictionary d = GetDict(tr, db, false);
            if (d == null) return keys;
            foreach (DBDictionaryEntry e in d) keys.Add(e.Key);
            return keys;
        }

        public static List<StairRecord> LoadAll(Transaction tr, Database db)
        {
            var list = new List<StairRecord>();
            DBDictionary d = GetDict(tr, db, false);
            if (d == null) return list;
            foreach (DBDictionaryEntry e in d)
            {
                // Entries that are not Xrecords are skipped and unparsable ones are dropped, so
                // this list can be shorter than the one RawKeys returns.
                var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null) continue;
                StairRecord r = Parse(xr.Data);
                if (r != null) list.Add(r);
            }
            return list;
        }

        private static StairRecord Parse(ResultBuffer rb)
        {
            if (rb == null) return null;
            // Any failed conversion or cast, such as a malformed Guid, makes the whole record load
            // as null instead of throwing.
            try
            {
                var v = rb.AsArray();
                // Fewer than ten values cannot fill the header.
                if (v.Length < 10) return null;
                var r = new StairRecord
                {
                    Id = Guid.ParseExact(Convert.ToString(v[0].Value), "N"),
                    TypeKey = Convert.ToString(v[1].Value),
                    Height = Convert.ToDouble(v[2].Value),
                    RunLength = Convert.ToDouble(v[3].Value),
                    Width = Convert.ToDouble(v[4].Value),
                    Risers = Convert.ToInt32(v[5].Value),
                    Riser = Convert.ToDouble(v[6].Value),
                    Going = Convert.ToDouble(v[7].Value),
                    Flight1Risers = Convert.ToInt32(v[8].Value),
                    Flight2Risers = Convert.ToInt32(v[9].Value)
                };
                // Shorter records keep Side 1, Rail Auto and an empty path.
                if (v.Length >= 13)
                {
                    r.Side = Convert.ToInt16(v[10].Value);
                    r.Rail = Convert.ToInt16(v[11].Value);
                    int n = Convert.ToInt32(v[12].Value);
                    int k = 13;
                    // Stops early if the stored count runs past the end of the data.
                    for (int i = 0; i < n && k < v.Length; i++, k++)
                        r.Path.Add((Point3d)v[k].Value);
                    // The height profile follows the path; records without
                    // one end here and load with an empty profile.
                    if (k < v.Length)
                    {
                        int count = Convert.ToInt32(v[k++].Value);
                        // Five values per run; records written with four or
                        // three values per run still load.
                        int fields = 3;
                        if (count > 0)
                        {
                            // The run width is inferred from what remains. For count 2, ten
                            // remaining values give five fields per run, eight give four, and
                            // anything else gives three, which is also the width used for count 0.
                            if (v.Length - k == count * 5) fields = 5;
                            else if (v.Length - k == count * 4) fields = 4;
                        }
                        // Reads a run only when all of its fields are present, so a trailing
                        // partial run is ignored.
                        for (int i = 0; i < count && k + fields - 1 < v.Length; i++)
                        {
                            var ru = new StairPath.StairRun();
                            ru.Landing = Convert.ToInt16(v[k++].Value) != 0;
                            ru.Risers = Convert.ToInt32(v[k++].Value);
                            ru.Length = Convert.ToDouble(v[k++].Value);
                            ru.Steps = fields >= 4 ? Convert.ToInt32(v[k++].Value) : 0;
                            ru.Length2 = fields >= 5 ? Convert.ToDouble(v[k++].Value) : 0.0;
                            r.Profile.Add(ru);
                        }
                    }
                }
                return r;
            }
            catch { return null; }
        }
    }
}

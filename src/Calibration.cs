using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    /// <summary>
    /// The unit bridge between an adopted plan (its own coordinates) and THIS drawing's model units:
    /// <c>Factor</c> is SOURCE-units → model-millimetres. One calibration, user-stated, never inferred.
    /// The default is "units in this drawing are millimetres (AutoCAD's native unit)". Persistence is
    /// stamped into the drawing's NOD by <see cref="CalibrationStore"/>.
    /// </summary>
    public sealed class Calibration
    {
        /// <summary>Source-units → model-millimetres.</summary>
        public double Factor = 1.0;

        /// <summary>"default" | "points" (two picked points + their real distance)
        /// | "manual".</summary>
        public string Method = "default";

        public DateTime At = DateTime.MinValue;

        public double ToMm(double sourceUnits) => sourceUnits * Factor;

        /// <summary>Model-millimetres → source-units; a degenerate factor leaves the value unchanged.</summary>
        public double FromMm(double mm) => Factor > 1e-12 ? mm / Factor : mm;

        public string Describe()
        {
            // The tolerance avoids printing the default wording for a factor that is 1 only after
            // rounding, and a stored manual 1.0 still reports its method.
            if (Math.Abs(Factor - 1.0) < 1e-9 && Method == "default")
                return "1 source unit = 1 mm (default — CCCALIBRATE to change)";
            return string.Format("1 source unit = {0:0.###} mm (set by {1})", Factor, Method);
        }

        /// <summary>The known real distance (<paramref name="realMm"/>, millimetres) divided by the drawn
        /// span between two picked points.</summary>
        public static Calibration FromDistance(double drawnSourceUnits, double realMm,
            string method = "points")
        {
            // Both checks reject zero and negative values; a 2000 unit drawn span for a real 2000
            // mm gives Factor 1, and a 2 unit span gives Factor 1000.
            if (drawnSourceUnits < 1e-9)
                throw new ArgumentException("the picked points coincide — no span to calibrate from");
            if (realMm < 1e-9) throw new ArgumentException("the real distance must be positive");
            return new Calibration { Factor = realMm / drawnSourceUnits, Method = method, At = DateTime.Now };
        }

        /// <summary>Parse a typed distance: plain numbers are millimetres; suffixes mm / cm / m / ft / in
        /// are understood.</summary>
        public static bool TryParseDistance(string text, out double mm)
        {
            mm = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Architectural feet-inches spellings first — 13'4" / 4'0 / 11'11.5 / 11 ft 11 in → mm;
            // plain numbers behave exactly as before.
            if (TryParseFeetInches(text, out mm)) return true;
            var m = Regex.Match(text.Trim(), @"^([0-9]*\.?[0-9]+)\s*(mm|cm|m|ft|in|'|"")?$",
                RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            // InvariantCulture keeps the dot as the decimal separator whatever the machine locale;
            // zero is rejected, while a negative sign never reaches this point because the pattern
            // has none.
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double v) || v <= 0) return false;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "m": mm = v * 1000.0; break;
                case "cm": mm = v * 10.0; break;
                case "ft": case "'": mm = v * 304.8; break;
                case "in": case "\"": mm = v * 25.4; break;
                default: mm = v; break;   // mm, or bare number → millimetres
            }
            return true;
        }

        /// <summary>"13'4"" / "4'0" / "11'11.5" / "5 ft 11 in" / "50 feet 6 inches" / "6""" → millimetres.
        /// Returns false for anything that is not an architectural foot/inch spelling (a feet-inches
        /// spelling always contains a ' or ").</summary>
        public static bool TryParseFeetInches(string text, out double mm)
        {
            mm = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Typographic primes and curly quotes are folded to ASCII so pasted values match the
            // patterns below.
            string t = text.Trim().Replace('’', '\'').Replace('′', '\'') .Replace('”', '"').Replace('″', '"');
            // Word spellings read as the symbols they spell: "feet"/"foot"/"ft" → ', "inches"/"inch"/"in" → ".
            t = Regex.Replace(t, @"\b(feet|foot|ft)\b\.?", "'", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\b(inches|inch|in)\b\.?", "\"", RegexOptions.IgnoreCase);
            // Without a foot or inch mark the text is left to the plain-number parser, so "2500"
            // stays millimetres.
            if (t.IndexOf('\'') < 0 && t.IndexOf('"') < 0) return false;
            // feet ' [inches "]   |   inches "  — values like 13.5 / 11.5 are legal; inches ≥ 12 is rejected.
            var m = Regex.Match(t, @"^\s*(?:([0-9]+(?:\.[0-9]+)?)\s*')?\s*[-–\s]?\s*(?:([0-9]+(?:\.[0-9]+)?)\s*""?)?\s*$");
            if (!m.Success || (!m.Groups[1].Success && !m.Groups[2].Success)) return false;
            double feet = m.Groups[1].Success
                ? double.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0.0;
            double inches = m.Groups[2].Success
                ? double.Parse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0.0;
            // Example: 13'4" gives 13 × 304.8 + 4 × 25.4 = 4064 mm; 11'12" is refused rather than
            // read as 12'0".
            if (inches >= 12.0) return false;
            mm = (feet * 304.8) + (inches * 25.4);
            // A spelling such as 0'0" parses but yields zero, which is reported as a failure.
            return mm > 1e-9;
        }
    }

    /// <summary>
    /// Per-drawing persistence for <see cref="Calibration"/> — stamped into the drawing's
    /// NamedObjectsDictionary (saved into the DWG) so this drawing's source-units → model-mm answer
    /// survives across sessions.
    /// </summary>
    public static class CalibrationStore
    {
        public const string DictName = "MELBELIX_INGEST_CAL";
        const string Key = "cal";

        public static void Save(Transaction tr, Database db, Calibration c)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary d;
            // The dictionary lives in the named objects dictionary, so the value is saved inside
            // this DWG and travels with the file.
            if (nod.Contains(DictName)) d = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                d = new DBDictionary();
                nod.SetAt(DictName, d);
                tr.AddNewlyCreatedDBObject(d, true);
            }
            var xr = new Xrecord
            {
                Data = new ResultBuffer(
                    new TypedValue((int)DxfCode.Real, c.Factor),
                    new TypedValue((int)DxfCode.Text, c.Method ?? ""),
                    new TypedValue((int)DxfCode.Text, c.At.ToString("o")))
            };
            // SetAt under the same key replaces any earlier record, so each drawing holds one
            // calibration.
            d.SetAt(Key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static Calibration Load(Transaction tr, Database db)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(DictName)) return null;
                var d = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
                if (!d.Contains(Key)) return null;
                var xr = (Xrecord)tr.GetObject(d.GetAt(Key), OpenMode.ForRead);
                TypedValue[] td = xr.Data.AsArray();
                // The field order here must match Save: factor, method, then round-trip timestamp.
                var c = new Calibration { Factor = Convert.ToDouble(td[0].Value) };
                // A record holding only the factor is treated as manually set.
                c.Method = td.Length > 1 ? Convert.ToString(td[1].Value) : "manual";
                if (td.Length > 2 && DateTime.TryParse(Convert.ToString(td[2].Value), null,
                    DateTimeStyles.RoundtripKind, out DateTime t)) c.At = t;
                // A zero or negative stored factor, or any read or cast failure, loads as null,
                // and the caller then falls back to the default.
                return c.Factor > 1e-12 ? c : null;
            }
            catch { return null; }
        }

        public static void Clear(Transaction tr, Database db)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(DictName)) return;
            var d = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            // Only the record is removed; the empty dictionary stays, and Load then returns null
            // for it.
            if (d.Contains(Key)) d.Remove(Key);
        }
    }
}

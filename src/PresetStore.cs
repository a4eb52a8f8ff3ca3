/*
 * Presets are stored as one xrecord per block under the MELBELIX_PRESETS dictionary. Save writes
 * ten values in a fixed order, and Parse reads them back by position, so both must keep that
 * order. ReloadInto turns every readable entry back into a registered catalogue type.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// Presets persisted in the drawing's named-object dictionary,
    /// so a preset block survives save/load and rehydrates the
    /// catalogue when its drawing is loaded again.
    /// Each preset is an xrecord keyed by block name.
    /// </summary>
    public static class PresetStore
    {
        public const string DictName = "MELBELIX_PRESETS";

        /// <summary>
        /// The dictionary is returned open for write. When it is absent, it is created only if
        /// create is true; otherwise the result is null.
        /// </summary>
        private static DBDictionary GetDict(Transaction tr,
            Database db, bool create)
        {
            var nod = (DBDictionary)tr.GetObject(
                db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(
                    nod.GetAt(DictName), OpenMode.ForWrite);
            if (!create) return null;
            // The named-object dictionary is opened for read above and must be upgraded before a
            // new entry can be added.
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(DictName, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        public static void Save(Transaction tr, Database db,
            PresetBlockType t)
        {
            var dict = GetDict(tr, db, true);
            // Positions are 0 name, 1 role, 2 display, 3 width, 4 depth, 5 and 6 offsets, 7 hint,
            // 8 layer and 9 rotation. The footprint stored here is the raw one, not the rotated
            // one.
            var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, t.BlockName),
                new TypedValue((int)DxfCode.Text, t.Role),
                new TypedValue((int)DxfCode.Text, t.Display),
                new TypedValue((int)DxfCode.Real, t.RawFootprint.Width),
                new TypedValue((int)DxfCode.Real, t.RawFootprint.Depth),
                new TypedValue((int)DxfCode.Real, t.OffsetX),
                new TypedValue((int)DxfCode.Real, t.OffsetY),
                new TypedValue((int)DxfCode.Int16, (short)t.Hint),
                new TypedValue((int)DxfCode.Text, t.FurnitureLayer),
                new TypedValue((int)DxfCode.Int16, (short)t.RotDeg));
            var xr = new Xrecord { Data = rb };
            // The key is the block name, so saving the same block again replaces the earlier
            // record.
            dict.SetAt(t.BlockName, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>
        /// Registers every stored preset into the in-memory catalogue.
        /// Returns the number loaded. Safe to call per drawing.
        /// </summary>
        public static int ReloadInto(Transaction tr, Database db)
        {
            var dict = GetDict(tr, db, false);
            if (dict == null) return 0;
            int n = 0;
            // Entries that are not xrecords, or that fail to parse, are skipped and not counted in
            // n.
            foreach (DBDictionaryEntry e in dict)
            {
                var xr = tr.GetObject(e.Value, OpenMode.ForRead)
                    as Xrecord;
                if (xr == null) continue;
                var t = Parse(xr.Data);
                if (t == null) continue;
                TypeCatalog.Register(t);
                n++;
            }
            return n;
        }

        private static PresetBlockType Parse(ResultBuffer rb)
        {
            if (rb == null) return null;
            try
            {
                var a = rb.AsArray();
                // Records with fewer than nine values are rejected; the rotation at index 9 is
                // optional and defaults to 0.
                if (a.Length < 9) return null;
                var role = Convert.ToString(a[1].Value);
                var name = Convert.ToString(a[0].Value);
                var display = Convert.ToString(a[2].Value);
                var fp = new Footprint(Convert.ToDouble(a[3].Value),
                    Convert.ToDouble(a[4].Value));
                var ox = Convert.ToDouble(a[5].Value);
                var oy = Convert.ToDouble(a[6].Value);
                // The hint was stored as a 16-bit integer and is cast straight back to the enum.
                var hint = (PlacementHint)Convert.ToInt16(a[7].Value);
                var layer = Convert.ToString(a[8].Value);
                int rot = a.Length < 10 ? 0 : Convert.ToInt16(a[9].Value);
                return new PresetBlockType(role, name, display, fp, ox, oy, hint, layer, rot);
            }
            catch { return null; }
        }
    }
}

/*
 * Holds a fixed table of standard layers, each with an ACI color, a linetype and lock and
 * visibility flags, plus helpers that create or update layer and text style records inside a
 * transaction the caller supplies. EnsureLayer leaves an existing layer alone or builds a new one
 * from its definition, and EnsureAll runs it over the whole table. SyncColors instead rewrites
 * color and linetype on standard layers already in the drawing. Both resolve linetypes through
 * EnsureLinetype, which may load from acad.lin and otherwise falls back to Continuous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    /// <summary>
    /// How Melbelix layers look and behave — one standard so every set can be
    /// checked before drawing and re-synced later.
    /// </summary>
    public static class LayerStandards
    {
        /// <summary>
        /// Linetype name that EnsureLinetype matches case-insensitively and maps straight to the
        /// database's built-in continuous linetype.
        /// </summary>
        public const string Continuous = "Continuous";

        /// <summary>The Melbelix standard — colors + how each layer behaves.</summary>
        public static readonly IReadOnlyList<LayerDef> Standard = new List<LayerDef>
        {
            new LayerDef("EXT-WALLS",    7,  Continuous, true,  false),
            new LayerDef("INT-WALLS",    8,  Continuous, true,  false),
            new LayerDef("A-DOOR",       34, Continuous, false, false),
            new LayerDef("A-GLAZ",       5,  Continuous, false, false),
            new LayerDef("A-SECT",       2,  Continuous, false, false),
            new LayerDef("A-ELEV",       3,  Continuous, false, false),
            new LayerDef("A-STAIR",      6,  Continuous, false, false),
            new LayerDef("A-HATCH",      9,  Continuous, false, false),
            new LayerDef("A-ANNO",       7,  Continuous, false, false),
            new LayerDef("A-DIMS",       2,  Continuous, false, false),
            new LayerDef("AXIS",         1,  "CENTER",   false, false),
            new LayerDef("CENTERLINE",   8,  "CENTER",   false, false),
            new LayerDef("COLS",         6,  Continuous, false, false),
            new LayerDef("A-FURN",       31, Continuous, false, false),
            new LayerDef("A-FLOR-FIXT",  31, Continuous, false, false),
            new LayerDef("A-EQPM",       31, Continuous, false, false),
            new LayerDef("A-SITE",       3,  Continuous, false, false),
            new LayerDef("A-AREA",       30, Continuous, true,  true),
            new LayerDef("S-BEAM",       30, "HIDDEN",   false, false),
            new LayerDef("S-SLAB",       8,  Continuous, false, false),
            new LayerDef("S-FNDN",       2,  Continuous, false, false),
            new LayerDef("S-PARAPET",    4,  Continuous, false, false),
        };

        /// <summary>
        /// Yields names lazily in table order, so the result reflects Standard each time it is
        /// enumerated.
        /// </summary>
        public static IEnumerable<string> AllNames => Standard.Select(d => d.Name);

        /// <summary>Create the layer with its standard color + linetype (locked/hidden per Melbelix standard).</summary>
        public static ObjectId EnsureLayer(Transaction tr, Database db, string name)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as is, with no color, linetype or flag changes;
            // SyncColors handles updating existing layers.
            if (layers.Has(name)) return layers[name];

            // Names missing from Standard get FindDef's default definition, so any name can be
            // created.
            var def = FindDef(name);
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, def.Aci) };
            var lt = EnsureLinetype(tr, db, def.Linetype);
            // A null id leaves the new record on its default linetype.
            if (!lt.IsNull) rec.LinetypeObjectId = lt;

            // The table was opened for read, so it must be upgraded before Add can write to it.
            layers.UpgradeOpen();
            var id = layers.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            // Lock and off flags are set only here, on creation; SyncColors never changes lock
            // state.
            rec.IsLocked = def.Locked;
            rec.IsOff = def.Hidden;
            return id;
        }

        /// <summary>Lock or unlock a layer.</summary>
        public static void SetLocked(Transaction tr, Database db, string name, bool locked)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // A missing layer is silently ignored rather than created.
            if (!layers.Has(name)) return;
            ((LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite)).IsLocked = locked;
        }

        /// <summary>
        /// Creates each missing standard layer; existing ones keep their current settings.
        /// </summary>
        public static void EnsureAll(Transaction tr, Database db)
        {
            foreach (var def in Standard) EnsureLayer(tr, db, def.Name);
        }

        internal static LayerDef FindDef(string name)
        {
            foreach (var d in Standard)
                if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return d;
            // Fallback for unknown names: ACI 7, Continuous, unlocked and on.
            return new LayerDef(name, 7, Continuous, false, false);
        }

        /// <summary>
        /// Re-apply the palette (colors + linetypes) to EXISTING standard layers without
        /// touching anything else. Lock states are left untouched.
        /// </summary>
        public static int SyncColors(Transaction tr, Database db)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            int n = 0;
            foreach (var def in Standard)
            {
                // Missing layers are skipped, not created, so the count covers only layers
                // present: a drawing holding just EXT-WALLS and AXIS returns 2.
                if (!layers.Has(def.Name)) continue;
                var rec = (LayerTableRecord)tr.GetObject(layers[def.Name], OpenMode.ForWrite);
                rec.Color = Color.FromColorIndex(ColorMethod.ByAci, def.Aci);
                // Called per layer, so the first layer needing CENTER or HIDDEN may trigger a file
                // load that later layers reuse.
                var lt = EnsureLinetype(tr, db, def.Linetype);
                if (!lt.IsNull) rec.LinetypeObjectId = lt;
                // Hidden definitions force the layer off, but layers a user turned off are never
                // switched back on.
                if (def.Hidden) rec.IsOff = true;     // keep hidden layers hidden
                n++;
            }
            return n;
        }

        public static ObjectId EnsureAnnoStyle(Transaction tr, Database db)
        {
            const string name = "MELBELIX-ANNO";
            var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // An existing style is returned unchanged, even if its font differs from simplex.shx.
            if (styles.Has(name)) return styles[name];

            var rec = new TextStyleTableRecord { Name = name, FileName = "simplex.shx" };
            styles.UpgradeOpen();
            var id = styles.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>
        /// Locate (or lazily load from acad.lin) the layer's linetype. Falls back to
        /// Continuous so a missing CENTER linetype can never fail the transaction.
        /// </summary>
        internal static ObjectId EnsureLinetype(Transaction tr, Database db, string linetype)
        {
            // Null, empty or any casing of Continuous skips the table lookup entirely.
            if (string.IsNullOrEmpty(linetype) || linetype.Equals(Continuous, StringComparison.OrdinalIgnoreCase))
                return db.ContinuousLinetype;

            var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (lt.Has(linetype)) return lt[linetype];

            try
            {
                // The table is re-read after the load before checking again for the name.
                db.LoadLineTypeFile(linetype, "acad.lin");
                lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(linetype)) return lt[linetype];
            }
            catch { }

            // Reached when loading throws or acad.lin lacks the name; the exception is swallowed.
            return db.ContinuousLinetype;
        }
    }
}

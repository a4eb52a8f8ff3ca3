/*
 * Classify turns a block name into a RouteResult, and both import paths send every usable
 * definition through it. ImportCurrent scans the current drawing's block table. ImportFromFile
 * reads a DWG or DXF into a side database, classifies its blocks there, clones the recognised ones
 * into the document and then registers them in a second transaction. Each recognised block reaches
 * RegisterOne, which builds the preset type, adds it to TypeCatalog and writes it through
 * PresetStore. Every scanned name lands in the result's All list and adds to exactly one of
 * Skipped, Registered or Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// Sorts library block names into catalogue roles, placement
    /// hints and layers, and imports the recognised blocks as
    /// presets: a KITCHEN block becomes a placeable kitchen counter
    /// right away. What it does not recognise is reported as
    /// skipped, with a reason, so nothing fails silently.
    /// </summary>
    public static class PresetAutoRouter
    {
        /// <summary>
        /// The tests run top to bottom and the first match wins, so their order decides overlaps.
        /// For example, "KITCHEN_SINK" returns sink because SINK is tested before KITCHEN, and
        /// "CORNER_SOFA" returns sofa with the Corner hint.
        /// </summary>
        public static RouteResult Classify(string name)
        {
            // A null name becomes empty and falls through every test to "unrecognized";
            // upper-casing makes every later test case-insensitive.
            var u = (name ?? string.Empty).ToUpperInvariant();
            // This is an ordinal substring test on the upper-cased name, so a token matches
            // anywhere inside the name.
            bool Has(string s) => u.IndexOf(s, StringComparison.Ordinal) >= 0;

            // Names ending in _SIDE or _FRONT are treated as elevations unless they contain EQUAL;
            // "SOFA_FRONT" is skipped here before the sofa rule can see it.
            if (Has("ELEVA") || ((u.EndsWith("_SIDE") || u.EndsWith("_FRONT"))
                && !Has("EQUAL")))
                return RouteResult.Skip("elevation view");
            // Stairs are skipped and pointed to the stair command rather than imported as presets.
            if (Has("STARE_CASE") || Has("STAIRCASE") || Has("STAIR"))
                return RouteResult.Skip("stair — use CCSTAIR");
            // "_DOOR" anywhere, or a leading DOOR, skips the block; "WARDROBE_DOOR" is skipped
            // before the wardrobe rule runs.
            if (Has("_DOOR") || u.StartsWith("DOOR"))
                return RouteResult.Skip("door — use CCDOOR");
            if (Has("GATE"))
                return RouteResult.Skip("gate");
            if (Has("NORTH"))
                return RouteResult.Skip("north mark / annotation");

            // This is computed once. Only the wardrobe, shower, desk, washbasin, bathtub, cupboard
            // and sofa rules use it, choosing Corner over AgainstWall.
            var corner = Has("CORNER") || Has("L_SHAPE") || Has("L-SHAPE");

            // ---- kitchen ----
            if (Has("SINK"))
                return RouteResult.To("sink", PlacementHint.AgainstWall, "A-FLOR-FIXT");
            // GAS counts as a hob token alongside the cooking words.
            if (Has("HOB") || Has("STOVE") || Has("COOKTOP") || Has("COOK_TOP")
                || Has("BURNER") || Has("GAS"))
                return RouteResult.To("hob", PlacementHint.AgainstWall, "A-EQPM");
            if (Has("FRIDGE") || Has("REFRIGERATOR"))
                return RouteResult.To("fridge", PlacementHint.AgainstWall, "A-EQPM");
            // Both KITCHEN and KITHEN map to a kitchen counter.
            if (Has("KITCHEN") || Has("KITHEN"))
                return RouteResult.To("kitchen-counter", PlacementHint.AgainstWall, "A-FURN");

            // ---- gym ----
            if (Has("GYM") && Has("MACHINE"))
                return RouteResult.To("gym-equipment", PlacementHint.Free, "A-EQPM");

            // ---- cabinetry ----
            if (Has("WARDROBE") || Has("ALMIRAH"))
                return RouteResult.To("wardrobe", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FURN");
            // Shower is tested before the bath rules, so a name holding both SHOWER and BASIN
            // becomes a shower.
            if (Has("SHOWER"))
                return RouteResult.To("shower", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FLOR-FIXT");

            // ---- tv / display units ----
            if (Has("MIRROR"))
                return RouteResult.To("mirror", PlacementHint.WallMounted, "A-FURN");
            // Bare TV only counts as the whole name or with an underscore beside it, as in
            // "TV_UNIT".
            if (Has("TELEVISION") || u == "TV" || Has("TV_") || Has("_TV"))
                return RouteResult.To("tv", PlacementHint.WallMounted, "A-EQPM");
            if (Has("SHOE"))
                return RouteResult.To("shoe-rack", PlacementHint.AgainstWall, "A-FURN");
            if (Has("SHOWCASE"))
                return RouteResult.To("showcase", PlacementHint.AgainstWall, "A-FURN");

            // ---- loose furniture ----
            if (Has("CENTER_TABLE") || Has("CENTRE_TABLE") || Has("COFFEE"))
                return RouteResult.To("coffee-table", PlacementHint.Centered, "A-FURN");
            // STUDY alone is not enough; it must appear together with TABLE unless DESK is
            // present.
            if (Has("DESK") || (Has("STUDY") && Has("TABLE")))
                return RouteResult.To("desk", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FURN");
            if (Has("WASHING_MACHINE"))
                return RouteResult.To("washing-machine", PlacementHint.AgainstWall, "A-EQPM");

            // ---- bath ----
            if (Has("URINAL"))
                return RouteResult.To("urinal", PlacementHint.AgainstWall, "A-FLOR-FIXT");
            // TOILET maps to the canonical role "wc".
            if (Has("TOILET"))
                return RouteResult.To("wc", PlacementHint.AgainstWall, "A-FLOR-FIXT");
            if (Has("BASIN"))
                return RouteResult.To("washbasin", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FLOR-FIXT");
            if (Has("BATHTUB"))
                return RouteResult.To("bathtub", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FLOR-FIXT");

            // ---- beds ----
            if (Has("CUPBOARD"))
                return RouteResult.To("wardrobe", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FURN");
            // SINGLE_BED is tested before BED, otherwise every single bed would route to
            // bed-double.
            if (Has("SINGLE_BED"))
                return RouteResult.To("bed-single", PlacementHint.AgainstWall, "A-FURN");
            if (Has("BED"))
                return RouteResult.To("bed-double", PlacementHint.AgainstWall, "A-FURN");

            // ---- seating ----
            if (Has("DINNING") || Has("DINING"))
                return RouteResult.To("dining-table", PlacementHint.Centered, "A-FURN");
            // Seat-arrangement names are grouped with sofas and can take the Corner hint.
            if (Has("SOFA") || Has("SEATER") || Has("SEAT_ARRANGEMENT") || Has("COUCH"))
                return RouteResult.To("sofa", corner ? PlacementHint.Corner : PlacementHint.AgainstWall, "A-FURN");
            if (Has("CHAIR"))
                return RouteResult.To("chair", PlacementHint.Free, "A-FURN");

            // ---- site ----
            if (Has("CAR")) return RouteResult.To("car", PlacementHint.GridUnit, "A-SITE");
            // Trees and plants share the "plant" role with free placement.
            if (Has("TREE") || Has("PLANT")) return RouteResult.To("plant", PlacementHint.Free, "A-FURN");

            // ---- decor ----
            if (Has("JALI")) return RouteResult.To("screen", PlacementHint.WallMounted, "A-FURN");
            // Both DECOR and DOCORATIVE are accepted.
            if (Has("DECOR") || Has("DOCORATIVE"))
                return RouteResult.To("decor", PlacementHint.Free, "A-FURN");

            // A name that none of the rules match is skipped rather than guessed.
            return RouteResult.Skip("unrecognized");
        }

        /// <summary>
        /// Registers every named block in the drawing that the
        /// router recognises: canonical type, layer, footprint and
        /// offsets. No block is moved or deleted; a dry run only
        /// counts.
        /// </summary>
        public static LibImportResult ImportCurrent(
            Transaction tr, Database db, bool dryRun)
        {
            var result = new LibImportResult();
            // The reg app is only ensured on a real run, so a dry run writes nothing to the
            // drawing.
            if (!dryRun) WallXData.EnsureRegApp(tr, db);
            foreach (ObjectId id in (BlockTable)tr.GetObject(
                db.BlockTableId, OpenMode.ForRead))
            {
                var def = tr.GetObject(id, OpenMode.ForRead)
                    as BlockTableRecord;
                // Layouts, anonymous blocks and external-reference definitions are never
                // classified or counted.
                if (def == null || def.IsLayout
                    || def.IsAnonymous || def.IsFromExternalReference)
                    continue;
                var name = def.Name;
                // Names starting with '*' are system blocks and are excluded even if not flagged
                // anonymous.
                if (string.IsNullOrEmpty(name) || name.StartsWith("*"))
                    continue;
                var r = Classify(name);
                // All records every classified name, recognised or not, so the caller can report
                // the reason for each skip.
                result.All.Add((name, r));
                if (!r.Place) { result.Skipped++; continue; }
                // A dry run counts recognised blocks as Registered without measuring or saving
                // them.
                if (dryRun) { result.Registered++; continue; }
                try
                {
                    // A failure on one block is counted as Failed and the loop moves on to the
                    // next.
                    RegisterOne(tr, db, name, def, r);
                    result.Registered++;
                }
                catch { result.Failed++; }
            }
            return result;
        }

        /// <summary>
        /// Imports a DWG or DXF library into the current drawing as
        /// block definitions (no placement) and registers every
        /// recognised block in the catalogue and the drawing's
        /// xrecords.
        /// </summary>
        public static LibImportResult ImportFromFile(
            Document doc, string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    "Library file not found.", path);

            var result = new LibImportResult();
            var db = doc.Database;
            // The names and routes are kept because registration happens later, in the target
            // drawing, after cloning.
            var pending = new List<(string name, RouteResult r)>();
            var toImport = new ObjectIdCollection();
            // This side database has no default drawing and no document, so the library is read
            // without opening it in the editor.
            using (var src = new Database(false, true))
            {
                // The loader is chosen by extension: .dxf in any case goes through DxfIn, and
                // anything else is read as DWG.
                if (Path.GetExtension(path).Equals(
                    ".dxf", StringComparison.OrdinalIgnoreCase))
                    src.DxfIn(path, null);
                else
                    src.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
                using (var otr = src.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in (BlockTable)otr.GetObject(
                        src.BlockTableId, OpenMode.ForRead))
                    {
                        var def = otr.GetObject(id, OpenMode.ForRead)
                            as BlockTableRecord;
                        if (def == null || def.IsLayout
                            || def.IsAnonymous
                            || def.IsFromExternalReference) continue;
                        var name = def.Name;
                        if (string.IsNullOrEmpty(name)
                            || name.StartsWith("*")) continue;
                        var r = Classify(name);
                        result.All.Add((name, r));
                        if (!r.Place) { result.Skipped++; continue; }
                        toImport.Add(id);
                        pending.Add((name, r));
                    }
                    // The source transaction only reads, so committing it just closes it cleanly
                    // before cloning.
                    otr.Commit();
                }

                // Cloning into the drawing needs the document locked.
                if (toImport.Count > 0)
                {
                    using (doc.LockDocument())
                    {
                        var mapping = new IdMapping();
                        // Because of Replace, a definition already in the drawing under the same
                        // name is overwritten by the library's version.
                        src.WblockCloneObjects(
                            toImport, db.BlockTableId, mapping,
                            DuplicateRecordCloning.Replace, false);
                    }
                }
            }

            // Registration runs in a fresh locked transaction, since the cloned definitions only
            // exist in the drawing once cloning has finished.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                WallXData.EnsureRegApp(tr, db);
                var bt = (BlockTable)tr.GetObject(db.BlockTableId,
                    OpenMode.ForRead);
                foreach (var item in pending)
                {
                    var name = item.name;
                    var r = item.r;
                    // A recognised block that did not arrive in the drawing counts as Failed
                    // rather than Registered.
                    if (!bt.Has(name)) { result.Failed++; continue; }
                    try
                    {
                        var def = (BlockTableRecord)tr.GetObject(
                            bt[name], OpenMode.ForRead);
                        RegisterOne(tr, db, name, def, r);
                        result.Registered++;
                    }
                    catch { result.Failed++; }
                }
                // A single commit saves all the xrecords written for this import together.
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// The target layer is ensured before the type that names it is built. The block name
        /// serves as both key and display, and the role is canonicalised before registering.
        /// </summary>
        private static void RegisterOne(
            Transaction tr, Database db, string name,
            BlockTableRecord def, RouteResult r)
        {
            LayerStandards.EnsureLayer(tr, db, r.Layer);
            PresetImporter.Measure(tr, def, out var fp,
                out var ox, out var oy);
            var t = new PresetBlockType(
                PresetRouting.Canonical(r.Role),
                name, name, fp, ox, oy, r.Hint,
                r.Layer);
            TypeCatalog.Register(t);
            PresetStore.Save(tr, db, t);
        }
    }
}

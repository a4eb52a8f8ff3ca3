using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// Turns AutoCAD blocks into catalogue components. A preset is
    /// a block definition (geometry frozen) plus role, hint and
    /// measured footprint — AutoCAD art supplies the shape, the
    /// catalogue supplies identity. Import brings a DWG in as a
    /// block when that is all that is at hand.
    /// </summary>
    public static class PresetImporter
    {
        /// <summary>
        /// Learns a preset from a block reference already in the
        /// drawing.
        /// </summary>
        public static PresetBlockType LearnFromBlockRef(
            Transaction tr, Database db, ObjectId brId,
            string role, PlacementHint hint, string layer)
        {
            if (!(tr.GetObject(brId, OpenMode.ForRead)
                is BlockReference br))
                throw new System.InvalidOperationException(
                    "Not a block reference.");
            var def = (BlockTableRecord)tr.GetObject(
                br.BlockTableRecord, OpenMode.ForRead);
            // Anonymous and xref blocks are refused, since a preset is found again by its block
            // name.
            if (def.IsAnonymous || def.IsFromExternalReference)
                throw new System.InvalidOperationException(
                    "Pick a named (non-anonymous) block.");
            Measure(tr, def, out var fp, out var cx, out var cy);
            return Build(tr, db, def.Name, role, fp, cx, cy, hint, layer);
        }

        /// <summary>
        /// Imports a .dwg as a block definition named after the file
        /// and registers it as a preset.
        /// </summary>
        public static PresetBlockType ImportFromFile(
            Transaction tr, Database db, string path,
            string role, PlacementHint hint, string layer)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    "Block file not found.", path);

            // Import the whole drawing in: its layer table and every
            // block definition reachable from it (including nested
            // blocks) come along. The catalogued block is pinned to
            // layer 0 at placement, so the block's own layer is moot.
            var name = SafeBlockName(Path.GetFileNameWithoutExtension(path));
            using (var src = new Database(false, true))
            {
                src.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
                // With true, an existing block of the same name keeps its definition replaced by
                // the file's contents.
                db.Insert(name, src, true);
            }

            var bt = (BlockTable)tr.GetObject(db.BlockTableId,
                OpenMode.ForRead);
            // Guards against an insert that produced no block under the sanitised name.
            if (!bt.Has(name))
                throw new System.InvalidOperationException(
                    "Import produced no block.");
            var blockDef = (BlockTableRecord)tr.GetObject(
                bt[name], OpenMode.ForRead);
            Measure(tr, blockDef, out var fp, out var cx, out var cy);
            return Build(tr, db, name, role, fp, cx, cy, hint, layer);
        }

        private static PresetBlockType Build(
            Transaction tr, Database db, string blockName,
            string role, Footprint fp, double cx, double cy,
            PlacementHint hint, string layer)
        {
            var t = new PresetBlockType(
                PresetRouting.Canonical(role), blockName, blockName,
                fp, cx, cy, hint, layer);
            TypeCatalog.Register(t);
            PresetStore.Save(tr, db, t);
            return t;
        }

        /// <summary>
        /// Bounds of a definition's geometry (entities without
        /// extents are skipped); falls back to 600 x 600 when empty.
        /// </summary>
        internal static void Measure(Transaction tr,
            BlockTableRecord def, out Footprint fp,
            out double cx, out double cy)
        {
            bool any = false;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (ObjectId id in def)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead)
                    is Entity e)) continue;
                Extents3d ex;
                // Entities with no extents, such as empty text, throw here and are ignored.
                try { ex = e.GeometricExtents; }
                catch { continue; }
                any = true;
                minX = Math.Min(minX, ex.MinPoint.X);
                minY = Math.Min(minY, ex.MinPoint.Y);
                maxX = Math.Max(maxX, ex.MaxPoint.X);
                maxY = Math.Max(maxY, ex.MaxPoint.Y);
            }
            if (!any)
            {
                // With no measurable geometry the footprint defaults to 600 by 600, centred on the
                // block origin.
                fp = new Footprint(600, 600);
                cx = 0; cy = 0;
                return;
            }
            // Each side is at least 1, so a line-only block, which has zero depth, still has a
            // usable footprint.
            fp = new Footprint(Math.Max(1.0, maxX - minX),
                Math.Max(1.0, maxY - minY));
            cx = (minX + maxX) / 2.0;
            cy = (minY + maxY) / 2.0;
        }

        /// <summary>
        /// Every character except letters, digits, hyphen and underscore becomes an underscore.
        /// "Sofa 3.dwg" gives "Sofa_3". A blank name gives "PRESET", so two such files share one
        /// block name.
        /// </summary>
        private static string SafeBlockName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "PRESET";
            var sb = new StringBuilder();
            foreach (var ch in raw)
                sb.Append(char.IsLetterOrDigit(ch)
                    || ch == '-' || ch == '_' ? ch : '_');
            return sb.ToString();
        }
    }
}

/*
 * Defines the AutoCAD commands that place, learn, import, rotate and swap role-based furniture
 * components in the active drawing. Each command first calls EnsureCatalog, which registers the
 * built-in types and reloads presets saved in the drawing. It then runs its prompts and does its
 * database work inside Txn.Run callbacks. Placed components are saved through ComponentStore as
 * ComponentRecord objects and drawn or regenerated by ComponentBuilder. A placed entity links back
 * to its record through a Guid read from its "COMP" XData. The static lastRole carries CCPLACE's
 * default role from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>CCPLACE - role-based component placement. Pick role, pick point, pick rotation.</summary>
    public class ComponentCommands
    {
        /// <summary>
        /// Resolved on every access, so each command works on whichever drawing is active at that
        /// moment rather than a cached one.
        /// </summary>
        private static Document Doc => Application.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// Static, so the default is shared by every drawing in the session until CCPLACE resolves
        /// a new type.
        /// </summary>
        private static string lastRole = "bed-double";

        [CommandMethod("CCPLACE")]
        public void CcPlace()
        {
            var ed = Doc.Editor;
            // Must run before PresetRouting.Resolve so that presets stored in this drawing are in
            // the catalog when routing chooses between preset and procedural types.
            EnsureCatalog();
            var roleRes = ed.GetString($"\nComponent role <{lastRole}> (e.g. bed-double, sofa, wc, car): ");
            if (roleRes.Status != PromptStatus.OK) return;
            // Pressing Enter or typing only spaces reuses lastRole; any other input is trimmed and
            // used as typed.
            string role = string.IsNullOrWhiteSpace(roleRes.StringResult) ? lastRole : roleRes.StringResult.Trim();
            var type = PresetRouting.Resolve(role);     // preset-preferring resolver
            if (type == null)
            {
                ed.WriteMessage($"\nNo component for role '{role}'. Known roles: {string.Join(", ", PresetRouting.AllRoles())}");
                return;
            }
            // Stores the resolved type's Family rather than the typed text, so the next default
            // can differ from what the user entered.
            lastRole = type.Family;   // remember the canonical family for the next CCPLACE

            var pr = ed.GetPoint($"\nInsertion point for {type.Display}: ");
            if (pr.Status != PromptStatus.OK) return;
            // The angle rubber-bands from the chosen insertion point, and Enter gives 0.
            var ang = new PromptAngleOptions("\nRotation <0>: ")
            { UseBasePoint = true, BasePoint = pr.Value, DefaultValue = 0.0, UseDefaultValue = true };
            var ar = ed.GetAngle(ang);
            // Any non-OK status, including cancel, falls back to 0 radians, so placement still
            // goes ahead instead of aborting.
            double rot = ar.Status == PromptStatus.OK ? ar.Value : 0;

            // Each placement gets a fresh Guid, and Scale keeps ComponentRecord's default of 1.0.
            var rec = new ComponentRecord { Id = Guid.NewGuid(), Family = type.Family, TypeKey = type.Key,
                                             Position = pr.Value, Rotation = rot, Layer = type.FurnitureLayer };
            Txn.Run((tr, db) =>
            {
                // The record is saved before it is drawn, and both steps run in the same Txn.Run
                // callback.
                ComponentStore.Save(tr, db, rec);
                ComponentBuilder.Draw(tr, db, rec);
            });
            Doc.Editor.WriteMessage($"\nPlaced {type.Family} ({(type.IsPreset ? "preset block" : "procedural")}): " +
                                    $"{type.Display}, {type.Footprint.Width:0}×{type.Footprint.Depth:0} on {type.FurnitureLayer}.");
        }

        /// <summary>CCPRESETIMPORT - learn an inserted block (or file) into a PresetBlockType, so
        /// CCPLACE &lt;that role&gt; prefers THIS block for its true dims. Picks an existing furniture
        /// block, asks its role, a placement hint, and the layer; routing then prefers learned
        /// presets over procedural fallbacks.</summary>
        [CommandMethod("CCPRESETIMPORT")]
        public void CcPresetImport()
        {
            var ed = Doc.Editor;
            EnsureCatalog();
            var src = new PromptKeywordOptions("\nLearn preset from [Existing block/File]: ");
            src.Keywords.Add("Existing");
            src.Keywords.Add("File");
            src.Keywords.Default = "Existing";
            var srcRes = ed.GetKeywords(src);
            if (srcRes.Status != PromptStatus.OK) return;
            // Only the exact "File" keyword selects file import; the default and any other result
            // use the picked-block path.
            bool fromFile = srcRes.StringResult == "File";
            ObjectId brId = ObjectId.Null;
            string path = null;
            if (fromFile)
            {
                var fr = ed.GetString("\nPath to .dwg/.dxf block file: ");
                if (fr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(fr.StringResult)) return;
                // Surrounding double quotes are stripped so a quoted pasted path still works.
                path = fr.StringResult.Trim().Trim('"');
            }
            else
            {
                var er = new PromptEntityOptions("\nPick the block to learn: ");
                er.SetRejectMessage("\nMust be a block reference.");
                // With false, classes derived from BlockReference are accepted as well as
                // BlockReference itself.
                er.AddAllowedClass(typeof(BlockReference), false);
                var res = ed.GetEntity(er);
                if (res.Status != PromptStatus.OK) return;
                brId = res.ObjectId;
            }
            var roleRes = ed.GetString("\nRoute to role (e.g. wc, sofa, bed-double, car): ");
            // Unlike CCPLACE, the role has no default here; an empty answer ends the command.
            if (roleRes.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(roleRes.StringResult)) return;
            string role = roleRes.StringResult.Trim();
            // The hint and layer are both asked before the transaction opens, so no prompt runs
            // while it is active.
            var hint = PromptHint(ed);
            string layer = PromptLayer(ed);
            try
            {
                Txn.Run((tr, db) =>
                {
                    // The layer is created before the importer uses it for the new preset.
                    LayerStandards.EnsureLayer(tr, db, layer);
                    var pb = fromFile
                        ? PresetImporter.ImportFromFile(tr, db, path, role, hint, layer)
                        : PresetImporter.LearnFromBlockRef(tr, db, brId, role, hint, layer);
                    ed.WriteMessage($"\nLearned '{pb.BlockName}' → role '{pb.Role}': " +
                        $"{pb.Footprint.Width:0}×{pb.Footprint.Depth:0} on {layer}. " +
                        $"CCPLACE {pb.Role} now uses it (procedural as fallback).");
                });
            }
            catch (System.Exception ex)
            {
                // Any exception from the transaction, including one from the importer, only
                // produces this message.
                ed.WriteMessage($"\nImport failed: {ex.Message}");
            }
        }

        /// <summary>CCLIBIMPORT - auto-route EVERY furniture block in a library file/drawing to its
        /// role presets by content inference. A file library with routed blocks is
        /// *remembered* (PresetLibrary) so the next FURNISH in a new drawing has these presets
        /// without re-importing. Prompts File/Current.</summary>
        [CommandMethod("CCLIBIMPORT")]
        public void CcLibImport()
        {
            var ed = Doc.Editor;
            EnsureCatalog();
            var src = new PromptKeywordOptions("\nImport block library from [File/Current drawing]: ");
            src.Keywords.Add("File");
            src.Keywords.Add("Current");
            src.Keywords.Default = "File";
            var srcRes = ed.GetKeywords(src);
            if (srcRes.Status != PromptStatus.OK) return;
            LibImportResult res;
            try
            {
                // The current drawing is classified inside a transaction with the report-only flag
                // false; the file path instead hands the Doc to the importer outside any Txn.Run
                // here.
                if (srcRes.StringResult == "Current")
                {
                    res = Txn.Run<LibImportResult>((tr, db) => PresetAutoRouter.ImportCurrent(tr, db, false));
                }
                else
                {
                    var fr = ed.GetString("\nPath to library .dwg/.dxf: ");
                    if (fr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(fr.StringResult)) return;
                    string path = fr.StringResult.Trim().Trim('"');
                    res = PresetAutoRouter.ImportFromFile(Doc, path);
                    // Only a file source with at least one routed block is remembered; importing
                    // from the current drawing is never remembered.
                    if (res.Registered > 0)
                    {
                        PresetLibrary.Remember(path);
                        ed.WriteMessage("\nLibrary remembered — new drawings load these presets automatically when furnishing.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLibrary import failed: {ex.Message}\n(For a .dxf, try opening it in AutoCAD and running CCLIBIMPORT → Current, or resave as .dwg.)");
                // Returning here keeps Report from running after a failure.
                return;
            }
            Report(ed, res, imported: true);
        }

        /// <summary>CCPRESETROT — pick a placed PRESET instance that draws facing the wrong way
        /// (source block authored rotated — e.g. a neighbour's rear) and turn it 90° CW. Sets
        /// the preset type's RotDeg so the fix persists for every future placement and regeneration,
        /// then redraws all placed instances of it. Repeatable (each use = +90°).</summary>
        [CommandMethod("CCPRESETROT")]
        public void CcPresetRot()
        {
            var ed = Doc.Editor;
            EnsureCatalog();
            // When running headless, the entity pick below is not attempted.
            if (MelbelixApp.Headless) { ed.WriteMessage("\nCCPRESETROT is interactive — pick a placed preset in a session with a UI."); return; }
            var per = new PromptEntityOptions("\nPick the placed preset that faces the wrong way: ");
            per.SetRejectMessage("\nMust be a block reference.");
            per.AddAllowedClass(typeof(BlockReference), false);
            var res = ed.GetEntity(per);
            if (res.Status != PromptStatus.OK) return;

            ComponentRecord rec = null;
            Txn.Run((tr, db) =>
            {
                var ent = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Entity;
                // The record is loaded only if the picked entity carries a "COMP" id; anything
                // else leaves rec null.
                if (ent != null && WallXData.TryReadId(ent, "COMP", out Guid id))
                    rec = ComponentStore.Load(tr, db, id);
            });
            if (rec == null) { ed.WriteMessage("\nNot a Drariza component."); return; }
            // The cast yields null for procedural types, which takes the branch below.
            var preset = TypeCatalog.Get(rec.Family, rec.TypeKey) as PresetBlockType;
            if (preset == null)
            {
                ed.WriteMessage($"\n'{rec.TypeKey}' is a procedural symbol — those already follow the back-to-wall convention; to turn ONE instance use CCSWAP.");
                return;
            }
            // Single source of truth: one drawing's saved 90° benefits every placement.
            int before = preset.RotDeg, after = (before + 90) % 360;
            // The catalog object changes in memory before the save transaction runs, so the new
            // angle is in effect even if that transaction throws.
            preset.RotDeg = after;
            int redrawn = 0;
            Txn.Run((tr, db) =>
            {
                PresetStore.Save(tr, db, preset);
                // Finds every placed record with the same family and key, compared
                // case-insensitively, and materialises the list before any regeneration begins.
                var recs = ComponentStore.LoadAll(tr, db)
                    .Where(c => string.Equals(c.Family, preset.Family, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(c.TypeKey, preset.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var r in recs) { ComponentBuilder.Regenerate(tr, db, r); redrawn++; }
            });
            ed.WriteMessage($"\n'{preset.Display}' correction is now {after}° (persisted — every " +
                $"future placement uses it); {redrawn} placed instance(s) redrawn. Run CCPRESETROT again for another quarter turn.");
        }

        /// <summary>CCLIBREPORT - classify WITHOUT importing: writes the routing table so you can
        /// see what would bind where before committing.</summary>
        [CommandMethod("CCLIBREPORT")]
        public void CcLibReport()
        {
            var ed = Doc.Editor;
            EnsureCatalog();
            // Uses the same routine as CCLIBIMPORT with Current, but passes true so blocks are
            // classified without being registered.
            var res = Txn.Run<LibImportResult>((tr, db) => PresetAutoRouter.ImportCurrent(tr, db, true));
            Report(ed, res, imported: false);
        }

        /// <summary>
        /// Each entry in res.All pairs a block name (Item1) with its routing decision (Item2).
        /// Placed entries are grouped by canonical role and skipped entries by reason, largest
        /// group first. For example, three WC blocks and one sofa print "wc (3): …" before "sofa
        /// (1): …". The failed count appears only when it is above zero.
        /// </summary>
        private static void Report(Editor ed, LibImportResult res, bool imported)
        {
            ed.WriteMessage($"\n{(imported ? "Imported" : "Would import")}: {res.Registered} routed, " +
                $"{res.Skipped} skipped" + (res.Failed > 0 ? $", {res.Failed} failed" : "") + $" (of {res.All.Count} blocks).");
            var placed = res.All.Where(x => x.Item2.Place).GroupBy(x => PresetRouting.Canonical(x.Item2.Role))
                .OrderByDescending(g => g.Count());
            foreach (var g in placed)
                ed.WriteMessage($"\n  {g.Key} ({g.Count()}): {string.Join(", ", g.Select(x => x.Item1))}");
            var skipped = res.All.Where(x => !x.Item2.Place).GroupBy(x => x.Item2.Reason).OrderByDescending(g => g.Count());
            foreach (var g in skipped)
                ed.WriteMessage($"\n  — skipped {g.Count()}: {g.Key}");
        }

        /// <summary>
        /// Treats each role name as a family. A star means the family has any preset type.
        /// Dimensions and hint come from its first procedural type, so a family with only presets
        /// shows "—" and an empty hint.
        /// </summary>
        [CommandMethod("CCCOMPONENTS")]
        public void CcComponents()
        {
            var ed = Doc.Editor;
            EnsureCatalog();
            var roles = PresetRouting.AllRoles();
            ed.WriteMessage($"\n{roles.Count} component roles (★ = has learned preset):");
            foreach (var role in roles)
            {
                var ts = TypeCatalog.ForFamily(role).OfType<IComponentType>().ToList();
                bool hasPreset = ts.Any(t => t.IsPreset);
                var proc = ts.FirstOrDefault(t => !t.IsPreset);   // show the true footprint, not the preset default
                string dims = proc != null ? $"{proc.Footprint.Width:0}×{proc.Footprint.Depth:0}" : "—";
                ed.WriteMessage($"\n  {(hasPreset ? "★" : " ")} {role}  ({dims}, {proc?.Hint.ToString()})");
            }
        }

        /// <summary>
        /// Edits one placed component identified by oid. It gathers the record, the family's types
        /// and their previews in one transaction, then shows SwapUi or falls back to a console
        /// prompt, and finally saves and regenerates the record.
        /// </summary>
        public static void Swap(ObjectId oid)
        {
            var ed = Doc.Editor;
            EnsureCatalog();

            ComponentRecord rec = null;
            var types = new List<IComponentType>();
            var previews = new Dictionary<string, ComponentPreview>(StringComparer.OrdinalIgnoreCase);
            Txn.Run((tr, db) =>
            {
                var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                // Returning early leaves rec null, which produces the "not a component" message
                // below.
                if (ent == null || !WallXData.TryReadId(ent, "COMP", out Guid id)) return;
                rec = ComponentStore.Load(tr, db, id);
                if (rec == null) return;

                // Use the clicked insertion as the truth. The stored placement may be stale if the user
                // grip-moved/rotated the block earlier in the same CAD session.
                if (ent is BlockReference br)
                {
                    rec.Position = br.Position;
                    rec.Rotation = br.Rotation;
                    // Scale is taken from the block only when its X factor is positive; otherwise
                    // the stored scale is kept.
                    if (br.ScaleFactors.X > 0) rec.Scale = br.ScaleFactors.X;
                }
                foreach (var t in TypeCatalog.ForFamily(rec.Family).OfType<IComponentType>())
                {
                    types.Add(t);
                    // The type is added before its preview is built, so a preview that throws only
                    // leaves that type without a preview.
                    try { previews[t.Key] = ComponentPreview.For(t, tr, db); } catch { }
                }
            });
            if (rec == null) { ed.WriteMessage("\nNot a Drariza component."); return; }
            if (types.Count == 0) { ed.WriteMessage($"\nNo catalog types for '{rec.Family}'."); return; }

            // --- Rich swapper first; fall back to the
            // console keyword prompt only if the UI can't open. ---
            string sel; double rotDeg, scaleP;
            bool ok;
            try
            {
                // Rotation is passed in degrees and scale multiplied by 100. For example, a
                // rotation of π/2 and a scale of 1.0 arrive as 90 and 100.
                ok = SwapUi.EditComponent(rec.Family, rec.TypeKey, rec.Rotation * 180.0 / Math.PI, rec.Scale * 100.0,
                                          types, previews, out sel, out rotDeg, out scaleP);
            }
            catch
            {
                // If the UI throws, only the type is asked for, and the current rotation and scale
                // are carried through.
                sel = PromptComponentType(ed, rec.Family, rec.TypeKey);
                rotDeg = rec.Rotation * 180.0 / Math.PI; scaleP = rec.Scale;
                // PromptComponentType returns the current key on cancel, so the fallback normally
                // saves the record again with its existing type.
                ok = !string.IsNullOrEmpty(sel);
            }
            if (!ok) return;

            rec.TypeKey = sel;
            rec.Rotation = rotDeg * Math.PI / 180.0;
            // A zero or negative scale is replaced by 1.
            rec.Scale = scaleP <= 0 ? 1 : scaleP;
            var nt = TypeCatalog.Get(rec.Family, sel) as IComponentType;
            // The layer follows the newly chosen type; if the key is not found in the catalog, the
            // old layer stays.
            if (nt != null) rec.Layer = nt.FurnitureLayer;
            Txn.Run((tr, db) => { ComponentStore.Save(tr, db, rec); ComponentBuilder.Regenerate(tr, db, rec); });
            ed.WriteMessage($"\nUpdated {nt?.Display ?? sel}: {rotDeg:0.#}°, {(rec.Scale * 100):0}% size.");
        }

        // ---------------------------------------------------------------
        static void EnsureCatalog()
        {
            // Registration runs on every command, and a failed preset reload is ignored, so the
            // command continues with only the built-in types.
            MelbelixTypes.RegisterAll();
            try { Txn.Run<int>((tr, db) => PresetStore.ReloadInto(tr, db)); } catch { }
        }

        /// <summary>
        /// Keywords are the enum's names with Free as the default; a cancelled prompt or an
        /// unparsable answer also returns Free.
        /// </summary>
        static PlacementHint PromptHint(Editor ed)
        {
            var o = new PromptKeywordOptions("\nPlacement hint: ");
            foreach (var name in Enum.GetNames(typeof(PlacementHint))) o.Keywords.Add(name);
            o.Keywords.Default = PlacementHint.Free.ToString();
            var r = ed.GetKeywords(o);
            return r.Status == PromptStatus.OK && Enum.TryParse(r.StringResult, out PlacementHint h) ? h : PlacementHint.Free;
        }

        /// <summary>
        /// Maps each keyword to a layer name, and a cancelled prompt falls back to A-FURN.
        /// </summary>
        static string PromptLayer(Editor ed)
        {
            var o = new PromptKeywordOptions("\nFurniture layer [Furniture/Fixtures/Equipment/Site]: ");
            o.Keywords.Add("Furniture"); o.Keywords.Add("Fixtures"); o.Keywords.Add("Equipment"); o.Keywords.Add("Site");
            o.Keywords.Default = "Furniture";
            var r = ed.GetKeywords(o);
            if (r.Status != PromptStatus.OK) return "A-FURN";
            switch (r.StringResult)
            {
                case "Fixtures": return "A-FLOR-FIXT";
                case "Equipment": return "A-EQPM";
                case "Site": return "A-SITE";
                default: return "A-FURN";
            }
        }

        /// <summary>
        /// Every procedural type shares the single "Procedural" keyword, so only the first one is
        /// offered. Preset keys become "Preset_" plus the sanitised key. Keys that sanitise to the
        /// same keyword keep only the first: "Sofa 3" and "Sofa-3" both give Preset_Sofa_3. Cancel
        /// or an unknown answer returns current.
        /// </summary>
        static string PromptComponentType(Editor ed, string family, string current)
        {
            var types = TypeCatalog.ForFamily(family).OfType<IComponentType>().ToList();
            if (types.Count == 0) return current;

            // AutoCAD editor prompts cap keyword lists and do not reliably display long descriptions.
            // Keep stable fallback keys but present compact labels.
            var opts = new PromptKeywordOptions($"\n{family} variant: ");
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in types)
            {
                string kw = t.IsPreset ? "Preset_" + Sanitize(t.Key) : "Procedural";
                if (map.ContainsKey(kw)) continue;
                map[kw] = t.Key;
                opts.Keywords.Add(kw);
            }
            var r = ed.GetKeywords(opts);
            return r.Status == PromptStatus.OK && map.TryGetValue(r.StringResult, out var key) ? key : current;
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with '_' and keeps the length, so
        /// "bed double.v2" becomes "bed_double_v2".
        /// </summary>
        static string Sanitize(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }
    }
}

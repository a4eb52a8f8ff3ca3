using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.IO;
using System.Linq;
namespace FentaLix
{
    /// <summary>
    /// Multistorey setup from an existing saved plan drawing: ensures the host is a project
    /// (manifest) and gives every floor exactly one floor file + one host xref. Floors that
    /// already have their file are reported and left where they stand. Missing floor files
    /// are created as real .dwg files and attached as xrefs in a row along X. Re-running is
    /// safe: floors that are already set up are skipped.
    /// </summary>
    internal static class ProjectScaffold
    {
        /// <summary>Returns a one-line-per-floor report.</summary>
        internal static string Run(string projectName, int floors, string namesCsv, double height,
                                   double baseX, double baseY, double spacing)
        {
            // Only 1 to 50 storeys are accepted; anything outside returns an error before any
            // document or transaction is touched.
            if (floors < 1 || floors > 50)
                return "error: floors must be 1..50 — pass the number of storeys the building needs";
            // A spacing under 5000 drawing units is replaced by 40000 rather than rejected, so
            // floors laid out in a row along X never crowd each other.
            if (spacing < 5000) spacing = 40000;
            // A zero or negative storey height falls back to the configured floor-to-floor height.
            if (height <= 0) height = Config.FloorToFloorHeight;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no saved dwg host every Resolve() below yields nothing and every floor would
            // be skipped while the manifest save still fails — gate first.
            if (doc == null || ProjectModel.ProjectDir(doc.Database) == null || !ProjectModel.IsSavedDwg(doc.Database))
                return "error: the drawing is UNSAVED — it still runs on its template (" +
                       (doc == null ? "no document" : Path.GetFileName(doc.Database.Filename)) +
                       "), and the project's manifest + floor files must live NEXT TO the host .dwg " +
                       "on disk. Ask the user to File > Save As a real .dwg (its own project folder " +
                       "is best), wait for their confirmation, then call setup_project again. Nothing was set up.";
            // Blank and whitespace-only entries are dropped, so "A,,B" names floors 0 and 1 and
            // later floors get default names.
            var names = (namesCsv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            var sb = new System.Text.StringBuilder();
            Txn.Run((tr, db) =>
            {
                // An existing manifest is kept with its project name and floors; a new one takes
                // the given name or, if blank, the host file name without extension.
                var manifest = ProjectModel.Load(tr, db) ?? new ProjectManifest
                {
                    Project = string.IsNullOrWhiteSpace(projectName) ? Path.GetFileNameWithoutExtension(db.Filename)
                              : projectName.Trim(),
                    Host = Path.GetFileName(db.Filename),
                };
                var existing = BuildingModel.Load(tr, db);
                sb.AppendLine($"project '{manifest.Project}' — host {manifest.Host}:");
                // Per batch: created (set up now) vs found (already there).
                int createdNow = 0, foundNow = 0;
                for (int i = 0; i < floors; i++)
                {
                    // Floors are matched by index only, so a level without a source file is reused
                    // and completed rather than duplicated.
                    var lvl  = existing.FirstOrDefault(l => l.Index == i);
                    // A storey that ALREADY has its file+xref from an earlier scaffold keeps them:
                    // re-running setup_project must be idempotent — rewriting the xref path to
                    // "<proj>-L{i}.dwg" would silently re-point a floor whose file lives under
                    // another name.
                    if (lvl != null && !string.IsNullOrEmpty(lvl.SourceFile))
                    {
                        foundNow++;
                        // The report shows the xref position only when the manifest already lists
                        // this level.
                        var prev = manifest.Floors.FirstOrDefault(f => f.Level == i);
                        sb.AppendLine($"  floor [{i}] '{lvl.Name}' -> {lvl.SourceFile} (already set up" +
                            (prev != null ? $", xref @({prev.Insert.X:0},{prev.Insert.Y:0})" : "") + ")");
                        continue;
                    }
                    // Default names: index 0 is "Ground", later ones are "Level i".
                    string fname = i < names.Length ? names[i] : (i == 0 ? "Ground" : "Level " + i);
                    // FFL of a new floor stacks on the nearest lower existing floor, e.g. below
                    // FFL 3000 and height 3000 gives 6000; with no floor below it starts at 0.
                    var below = existing.Where(l => l.Index < i).OrderByDescending(l => l.Index).FirstOrDefault();
                    // A floor that EXISTS as a dwg but was never registered is attached as it is,
                    // never overwritten.
                    string fileName = $"{SafeName(manifest.Project)}-L{i}.dwg";
                    string abs = ProjectModel.Resolve(db, fileName);
                    if (lvl == null)
                    {
                        lvl = new Level
                        {
                            Index = i, Name = fname,
                            FFL = below != null ? below.FFL + below.Height : 0,
                            Height = height, SlabThickness = 150,
                        };
                    }
                    // An explicit name from the list always wins, even over a level that already
                    // existed without a file.
                    if (i < names.Length) lvl.Name = names[i];
                    if (abs == null) { sb.AppendLine($"  floor [{i}]: could not resolve {fileName} — skipped"); continue; }
                    // An existing dwg at the target path is attached as it stands and never
                    // overwritten.
                    bool createdFile = !File.Exists(abs);
                    if (createdFile) ProjectModel.CreateEmptyDwg(abs);   // host dir is gated real & saved
                    // An existing host xref keeps its position; otherwise the floors are laid
                    // out in a row, one spacing apart along X.
                    var insert = new Point3d(baseX + i * spacing, baseY, 0);
                    // A host xref already bound to this file keeps its position and is not
                    // attached a second time.
                    if (ProjectModel.XrefOffset(tr, db, fileName, out var off))
                        insert = Point3d.Origin + off;
                    else
                        ProjectModel.AttachIntoHost(tr, db, abs, insert);
                    lvl.PlanOrigin = Point3d.Origin;
                    lvl.SourceFile = fileName;
                    BuildingModel.Upsert(tr, db, lvl);
                    // The newly set-up level replaces any earlier entry so that higher floors in
                    // this same run compute their FFL from it.
                    existing.RemoveAll(l => l.Index == i);
                    existing.Add(lvl);
                    // Remove-then-add keeps exactly one manifest entry per level.
                    manifest.Floors.RemoveAll(f => f.Level == i);
                    manifest.Floors.Add(new FloorEntry { Level = i, Name = lvl.Name, File = fileName,
                                                        FFL = lvl.FFL, Height = lvl.Height, Insert = insert });
                    createdNow++;
                    sb.AppendLine($"  floor [{i}] '{lvl.Name}' -> {fileName}" + (createdFile ? " (new file)" : "") +
                                  $", xref @({insert.X:0},{insert.Y:0}), FFL {lvl.FFL:0}, h {lvl.Height:0}");
                }
                // The manifest is saved even when every floor was skipped or already existed.
                ProjectModel.Save(tr, db, manifest);
                sb.Append($"{createdNow} floor(s) set up, {foundNow} already existed. Draw each floor's plan " +
                          "OVER ITS XREF SPOT (host coordinates near the insert above) — the drawing tools route it" +
                          " into that floor's FILE automatically; an empty floor claims a 24 m square around its insert" +
                          " until real walls exist. Work floor by floor: shell, partitions with a corridor spine, doors," +
                          " detect_rooms, analyze_circulation.");
            });
            return sb.ToString();
        }
        static string SafeName(string s)
        {
            var b = new System.Text.StringBuilder(s.Length);
            // Every character other than letters, digits, '-' and '_' becomes '-', e.g. "My Tower"
            // gives "My-Tower".
            foreach (char c in s) b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-');
            // An empty name yields "project", so the file name is never just "-L0.dwg".
            return b.Length > 0 ? b.ToString() : "project";
        }
    }
}

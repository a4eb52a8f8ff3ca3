using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    /// <summary>
    /// The library of presets: a drawing file of blocks. Its path
    /// is remembered after an import, so a drawing that holds no
    /// presets can have the library loaded again automatically.
    /// </summary>
    public static class PresetLibrary
    {
        internal static string ConfigPath =>
            Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "FentaLix", "preset-library.txt");

        /// <summary>
        /// Records the chosen library file so a drawing can be
        /// re-bound to its presets on the next load.
        /// </summary>
        public static void Remember(string libraryPath)
            => Remember(libraryPath, ConfigPath);

        internal static void Remember(string libraryPath,
            string configPath)
        {
            try
            {
                Directory.CreateDirectory(
                    Path.GetDirectoryName(configPath));
                // A null path writes an empty file, which Remembered then reads as no library.
                File.WriteAllText(configPath, libraryPath ?? string.Empty);
            }
            catch { /* advisory only */ }
        }

        /// <summary>
        /// The library recorded by the last import, or null when
        /// none was chosen or it no longer exists.
        /// </summary>
        public static string Remembered()
            => Remembered(ConfigPath);

        internal static string Remembered(string configPath)
        {
            try
            {
                if (!File.Exists(configPath)) return null;
                var p = File.ReadAllText(configPath).Trim();
                // A stale path to a file that has been moved or deleted reads as no library.
                return p.Length > 0 && File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        // Each drawing is checked once per session, keyed by its name.
        private static readonly HashSet<string> Checked =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reloads the persisted presets, and — when the drawing has
        /// none and a library was imported on this machine before —
        /// imports that library too, so a preset is available without
        /// re-running the import. Returns a status line when blocks
        /// were loaded from the library, otherwise an empty string.
        /// </summary>
        public static string AutoImport(Document doc)
        {
            // Nothing runs headless, since the library import locks and writes to the document.
            if (MelbelixApp.Headless || doc == null) return string.Empty;
            var lib = Remembered();
            // Checked.Add runs only when a library is remembered, and it marks the drawing before
            // any work. A failed attempt is therefore not retried this session, and unnamed
            // drawings share one empty key.
            if (lib == null || !Checked.Add(doc.Name ?? string.Empty))
                return string.Empty;

            var hasPresets = false;
            try
            {
                Txn.Run<bool>((tr, db) =>
                    hasPresets = PresetStore.ReloadInto(tr, db) > 0);
            }
            catch { /* a drawing with no presets is not an error */ }
            // Stored presets win, and the library is imported only into drawings that hold none.
            if (hasPresets) return string.Empty;

            try
            {
                var r = PresetAutoRouter.ImportFromFile(doc, lib);
                return r.Registered > 0
                    ? string.Format(
                        "preset library auto-loaded: {0} block(s) from {1}",
                        r.Registered, Path.GetFileName(lib))
                    : string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}

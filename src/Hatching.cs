/*
 * CCHATCH asks for a pattern keyword and a scale, then repeatedly takes a picked point and traces
 * the closed boundary around it with the editor. The traced curves go to HatchBounds, which makes
 * one hatch per polyline or circle on the A-HATCH layer and returns how many it made. Each pick
 * runs in its own transaction, so hatches from earlier picks are kept if the user stops or a later
 * pick finds nothing. ColorIndexFor turns a colour name or number into an AutoCAD colour index,
 * with 0 meaning no colour.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FentaLix
{
    /// <summary>
    /// Hatch over closed boundaries: pick a point inside a closed area and it
    /// comes out filled with the chosen pattern.
    /// </summary>
    public partial class Hatching
    {
        private static Document Doc => App.DocumentManager.MdiActiveDocument;

        /// <summary>Layer the command's hatches go on.</summary>
        public const string Layer = "A-HATCH";

        [CommandMethod("CCHATCH")]
        public void CcHatch()
        {
            Editor ed = Doc.Editor;
            var patOpts = new PromptKeywordOptions("\nPattern [Ansi31/Solid/Net/Concrete/Other] <Ansi31>: ");
            patOpts.Keywords.Add("Ansi31");
            patOpts.Keywords.Add("Solid");
            patOpts.Keywords.Add("Net");
            patOpts.Keywords.Add("Concrete");
            patOpts.Keywords.Add("Other");
            patOpts.Keywords.Default = "Ansi31";
            patOpts.AllowNone = true;
            PromptResult patRes = ed.GetKeywords(patOpts);
            // Enter without a keyword returns None, which is treated as Ansi31; a cancel ends the
            // command.
            if (patRes.Status != PromptStatus.OK && patRes.Status != PromptStatus.None) return;
            string pattern = PatternFor(patRes.Status == PromptStatus.OK ? patRes.StringResult : "Ansi31", ed);
            // PatternFor returns null only when the Other name prompt is cancelled or left blank.
            if (pattern == null) return;

            double scale = Config.AnnotationScale;
            var scOpts = new PromptDoubleOptions($"\nHatch scale <{scale:0.#}>: ") { DefaultValue = scale };
            scOpts.UseDefaultValue = true;
            scOpts.AllowNegative = false; scOpts.AllowZero = false;
            PromptDoubleResult scRes = ed.GetDouble(scOpts);
            // Any result other than OK, including a cancel here, keeps the configured annotation
            // scale rather than ending the command.
            if (scRes.Status == PromptStatus.OK) scale = scRes.Value;

            int made = 0;
            while (true)
            {
                var pt = ed.GetPoint(new PromptPointOptions("\nPick a point inside an area to fill (Enter to finish): ") { AllowNone = true });
                if (pt.Status != PromptStatus.OK) break;

                // Every closed loop traced under the pick is passed on for hatching.
                DBObjectCollection bounds = null;
                // The false argument turns island detection off. A failed trace is caught so that
                // the pick only reports that no boundary was found and the loop asks again.
                try { bounds = ed.TraceBoundary(pt.Value, false); } catch { }
                if (bounds == null || bounds.Count == 0)
                {
                    ed.WriteMessage("\nNo closed boundary found there.");
                    continue;
                }
                // The lambda adds to the captured local counter, so the final message totals the
                // hatches from every pick.
                Txn.Run((tr, db) => made += HatchBounds(tr, db, bounds, pattern, scale, 0));
                // The traced curves serve only as geometry for the loops and are disposed once the
                // transaction has run.
                foreach (DBObject b in bounds) b.Dispose();
            }
            ed.WriteMessage($"\n{made} hatch(es) created on {Layer}.");
        }

        /// <summary>
        /// One hatch per traced boundary, on the hatch layer, with the pattern's scale and angle
        /// (and a colour index when one is given). Returns how many were made.
        /// </summary>
        internal static int HatchBounds(Transaction tr, Database db, DBObjectCollection bounds, string pattern, double scale, double angle, int color = 0)
        {
            LayerStandards.EnsureLayer(tr, db, Layer);
            int made = 0;
            foreach (DBObject b in bounds)
            {
                var loop = new Point2dCollection();
                var bulges = new DoubleCollection();
                if (b is Polyline pl)
                {
                    for (int i = 0; i < pl.NumberOfVertices; i++) { loop.Add(pl.GetPoint2dAt(i)); bulges.Add(pl.GetBulgeAt(i)); }
                }
                else if (b is Circle c)
                {
                    // A circle is two half-circle arcs (bulge 1 each).
                    loop.Add(new Point2d(c.Center.X + c.Radius, c.Center.Y)); bulges.Add(1);
                    loop.Add(new Point2d(c.Center.X - c.Radius, c.Center.Y)); bulges.Add(1);
                }
                else continue;
                // A polyline with fewer than two vertices cannot form a loop, so it is skipped.
                if (loop.Count < 2) continue;
                // The loop closes back on its first vertex.
                loop.Add(loop[0]); bulges.Add(0);

                var h = new Hatch();
                h.SetDatabaseDefaults();
                h.Layer = Layer;
                if (color > 0) h.ColorIndex = color;
                Txn.AppendToModelSpace(tr, db, h);
                h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                h.PatternScale = scale;
                h.PatternAngle = angle;
                // Each hatch gets a single Outermost loop, so a closed area inside the traced
                // boundary is filled over, not left as a hole.
                h.AppendLoop(HatchLoopTypes.Outermost, loop, bulges);
                h.EvaluateHatch(true);
                made++;
            }
            return made;
        }

        /// <summary>
        /// AutoCAD color index for a colour name or number, or 0 when the
        /// word means nothing.
        /// </summary>
        public static int ColorIndexFor(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;
            switch (name.Trim().ToLowerInvariant())
            {
                case "red": return 1;
                case "yellow": return 2;
                case "green": return 3;
                case "cyan": return 4;
                case "blue": return 5;
                case "magenta": return 6;
                case "white": case "black": return 7;
                case "gray": case "grey": return 8;
                case "orange": return 30;
            }
            // A numeric fallback accepts 1 to 255, so "30" gives 30 and "0" or "300" give 0. White
            // and black both map to index 7.
            return int.TryParse(name.Trim(), out int n) && n > 0 && n <= 255 ? n : 0;
        }

        private static string PatternFor(string key, Editor ed)
        {
            // Keys are compared case-sensitively. Ansi31, and any key not listed, falls to the
            // default ANSI31.
            switch (key)
            {
                case "Solid": return "SOLID";
                case "Net": return "NET";
                case "Concrete": return "AR-CONC";
                case "Other":
                    PromptResult r = ed.GetString("\nPattern name: ");
                    // A custom name is trimmed and upper-cased, so " brick " becomes "BRICK".
                    return r.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(r.StringResult)
                        ? r.StringResult.Trim().ToUpperInvariant() : null;
                default: return "ANSI31";
            }
        }
    }
}

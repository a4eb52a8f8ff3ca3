/*
 * Holds process-wide mutable defaults as static properties, so a change made anywhere is seen by
 * every later reader. The values are lengths in the default millimetre units, apart from
 * AnnotationScale, which is a ratio.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace FentaLix
{
    /// <summary>
    /// Static configuration holding the defaults used across the program.
    /// </summary>
    public static class Config
    {
        // ── Unit system ───────────────────────────────────────────────────
        public static UnitsValue Units { get; set; } = UnitsValue.Millimeters;

        // ── Building defaults ─────────────────────────────────────────────
        public static double DefaultWallWidth { get; set; } = 200.0;
        /// <summary>
        /// Callers share this one array instance, so editing its elements changes the presets for
        /// everyone; DefaultWallWidth matches the first entry.
        /// </summary>
        public static double[] WallWidthPresets { get; set; } = new[] { 200.0, 150.0 };
        public static double FloorToFloorHeight { get; set; } = 3000.0;
        public static double AnnotationScale { get; set; } = 100.0;
        public static double GridBubbleSize { get; set; } = 300.0;
        public static double ColumnSize { get; set; } = 300.0;
        public static double DoorWidth { get; set; } = 900.0;
        public static double WindowWidth { get; set; } = 1200.0;
        public static double LintelHeight { get; set; } = 2100.0;
        public static double SillHeight { get; set; } = 900.0;
        public static double BeamDepth { get; set; } = 450.0;
        public static double PlinthHeight { get; set; } = 600.0;
        public static double ParapetHeight { get; set; } = 1000.0;
    }
}

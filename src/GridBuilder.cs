using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Builds a set of orthogonal grid lines and axis bubbles on the dedicated
    /// <c>AXIS</c> layer only.
    /// </summary>
    public static class GridBuilder
    {
        public const string AxisLayer = "AXIS";

        /// <summary>
        /// Draws a simple <paramref name="cols"/> x <paramref name="rows"/> orthogonal
        /// grid at <paramref name="origin"/> with the requested spacing.
        /// </summary>
        public static void Draw(Transaction tr, Database db, Point3d origin, int cols, double colSpacing,
                int rows, double rowSpacing, double markerSize)
        {
            // Evenly spaced grid (the CCGRID command): expand the one-dimension
            // offsets into explicit ladders and share the one-place renderer.
            var xs = new List<double>();
            for (int i = 0; i < cols; i++) xs.Add(origin.X + i * colSpacing);
            var ys = new List<double>();
            for (int j = 0; j < rows; j++) ys.Add(origin.Y + j * rowSpacing);
            Draw(tr, db, xs, ys, markerSize);
        }

        /// <summary>
        /// Draws orthogonal grid lines at NON-UNIFORM offsets.
        /// </summary>
        public static void Draw(Transaction tr, Database db, IList<double> xsIn, IList<double> ysIn,
                double markerSize, double spanMinX = 0, double spanMinY = 0, double spanMaxX = 0, double spanMaxY = 0)
        {
            // Sorted copies: callers may pass offsets in any order, and the ends are read from the
            // first and last entries.
            var xs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(xsIn, v => v));
            var ys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(ysIn, v => v));
            // Nothing to draw, so the layer is not created either.
            if (xs.Count == 0 && ys.Count == 0) return;

            LayerStandards.EnsureLayer(tr, db, AxisLayer);

            // With no lines in one direction, the other direction's span comes from the span
            // arguments.
            double minX = xs.Count > 0 ? xs[0] : spanMinX;
            double maxX = xs.Count > 0 ? xs[xs.Count - 1] : spanMaxX;
            double minY = ys.Count > 0 ? ys[0] : spanMinY;
            double maxY = ys.Count > 0 ? ys[ys.Count - 1] : spanMaxY;

            double minLine = double.MaxValue;
            for (int i = 0; i + 1 < xs.Count; i++) minLine = Math.Min(minLine, xs[i + 1] - xs[i]);
            for (int j = 0; j + 1 < ys.Count; j++) minLine = Math.Min(minLine, ys[j + 1] - ys[j]);
            // A single line per direction, or duplicate offsets giving a 0 gap, fall back to 3000.
            if (minLine == double.MaxValue || minLine <= 0) minLine = 3000;   // fallback, model units
            // Linetype scale follows the tightest spacing, e.g. 3000 gives 200; never below 1.
            double ltScale = Math.Max(1.0, minLine / 15.0);

            double halfBubble = markerSize / 2.0;

            for (int i = 0; i < xs.Count; i++)
            {
                // Lines overrun the grid by one marker size each side, and the bubble sits on the
                // start end.
                var a = new Point3d(xs[i], minY - markerSize, 0);
                var b = new Point3d(xs[i], maxY + markerSize, 0);
                AddLine(tr, db, a, b, ltScale);
                AddBubble(tr, db, a, halfBubble,
                          (i + 1).ToString(), markerSize); // numeric labels for vertical column lines
            }

            for (int j = 0; j < ys.Count; j++)
            {
                var a = new Point3d(minX - markerSize, ys[j], 0);
                var b = new Point3d(maxX + markerSize, ys[j], 0);
                AddLine(tr, db, a, b, ltScale);
                AddBubble(tr, db, a, halfBubble,
                          GridLetter(j), markerSize); // alphabetical labels for horizontal row lines
            }
        }

        private static void AddLine(Transaction tr, Database db, Point3d a, Point3d b, double ltScale)
        {
            var line = new Line(a, b);
            line.SetDatabaseDefaults();
            line.Layer = AxisLayer;
            line.LinetypeScale = ltScale;
            Txn.AppendToModelSpace(tr, db, line);
        }

        private static void AddBubble(Transaction tr, Database db, Point3d center, double radius, string label, double markerSize)
        {
            var circle = new Circle(center, Vector3d.ZAxis, radius);
            circle.SetDatabaseDefaults();
            circle.Layer = AxisLayer;
            Txn.AppendToModelSpace(tr, db, circle);

            var text = new DBText();
            text.SetDatabaseDefaults();
            text.TextString = label;
            text.Height = markerSize * 0.35;
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            text.Position = center;
            text.AlignmentPoint = center;
            text.Layer = AxisLayer;
            Txn.AppendToModelSpace(tr, db, text);
        }

        /// <summary>Converts a 0-based index to a spreadsheet-style letter (A, B, ..., Z, AA...).</summary>
        public static string GridLetter(int index)
        {
            string s = string.Empty;
            // Bijective base 26: index 0 gives A, 25 gives Z, 26 gives AA, 27 gives AB.
            for (int n = index + 1; n > 0; n = (n - 1) / 26)
            {
                int rem = (n - 1) % 26;
                s = ((char)('A' + rem)) + s;
            }
            return s;
        }
    }
}

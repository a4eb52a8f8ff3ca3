using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// A catalogue component backed by a block definition: the block
    /// supplies the shape, the type supplies role, hint, layer,
    /// measured footprint and a quarter-turn rotation.
    /// </summary>
    public sealed class PresetBlockType : IComponentType, IObjectType
    {
        public string Family { get; }
        public string Key { get; }
        public string Display { get; }
        public string Role => Family;
        public PlacementHint Hint { get; }
        public bool IsPreset => true;
        public string FurnitureLayer { get; }
        public string BlockName { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public int RotDeg { get; set; }
        public Footprint RawFootprint { get; }

        /// <summary>
        /// The footprint as placed: width and depth swap when the
        /// block is turned by an odd number of quarter turns.
        /// </summary>
        public Footprint Footprint =>
            RotDeg % 180 != 0
                ? new Footprint(RawFootprint.Depth, RawFootprint.Width)
                : RawFootprint;

        public PresetBlockType(string role, string blockName,
            string display, Footprint fp, double offX, double offY,
            PlacementHint hint, string layer, int rotDeg = 0)
        {
            Family = role;
            BlockName = blockName;
            Key = blockName;
            Display = string.IsNullOrEmpty(display) ? blockName : display;
            RawFootprint = fp;
            OffsetX = offX;
            OffsetY = offY;
            Hint = hint;
            FurnitureLayer = layer;
            // Normalises to 0..359 even for negatives: -90 becomes 270 and 450 becomes 90.
            RotDeg = ((rotDeg % 360) + 360) % 360;
        }

        /// <summary>
        /// Traces the block's curves, centred on its offsets and
        /// rotated, into the pen; an outline when the block is
        /// missing from the drawing.
        /// </summary>
        public void PaintFrom(Transaction tr, Database db, ComponentPen pen)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId,
                OpenMode.ForRead);
            // A block deleted from the drawing still paints as an outline instead of failing.
            if (!bt.Has(BlockName))
            {
                pen.Outline();
                return;
            }
            var def = (BlockTableRecord)tr.GetObject(
                bt[BlockName], OpenMode.ForRead);
            double rad = RotDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            // Every curve, including straight lines, is sampled into 25 points; arcs and splines
            // become polylines.
            const int segments = 24;
            foreach (ObjectId id in def)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve))
                    continue;
                try
                {
                    var geCurve = curve.GetGeCurve();
                    var span = geCurve.GetInterval();
                    var pts = new (double, double)[segments + 1];
                    for (int k = 0; k <= segments; k++)
                    {
                        double param = span.LowerBound
                            + (span.UpperBound - span.LowerBound) * k / segments;
                        var pt = geCurve.EvaluatePoint(param);
                        // Points are shifted so the measured centre sits at the origin, then
                        // rotated about it.
                        double x = pt.X - OffsetX;
                        double y = pt.Y - OffsetY;
                        pts[k] = (x * cos - y * sin, x * sin + y * cos);
                    }
                    pen.Poly(false, pts);
                }
                catch { }
            }
        }

        /// <summary>
        /// Inserts the block on layer 0, rotated about its measured
        /// centre; an outline of the footprint when the block is
        /// missing from the drawing.
        /// </summary>
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord btr)
        {
            var db = btr.Database;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId,
                OpenMode.ForRead);
            if (!bt.Has(BlockName))
            {
                new AcadPen(tr, btr, Footprint).Outline();
                return;
            }
            double rad = RotDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            // The insertion point is the negated, rotated offset, so the block's measured centre
            // lands on the origin. With offset (100, 0) at 90°, it is (0, -100).
            var br = new BlockReference(
                new Point3d(-(OffsetX * cos - OffsetY * sin),
                    -(OffsetX * sin + OffsetY * cos), 0.0),
                bt[BlockName])
            {
                // The preset's layer is applied to the block itself, not to this reference.
                Layer = "0",
                Rotation = rad
            };
            btr.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
        }
    }
}

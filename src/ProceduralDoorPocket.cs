/*
 * Pocket door symbol. It draws the jambs, a short rectangle sized from the wall width, and a line
 * whose direction follows HingeB.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FentaLix
{
    /// <summary>Pocket door: panel shown half into the wall.</summary>
    public sealed class ProceduralDoorPocket : IObjectType
    {
        public string Family { get { return "door"; } }
        public string Key { get { return "pocket"; } }
        public string Display { get { return "Pocket"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);
            // The rectangle's band is 30% of the wall width, centred on zero from -off/2 to off/2.
            double off = p.WallWidth * 0.3;
            Sym.Rect(p, tr, ms, -p.Half, p.Half * 0.1, -off / 2, off / 2);             // half in wall
            // HingeB picks the side: true starts at +Half and runs outward by +Width, false starts
            // at -Half and runs by -Width; e.g. Half 450, Width 900 gives 450 to 1350.
            double lead = p.HingeB ? 1 : -1, at = p.HingeB ? p.Half : -p.Half;
            Sym.Line(p, tr, ms, p.At(at, 0), p.At(at + lead * p.Width, 0));            // panel outside
        }
    }
}

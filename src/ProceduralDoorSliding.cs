/*
 * Sliding door symbol. It draws the jambs, a track line from -Half to +Half, and two rectangles on
 * opposite sides of the track that overlap near the centre.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FentaLix
{
    /// <summary>Sliding door: two offset panels on a track.</summary>
    public sealed class ProceduralDoorSliding : IObjectType
    {
        public string Family { get { return "door"; } }
        public string Key { get { return "sliding"; } }
        public string Display { get { return "Sliding"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);
            // Each panel's band is 30% of the wall width. Panel A runs from 0 to off and panel B
            // from -off to 0, so they sit on opposite sides.
            double off = p.WallWidth * 0.3;
            Sym.Line(p, tr, ms, p.At(-p.Half, 0), p.At(p.Half, 0));                    // track
            // Panels extend 5% of the width past centre; with Width 900 and Half 450 they overlap
            // between -45 and 45.
            Sym.Rect(p, tr, ms, -p.Half, p.Width * 0.05, 0, off);                      // panel A
            Sym.Rect(p, tr, ms, -p.Width * 0.05, p.Half, -off, 0);                     // panel B
        }
    }
}

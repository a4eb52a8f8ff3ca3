using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FentaLix
{
    /// <summary>Double-swing pair: two half-width leaves each meeting mid-opening.</summary>
    public sealed class ProceduralDoorDouble : IObjectType
    {
        public string Family { get { return "door"; } }
        public string Key { get { return "double-swing"; } }
        public string Display { get { return "Double swing"; } }

        // The pair closes in the middle: hinges are the two jambs.
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            // Both leaves hinge on the outer jambs and close on the centre; each gets half the
            // width, so a 900 opening draws two 450 leaves.
            Sym.Jambs(p, tr, ms);
            double half = p.Width / 2.0;
            Sym.Leaf(p, tr, ms, p.JambA, p.Center, half);
            Sym.Leaf(p, tr, ms, p.JambB, p.Center, half);
        }
    }
}

/*
 * Single-swing door: the jambs plus one leaf drawn from the hinge to the free jamb, with the full
 * opening width as its size.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FentaLix
{
    /// <summary>Single-swing leaf.</summary>
    public sealed class ProceduralDoorSingle : IObjectType
    {
        public string Family { get { return "door"; } }
        public string Key { get { return "single-swing"; } }
        public string Display { get { return "Single swing"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);
            Sym.Leaf(p, tr, ms, p.Hinge, p.FreeJamb, p.Width);
        }
    }
}

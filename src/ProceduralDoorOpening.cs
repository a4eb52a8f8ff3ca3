/*
 * Door type that draws only the jambs, with no leaf or panel, so the opening shows as a plain
 * framed hole in the wall.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FentaLix
{
    /// <summary>Opening: a plain hole with the frame only.</summary>
    public sealed class ProceduralDoorOpening : IObjectType
    {
        public string Family { get { return "door"; } }
        public string Key { get { return "opening"; } }
        public string Display { get { return "Opening (hole only)"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);   // frame only — no leaf
        }
    }
}

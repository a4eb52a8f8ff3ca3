using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>One line work of tread plan, for the picture.</summary>
    public struct StairSeg
    {
        public Point3d A, B;
        public bool Rail;
        /// <summary>
        /// Rail defaults to false, so a segment is plain tread line unless marked.
        /// </summary>
        public StairSeg(Point3d a, Point3d b, bool rail = false) { A = a; B = b; Rail = rail; }
    }
}

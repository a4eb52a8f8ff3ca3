// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.GraphicsInterface): nothing is drawn; transient
// graphics are kept as a list so callers can add, find and erase them.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : Runtime.RXObject
    {
        public virtual ObjectId Id => ObjectId.Null;
    }

    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }

    public class TransientManager : Runtime.RXObject
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        readonly List<Drawable> shown = new List<Drawable>();
        /// <summary>What is on screen now (the stand-in draws nothing; this is the list).</summary>
        public IReadOnlyList<Drawable> Transients => shown;
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, DatabaseServices.IntegerCollection viewportNumbers)
        {
            if (drawable == null || shown.Contains(drawable)) return false;
            shown.Add(drawable); return true;
        }
        public bool EraseTransient(Drawable drawable, DatabaseServices.IntegerCollection viewportNumbers) => shown.Remove(drawable);
        public void UpdateTransient(Drawable drawable, DatabaseServices.IntegerCollection viewportNumbers) { }
    }

    public abstract class Geometry : Runtime.RXObject
    {
        public virtual bool WorldLine(Point3d startPoint, Point3d endPoint) => true;
        public virtual bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) => true;
    }
    public abstract class WorldGeometry : Geometry { }
    public abstract class WorldDraw : Runtime.RXObject
    {
        public abstract WorldGeometry Geometry { get; }
    }
}

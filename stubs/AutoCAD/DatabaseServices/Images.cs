// Stand-in for AutoCAD's raster images (AcDbRasterImageDef / AcDbRasterImage): the definition keeps the
// file and its pixel size, read with System.Drawing; the image entity is its placement rectangle. Nothing is drawn.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RasterImageDef : DBObject
    {
        const string DictName = "ACAD_IMAGE_DICT";
        string file = "";
        double width, height;
        bool loaded;

        public string SourceFileName { get => file; set { file = value ?? ""; loaded = false; } }
        public bool IsLoaded => loaded;
        /// <summary>Width and height in pixels, once loaded.</summary>
        public Vector2d Size => new Vector2d(width, height);

        public void Load()
        {
            try { using (var im = System.Drawing.Image.FromFile(file)) { width = im.Width; height = im.Height; } }
            catch (System.Exception ex) { throw new Runtime.Exception(ErrorStatus.FileNotFound, "cannot load image " + file + ": " + ex.Message); }
            loaded = true;
        }

        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            return nod.Contains(DictName) ? nod.GetAt(DictName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database db)
        {
            var id = GetImageDictionary(db);
            if (!id.IsNull) return id;
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            return nod.SetAt(DictName, new DBDictionary());
        }
    }

    public class RasterImage : Entity
    {
        ObjectId def;
        Point3d origin;
        Vector3d u = Vector3d.XAxis, v = Vector3d.YAxis;
        bool show = true;

        public ObjectId ImageDefId { get => def; set => def = value; }
        public bool ShowImage { get => show; set => show = value; }
        public CoordinateSystem3d Orientation
        {
            get => new CoordinateSystem3d(origin, u, v);
            set { origin = value.Origin; u = value.Xaxis; v = value.Yaxis; }
        }

        /// <summary>
        /// Calling this has no effect in this stub, whereas AutoCAD uses it to turn on the reactors
        /// that link image entities to their image definitions.
        /// </summary>
        public static void EnableReactors(bool enable) { }
        public void AssociateRasterDef(RasterImageDef imageDef) { def = imageDef.ObjectId; }

        internal override IEnumerable<Point3d> ExtentPoints() => new[] { origin, origin + u, origin + v, origin + u + v };
        public override void TransformBy(Matrix3d m)
        {
            var o = origin.TransformBy(m);
            u = (origin + u).TransformBy(m) - o; v = (origin + v).TransformBy(m) - o; origin = o;
        }
    }
}

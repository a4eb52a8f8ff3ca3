using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Plain drafting annotation: aligned dimensions on A-DIMS in whole millimetres, and
    /// leader-and-text tags on A-ANNO. Sizes are paper millimetres times the annotation scale,
    /// so they print the same at every scale.
    /// </summary>
    public static class Annotation
    {
        /// <summary>Text and arrow size on paper, in millimetres.</summary>
        private const double PaperText = 2.5;

        /// <summary>
        /// The drawing's dimension variables for the drafting standard: scaled to the annotation
        /// scale, whole millimetres, text above the dimension line.
        /// </summary>
        public static void ApplyDimVars(Database db)
        {
            db.Dimscale = Config.AnnotationScale;
            db.Dimtxt = PaperText;
            db.Dimasz = PaperText;
            db.Dimdec = 0;
            db.Dimtad = 1;
        }

        /// <summary>One aligned dimension from p1 to p2, its dimension line through loc.</summary>
        public static void AddAligned(Transaction tr, Database db, Point3d p1, Point3d p2, Point3d loc)
        {
            LayerStandards.EnsureLayer(tr, db, "A-DIMS");
            // "" lets the dimension show its own measurement.
            var dim = new AlignedDimension(p1, p2, loc, "", db.Dimstyle) { Layer = "A-DIMS" };
            // A dimension made through the API takes its style's values, not the drawing's
            // current variables, so they are carried onto it as overrides.
            dim.Dimscale = db.Dimscale;
            dim.Dimtxt = db.Dimtxt;
            dim.Dimasz = db.Dimasz;
            dim.Dimdec = db.Dimdec;
            dim.Dimtad = db.Dimtad;
            Txn.AppendToModelSpace(tr, db, dim);
        }

        /// <summary>A leader from pt (the arrow) to land, with the text beside the landing.</summary>
        public static void AddTag(Transaction tr, Database db, Point3d pt, Point3d land, string text)
        {
            LayerStandards.EnsureLayer(tr, db, "A-ANNO");
            double h = PaperText * Config.AnnotationScale;
            // The text reads away from the arrow: right of a landing right of the point, else left.
            bool right = land.X >= pt.X;
            var label = new MText
            {
                Contents = text,
                TextHeight = h,
                Location = land + new Vector3d(right ? h / 2 : -h / 2 - text.Length * h * 0.6, h / 2, 0),
                Layer = "A-ANNO",
            };
            ObjectId labelId = Txn.AppendToModelSpace(tr, db, label);
            var leader = new Leader { Layer = "A-ANNO", HasArrowHead = true };
            leader.AppendVertex(pt);
            leader.AppendVertex(land);
            Txn.AppendToModelSpace(tr, db, leader);
            // The annotation can only be tied once both are in the drawing.
            leader.Annotation = labelId;
            leader.EvaluateLeader();
        }
    }
}

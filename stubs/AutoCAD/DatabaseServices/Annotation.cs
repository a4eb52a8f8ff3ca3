// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): tables, leaders, the dimension
// variables of the drawing and of a dimension, and paper-space layouts made through the LayoutManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A grid of text cells whose top-left corner is at Position; rows run downwards.</summary>
    public class Table : BlockReference
    {
        internal int rows, cols;
        internal List<string> texts = new List<string>();        // row by row
        internal List<double> textHeights = new List<double>();  // 0: the table style's
        internal List<double> rowHeights = new List<double>();
        internal List<double> colWidths = new List<double>();
        ObjectId tableStyle;

        public Table() : base(Point3d.Origin, ObjectId.Null) { }

        public ObjectId TableStyle { get => tableStyle; set => tableStyle = value; }

        /// <summary>Resizes the grid; cells that still fit keep their contents.</summary>
        public void SetSize(int numRows, int numColumns)
        {
            if (numRows < 1 || numColumns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "a table needs a row and a column");
            var t = new List<string>(); var h = new List<double>();
            for (int r = 0; r < numRows; r++)
                for (int c = 0; c < numColumns; c++)
                {
                    bool kept = r < rows && c < cols;
                    t.Add(kept ? texts[r * cols + c] : "");
                    h.Add(kept ? textHeights[r * cols + c] : 0);
                }
            double rh = rowHeights.Count > 0 ? rowHeights.Last() : 10, cw = colWidths.Count > 0 ? colWidths.Last() : 40;
            rowHeights = Enumerable.Range(0, numRows).Select(r => r < rowHeights.Count ? rowHeights[r] : rh).ToList();
            colWidths = Enumerable.Range(0, numColumns).Select(c => c < colWidths.Count ? colWidths[c] : cw).ToList();
            texts = t; textHeights = h; rows = numRows; cols = numColumns;
        }

        public void SetRowHeight(double height) { for (int i = 0; i < rowHeights.Count; i++) rowHeights[i] = height; }
        public void SetColumnWidth(double width) { for (int i = 0; i < colWidths.Count; i++) colWidths[i] = width; }
        public CellRange Cells => new CellRange(this, 0, 0, rows - 1, cols - 1);
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public double Width => colWidths.Sum();
        public double Height => rowHeights.Sum();
        /// <summary>
        /// Empty in this stub. AutoCAD's GenerateLayout rebuilds the table's layout and graphics,
        /// but here Width and Height are just the sums of the stored row heights and column widths.
        /// </summary>
        public void GenerateLayout() { }

        internal int Index(int row, int column)
        {
            if (row < 0 || row >= rows || column < 0 || column >= cols) throw new Runtime.Exception(ErrorStatus.InvalidInput, "cell out of range");
            return row * cols + column;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position, Position + new Vector3d(Width, -Height, 0) };
    }

    public class CellRange
    {
        internal readonly Table table; internal readonly int top, left, bottom, right;
        internal CellRange(Table table, int top, int left, int bottom, int right) { this.table = table; this.top = top; this.left = left; this.bottom = bottom; this.right = right; }
        public Cell this[int row, int column] { get { table.Index(row, column); return new Cell(table, row, column); } }
        public int TopRow => top;
        public int LeftColumn => left;
        /// <summary>The text height of the cells; null when they differ.</summary>
        public double? TextHeight
        {
            get
            {
                var hs = Each().Select(i => table.textHeights[i]).Distinct().ToList();
                return hs.Count == 1 ? hs[0] : (double?)null;
            }
            set { foreach (int i in Each()) table.textHeights[i] = value ?? 0; }
        }
        internal IEnumerable<int> Each()
        {
            for (int r = top; r <= bottom; r++)
                for (int c = left; c <= right; c++) yield return table.Index(r, c);
        }
    }

    public sealed class Cell : CellRange
    {
        internal Cell(Table table, int row, int column) : base(table, row, column, row, column) { }
        public string TextString { get => table.texts[table.Index(top, left)]; set => table.texts[table.Index(top, left)] = value ?? ""; }
    }

    public sealed class Row
    {
        readonly Table t; readonly int i;
        internal Row(Table t, int i) { this.t = t; this.i = i; }
        public double Height { get => t.rowHeights[i]; set => t.rowHeights[i] = value; }
    }

    public sealed class Column
    {
        readonly Table t; readonly int i;
        internal Column(Table t, int i) { this.t = t; this.i = i; }
        public double Width { get => t.colWidths[i]; set => t.colWidths[i] = value; }
    }

    public sealed class RowsCollection
    {
        readonly Table t;
        internal RowsCollection(Table t) { this.t = t; }
        public int Count => t.rows;
        public Row this[int index] { get { t.Index(index, 0); return new Row(t, index); } }
    }

    public sealed class ColumnsCollection
    {
        readonly Table t;
        internal ColumnsCollection(Table t) { this.t = t; }
        public int Count => t.cols;
        public Column this[int index] { get { t.Index(0, index); return new Column(t, index); } }
    }

    /// <summary>A leader line through its vertices; the first one carries the arrowhead, the annotation sits at the last.</summary>
    public class Leader : Curve
    {
        internal List<Point3d> verts = new List<Point3d>();
        bool arrow = true; ObjectId annotation;
        public int NumVertices => verts.Count;
        public bool AppendVertex(Point3d pt) { verts.Add(pt); return true; }
        public Point3d VertexAt(int index) => verts[index];
        public bool HasArrowHead { get => arrow; set => arrow = value; }
        public ObjectId Annotation { get => annotation; set => annotation = value; }
        /// <summary>
        /// Empty in this stub. AutoCAD's EvaluateLeader updates the leader's geometry against its
        /// annotation, but here the vertices stay exactly as appended.
        /// </summary>
        public void EvaluateLeader() { }
        public override double EndParam => Math.Max(0, verts.Count - 1);
        public override Point3d GetPointAtParameter(double value)
        {
            if (verts.Count == 0) return Point3d.Origin;
            int i = Math.Max(0, Math.Min(verts.Count - 2, (int)Math.Floor(value)));
            if (verts.Count == 1) return verts[0];
            return verts[i] + (verts[i + 1] - verts[i]) * (value - i);
        }
        internal override List<Point3d> Sample() => new List<Point3d>(verts);
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].TransformBy(m); }
    }

    /// <summary>The dimension variables a dimension overrides its style with.</summary>
    public abstract partial class Dimension
    {
        /// <summary>
        /// These are fixed starting values in this stub. An AutoCAD dimension takes them from its
        /// dimension style or the drawing's dimension variables instead.
        /// </summary>
        double dimscale = 1, dimtxt = 2.5, dimasz = 2.5; int dimdec = 2, dimtad = 1;
        public double Dimscale { get => dimscale; set => dimscale = value; }
        public double Dimtxt { get => dimtxt; set => dimtxt = value; }
        public double Dimasz { get => dimasz; set => dimasz = value; }
        public int Dimdec { get => dimdec; set => dimdec = value; }
        public int Dimtad { get => dimtad; set => dimtad = value; }
    }

    /// <summary>The drawing's current dimension variables (header variables, read as system variables too),
    /// with AutoCAD's metric defaults.</summary>
    public sealed partial class Database
    {
        T Var<T>(string name, T def) => Vars.TryGetValue(name, out var v) ? (T)Convert.ChangeType(v, typeof(T)) : def;
        public double Dimscale { get => Var("DIMSCALE", 1.0); set => Vars["DIMSCALE"] = value; }
        public double Dimtxt { get => Var("DIMTXT", 2.5); set => Vars["DIMTXT"] = value; }
        public double Dimasz { get => Var("DIMASZ", 2.5); set => Vars["DIMASZ"] = value; }
        public int Dimdec { get => Var("DIMDEC", 2); set => Vars["DIMDEC"] = value; }
        public int Dimtad { get => Var("DIMTAD", 1); set => Vars["DIMTAD"] = value; }
    }

    /// <summary>Paper-space layouts of the working database.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase, "no working database");
        static DBDictionary Layouts(Database db) => (DBDictionary)db.LayoutDictionaryId.Target;

        public bool LayoutExists(string name) => Layouts(Db).Contains(name);

        /// <summary>A new layout with its own paper-space block; returns the layout's id.</summary>
        public ObjectId CreateLayout(string newLayoutName)
        {
            var db = Db; var dict = Layouts(db);
            if (string.IsNullOrWhiteSpace(newLayoutName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "layout name is empty");
            if (dict.Contains(newLayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "layout exists: " + newLayoutName);
            var bt = (BlockTable)db.BlockTableId.Target;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
            bt.Add(btr);
            var layout = new Layout { LayoutName = newLayoutName, TabOrder = dict.Count };
            layout.blockTableRecordId = btr.ObjectId;
            btr.layoutId = dict.SetAt(newLayoutName, layout);
            return btr.layoutId;
        }

        public void RenameLayout(string oldName, string newName)
        {
            var dict = Layouts(Db);
            if (!dict.Contains(oldName)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no layout " + oldName);
            if (dict.Contains(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "layout exists: " + newName);
            var layout = (Layout)dict.GetAt(oldName).Target;
            dict.Remove(oldName);
            layout.LayoutName = newName;
            dict.SetAt(newName, layout);
        }
    }
}

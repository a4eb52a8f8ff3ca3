// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): plain vector math, only what FentaLix calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public bool Equals(Point2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point2d Convert2d() => new Point2d(X, Y);
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>An origin and two axes (their lengths count: an image's width and height).</summary>
    public struct CoordinateSystem3d
    {
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public Vector3d GetNormal()
        {
            double l = Length;
            if (l == 0) throw new ArgumentException("zero-length vector");
            return new Vector3d(X / l, Y / l, Z / l);
        }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v)
        {
            double d = Length * v.Length;
            if (d == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        /// <summary>Rotation about an axis through the origin (Rodrigues' formula).</summary>
        public Vector3d RotateBy(double angle, Vector3d axis)
        {
            var k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return this * c + k.CrossProduct(this) * s + k * (k.DotProduct(this) * (1 - c));
        }
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator *(double f, Vector3d v) => v * f;
        public static Vector3d operator /(Vector3d v, double f) => new Vector3d(v.X / f, v.Y / f, v.Z / f);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double s) { X = Y = Z = s; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Affine transform: rotation/scale part (row-major 3x3) plus translation.</summary>
    public struct Matrix3d
    {
        /// <summary>
        /// Only the affine rows are kept. AutoCAD's Matrix3d is a full 4×4 matrix, so a projective
        /// last row cannot be held in this stub.
        /// </summary>
        readonly double[] m; // 12 values: r00 r01 r02 tx r10 r11 r12 ty r20 r21 r22 tz
        Matrix3d(double[] v) { m = v; }
        double[] V => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        public static Matrix3d Identity => new Matrix3d(null);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        public static Matrix3d Rotation(double a, Vector3d axis, Point3d center)
        {
            var x = Vector3d.XAxis.RotateBy(a, axis); var y = Vector3d.YAxis.RotateBy(a, axis); var z = Vector3d.ZAxis.RotateBy(a, axis);
            var r = new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0 });
            var c = r.Apply(center);
            return Displacement(center - c).PostMultiplyBy(r);
        }
        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s) });
        /// <summary>this * other: other applies first.</summary>
        public Matrix3d PostMultiplyBy(Matrix3d other)
        {
            var a = V; var b = other.V; var r = new double[12];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) r[i * 4 + j] = a[i * 4] * b[j] + a[i * 4 + 1] * b[4 + j] + a[i * 4 + 2] * b[8 + j];
                r[i * 4 + 3] = a[i * 4] * b[3] + a[i * 4 + 1] * b[7] + a[i * 4 + 2] * b[11] + a[i * 4 + 3];
            }
            return new Matrix3d(r);
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b) => a.PostMultiplyBy(b);
        /// <summary>The matrix that undoes this one (an affine 3×3 part and a translation).</summary>
        public Matrix3d Inverse()
        {
            var a = V;
            double det = a[0] * (a[5] * a[10] - a[6] * a[9]) - a[1] * (a[4] * a[10] - a[6] * a[8]) + a[2] * (a[4] * a[9] - a[5] * a[8]);
            var r = new double[12];
            r[0] = (a[5] * a[10] - a[6] * a[9]) / det; r[1] = (a[2] * a[9] - a[1] * a[10]) / det; r[2] = (a[1] * a[6] - a[2] * a[5]) / det;
            r[4] = (a[6] * a[8] - a[4] * a[10]) / det; r[5] = (a[0] * a[10] - a[2] * a[8]) / det; r[6] = (a[2] * a[4] - a[0] * a[6]) / det;
            r[8] = (a[4] * a[9] - a[5] * a[8]) / det; r[9] = (a[1] * a[8] - a[0] * a[9]) / det; r[10] = (a[0] * a[5] - a[1] * a[4]) / det;
            for (int i = 0; i < 3; i++) r[i * 4 + 3] = -(r[i * 4] * a[3] + r[i * 4 + 1] * a[7] + r[i * 4 + 2] * a[11]);
            return new Matrix3d(r);
        }
        internal Point3d Apply(Point3d p) { var a = V; return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3], a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7], a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]); }
        internal Vector3d ApplyVector(Vector3d p) { var a = V; return new Vector3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z, a[4] * p.X + a[5] * p.Y + a[6] * p.Z, a[8] * p.X + a[9] * p.Y + a[10] * p.Z); }
    }

    public sealed class Tolerance
    {
        public double EqualPoint { get; }
        public double EqualVector { get; }
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-10, 1e-10);
    }

    public class Interval
    {
        public double LowerBound { get; }
        public double UpperBound { get; }
        /// <summary>
        /// This stub drops the tolerance argument, whereas AutoCAD's Interval stores it with the
        /// bounds.
        /// </summary>
        public Interval(double lower, double upper, double tolerance) { LowerBound = lower; UpperBound = upper; }
    }

    public abstract class Entity3d : Autodesk.AutoCAD.Runtime.RXObject { }

    /// <summary>A parametric curve: points are evaluated over an interval.</summary>
    public abstract class Curve3d : Entity3d
    {
        public abstract Interval GetInterval();
        public abstract Point3d EvaluatePoint(double param);
    }

    /// <summary>A curve given by a point function over [lower, upper] (what Curve.GetGeCurve hands back).</summary>
    public sealed class ParametricCurve3d : Curve3d
    {
        readonly Func<double, Point3d> f; readonly double lo, hi;
        public ParametricCurve3d(Func<double, Point3d> f, double lower, double upper) { this.f = f; lo = lower; hi = upper; }
        public override Interval GetInterval() => new Interval(lo, hi, 0);
        public override Point3d EvaluatePoint(double param) => f(param);
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public class Point2dCollection : System.Collections.Generic.List<Point2d> { }
    public class Point3dCollection : System.Collections.Generic.List<Point3d> { }
    public class DoubleCollection : System.Collections.Generic.List<double> { }
}

/*
 * Supplies the 2-D vector and polygon routines the solver uses: vector arithmetic, winding and
 * centroid, point and segment tests, oriented rectangles, containment and convex overlap.
 * RectInside combines corner tests with strict segment crossings, and ConvexOverlap runs
 * separating-axis checks through Project in both directions. Each test uses its own small
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
	/// <summary>2D vector. Header-agnostic so it compiles without AutoCAD refs.</summary>
	public struct Vec2
	{
		public double X, Y;
		public Vec2(double x, double y) { X = x; Y = y; }

		public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Y + b.Y); }
		public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Y - b.Y); }
		public static Vec2 operator *(Vec2 a, double s) { return new Vec2(a.X * s, a.Y * s); }
		public double Dot(Vec2 b) { return X * b.X + Y * b.Y; }
		public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
		/// <summary>Left-hand perpendicular.</summary>
		public Vec2 Perp { get { return new Vec2(-Y, X); } }
		/// <summary>
		/// Vectors shorter than 1e-9 give zero instead of dividing by near zero, so repeated points
		/// yield a zero direction.
		/// </summary>
		public Vec2 Unit { get { double l = Length; return l < 1e-9 ? new Vec2(0, 0) : new Vec2(X / l, Y / l); } }
		public double Angle { get { return Math.Atan2(Y, X); } }

		/// <summary>
		/// Counter-clockwise by a radians.
		/// </summary>
		public Vec2 Rotate(double a)
		{
			double c = Math.Cos(a), s = Math.Sin(a);
			return new Vec2(X * c - Y * s, X * s + Y * c);
		}
	}

	/// <summary>Pure 2‑D geometry in CAD coordinates. No AutoCAD dependencies.</summary>
	public static class Geo2
	{
		/// <summary>Signed area, positive for counter-clockwise.</summary>
		public static double SignedArea(IList<Vec2> p)
		{
			// Shoelace sum: the square (0,0),(2,0),(2,2),(0,2) gives 4.
			double s = 0;
			for (int i = 0; i < p.Count; i++)
			{
				var a = p[i]; var b = p[(i + 1) % p.Count];
				s += a.X * b.Y - b.X * a.Y;
			}
			return s * 0.5;
		}

		public static List<Vec2> ToCcw(IList<Vec2> p)
		{
			var r = new List<Vec2>(p);
			// Zero area keeps the input order.
			if (SignedArea(r) < 0) r.Reverse();
			return r;
		}

		/// <summary>
		/// Area-weighted centre: the square above gives a = 8, cx = 24, area 4, centre (1,1).
		/// Near-zero area falls back to the vertex average.
		/// </summary>
		public static Vec2 Centroid(IList<Vec2> p)
		{
			double a = 0, cx = 0, cy = 0;
			for (int i = 0; i < p.Count; i++)
			{
				var q = p[i]; var r = p[(i + 1) % p.Count];
				double f = q.X * r.Y - r.X * q.Y;
				a += f; cx += (q.X + r.X) * f; cy += (q.Y + r.Y) * f;
			}
			if (Math.Abs(a) < 1e-6)
			{
				double x = 0, y = 0;
				foreach (var q in p) { x += q.X; y += q.Y; }
				return new Vec2(x / p.Count, y / p.Count);
			}
			a *= 0.5;
			return new Vec2(cx / (6 * a), cy / (6 * a));
		}

		public static void Bounds(IList<Vec2> p, out Vec2 min, out Vec2 max)
		{
			double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
			foreach (var q in p)
			{
				x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y);
				x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
			}
			min = new Vec2(x0, y0); max = new Vec2(x1, y1);
		}

		/// <summary>
		/// Even-odd ray cast toward +X; a point exactly on an edge may land either way, hence
		/// PointInOrOn.
		/// </summary>
		public static bool PointInPoly(IList<Vec2> p, Vec2 q)
		{
			bool inside = false;
			for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
			{
				if (((p[i].Y > q.Y) != (p[j].Y > q.Y)) &&
					q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
					inside = !inside;
			}
			return inside;
		}

		public static bool PointInOrOn(IList<Vec2> p, Vec2 q, double eps)
		{
			return PointInPoly(p, q) || DistanceToEdges(p, q) <= eps;
		}

		public static double DistanceToEdges(IList<Vec2> p, Vec2 q)
		{
			double d = double.MaxValue;
			for (int i = 0; i < p.Count; i++)
				d = Math.Min(d, PointToSegment(p[i], p[(i + 1) % p.Count], q));
			return d;
		}

		public static double PointToSegment(Vec2 a, Vec2 b, Vec2 q) { return SegDist(a, b, q); }

		/// <summary>
		/// Solves p0 + t·r = q0 + u·s; parallel or collinear segments report false, and endpoints
		/// count within 1e-9.
		/// </summary>
		public static bool SegIntersectPoint(Vec2 p0, Vec2 p1, Vec2 q0, Vec2 q1, out Vec2 ip)
		{
			ip = default(Vec2);
			var r = p1 - p0; var s = q1 - q0;
			double den = r.X * s.Y - r.Y * s.X;
			if (Math.Abs(den) < 1e-9) return false;
			var d = q0 - p0;
			double t = (d.X * s.Y - d.Y * s.X) / den;
			double u = (d.X * r.Y - d.Y * r.X) / den;
			if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
			ip = new Vec2(p0.X + r.X * t, p0.Y + r.Y * t);
			return true;
		}

		static double SegDist(Vec2 a, Vec2 b, Vec2 q)
		{
			double dx = b.X - a.X, dy = b.Y - a.Y;
			double len2 = dx * dx + dy * dy;
			// Projection of q clamped to the segment; a zero-length segment measures to a.
			double t = len2 < 1e-9 ? 0 : ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2;
			t = Math.Max(0, Math.Min(1, t));
			double mx = a.X + t * dx, my = a.Y + t * dy;
			return Math.Sqrt((q.X - mx) * (q.X - mx) + (q.Y - my) * (q.Y - my));
		}

		/// <summary>
		/// Strict products, so touching at an endpoint or running along the other segment is not a
		/// crossing.
		/// </summary>
		public static bool SegSegIntersect(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
		{
			double d1 = Cross(c, d, a), d2 = Cross(c, d, b);
			double d3 = Cross(a, b, c), d4 = Cross(a, b, d);
			return d1 * d2 < 0 && d3 * d4 < 0;
		}

		/// <summary>
		/// Positive when p lies left of the line a to b.
		/// </summary>
		static double Cross(Vec2 a, Vec2 b, Vec2 p)
		{
			return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
		}

		/// <summary>
		/// Corners run counter-clockwise, halfW along rot and halfD along its left perpendicular:
		/// rot 0, centre (0,0), halfW 2, halfD 1 gives (-2,-1),(2,-1),(2,1),(-2,1).
		/// </summary>
		public static Vec2[] Rect(Vec2 center, double halfW, double halfD, double rot)
		{
			var u = new Vec2(Math.Cos(rot), Math.Sin(rot));
			var v = u.Perp;
			return new[] {
				center - u * halfW - v * halfD,
				center + u * halfW - v * halfD,
				center + u * halfW + v * halfD,
				center - u * halfW + v * halfD
			};
		}

		/// <summary>
		/// Corners may sit up to 1.0 outside; the crossing check rejects a rectangle that straddles
		/// a reflex corner even when all four corners are inside, while an edge lying on a wall
		/// passes.
		/// </summary>
		public static bool RectInside(Vec2[] rect, IList<Vec2> poly)
		{
			foreach (var c in rect)
				if (!PointInOrOn(poly, c, 1.0)) return false;
			for (int i = 0; i < rect.Length; i++)
			{
				var a = rect[i]; var b = rect[(i + 1) % rect.Length];
				for (int j = 0; j < poly.Count; j++)
					if (SegSegIntersect(a, b, poly[j], poly[(j + 1) % poly.Count])) return false;
			}
			return true;
		}

		/// <summary>
		/// Projections that touch within 1e-6 on every axis count as overlap, so shapes sharing an
		/// edge collide.
		/// </summary>
		public static bool ConvexOverlap(IList<Vec2> a, IList<Vec2> b)
		{
			return !HasSeparatingAxis(a, b) && !HasSeparatingAxis(b, a);
		}

		static bool HasSeparatingAxis(IList<Vec2> a, IList<Vec2> b)
		{
			for (int i = 0; i < a.Count; i++)
			{
				// Normals are not normalised, so the 1e-6 margin scales with edge length;
				// degenerate edges are skipped.
				var n = a[(i + 1) % a.Count] - a[i];
				n = n.Perp;
				if (n.Length < 1e-9) continue;
				double amin, amax, bmin, bmax;
				Project(a, n, out amin, out amax);
				Project(b, n, out bmin, out bmax);
				if (amax < bmin - 1e-6 || bmax < amin - 1e-6) return true;
			}
			return false;
		}

		static void Project(IList<Vec2> poly, Vec2 axis, out double min, out double max)
		{
			min = double.MaxValue; max = double.MinValue;
			foreach (var q in poly)
			{
				double d = q.Dot(axis);
				min = Math.Min(min, d); max = Math.Max(max, d);
			}
		}
	}
}

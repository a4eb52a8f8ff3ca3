/*
 * Places furnishing rectangles inside a room outline, one item at a time in priority order. Solve
 * makes the boundary counter-clockwise and builds its edges. For each item it asks Candidates for
 * poses from the generator that matches the item's rule, and keeps a pose only if its rectangle
 * lies in the room and its inflated rectangle clears every obstacle so far. Each kept rectangle
 * joins the obstacle list, so earlier items block later ones. The latest Centered placement
 * becomes the anchor that Perimeter rings around, and the variant number reorders walls and stops
 * to vary the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
	/// <summary>
	/// One scheduled item: its footprint, the rule that generates its poses and how many copies to
	/// place; ties in Priority keep list order because OrderBy is stable.
	/// </summary>
	public sealed class SolveItem
	{
		public string Role;           // vanity, tub …
		public string TypeKey;
		public string Layer;
		public bool IsPreset;
		public PlacementRule Rule;
		/// <summary>
		/// Read only by the Centered rule, where Centered or WallMounted puts the item at the room
		/// centroid instead of against a wall.
		/// </summary>
		public PlacementHint Hint;
		public int Count = 1;          // 0, all
		public int Priority = 1;       // 0 first
		/// <summary>
		/// Widens the keep-out margin when above 75, and widens GridUnit and Perimeter spacing.
		/// </summary>
		public double Clearance;
		/// <summary>
		/// W runs along the rotation angle and D across it; an item with either not positive is
		/// passed over without a Skipped entry.
		/// </summary>
		public double W, D;
		public bool FaceInto;
	}

	public sealed class SolveRequest
	{
		/// <summary>
		/// May have either winding, since Solve works on a counter-clockwise copy.
		/// </summary>
		public List<Vec2> Boundary = new List<Vec2>();
		/// <summary>
		/// Tested by a separating-axis check, so each obstacle should be convex.
		/// </summary>
		public List<Vec2[]> Obstacles = new List<Vec2[]>();
		/// <summary>
		/// Read only for GridUnit items, where the larger of each gap and the item's Clearance
		/// applies.
		/// </summary>
		public double GridGapX;
		public double GridGapY;
		public List<SolveItem> Items = new List<SolveItem>();
		/// <summary>The room being furnished, whose items a re-furnish replaces.</summary>
		public RoomRecord Room;
	}

	public sealed class PlacedItem
	{
		public string Role, TypeKey, Layer;
		public bool IsPreset;
		public Vec2 Center;
		public double Rotation;
		public double W, D;
		// as a component record names them: the family is the role, the position the centre
		public string Family => Role;
		public Autodesk.AutoCAD.Geometry.Point3d Position => new Autodesk.AutoCAD.Geometry.Point3d(Center.X, Center.Y, 0);
		public bool Mirror;
		public string Tail = "";
	}

	public sealed class SolveResult
	{
		public readonly List<PlacedItem> Placed = new List<PlacedItem>();
		public readonly List<string> Skipped = new List<string>();
	}

	/// <summary>
	/// Puts scheduled furnishing into the enclosed space.
	/// </summary>
	public static class FurnishingSolver
	{
		/// <summary>
		/// DefaultGap is the least clearance around each new item and the least spacing added
		/// between grid cells; WallGap holds items 1 unit off walls.
		/// </summary>
		const double DefaultGap = 75.0;
		const double WallGap = 1.0;
		public const int VariantCount = 3;

		public static SolveResult Solve(SolveRequest req, int variant)
		{
			var result = new SolveResult();
			// Fewer than three points enclose no area, so the result stays empty.
			if (req.Boundary.Count < 3) return result;

			var poly = Geo2.ToCcw(req.Boundary);
			var edges = Edges(poly);
			// A copy, so appending placements leaves the request's list unchanged.
			var obstacles = new List<Vec2[]>(req.Obstacles);
			PlacedItem anchor = null;

			var ordered = req.Items.OrderBy(i => i.Priority).ToList();
			foreach (var item in ordered)
			{
				if (item.W <= 0 || item.D <= 0) continue;
				// Count 0 caps the fill at 500, while one placement is enough to keep it out of
				// Skipped.
				int want = item.Count == 0 ? 500 : item.Count;
				int got = 0;
				foreach (var pose in Candidates(item, poly, edges, variant, anchor, req.GridGapX, req.GridGapY))
				{
					// Generators yield lazily, so once the count is met the remaining poses are
					// never computed.
					if (got >= want) break;
					var center = pose.Item1;
					double rot = pose.Item2;

					var rect = Geo2.Rect(center, item.W / 2, item.D / 2, rot);
					if (!Geo2.RectInside(rect, poly)) continue;

					// Only the candidate is inflated; placed items are stored uninflated, so the
					// gap is at least DefaultGap, e.g. 75 even with Clearance 0. Counter-run units
					// are butted, and touching counts as overlap, so theirs shrinks by half a unit.
					double gap = item.Rule == PlacementRule.CounterRun ? -0.5 : Math.Max(item.Clearance, DefaultGap);
					var inflated = Geo2.Rect(center, item.W / 2 + gap, item.D / 2 + gap, rot);
					if (obstacles.Any(o => Geo2.ConvexOverlap(inflated, o))) continue;

					// The bare rectangle is stored, so each later candidate measures its own gap
					// from the real footprint.
					obstacles.Add(rect);
					var placed = new PlacedItem
					{
						Role = item.Role,
						TypeKey = item.TypeKey,
						Layer = item.Layer,
						IsPreset = item.IsPreset,
						Center = center,
						Rotation = rot,
						W = item.W,
						D = item.D
					};
					result.Placed.Add(placed);
					got++;
					// A later Centered item replaces the anchor, so Perimeter items ring the most
					// recently placed one.
					if (item.Rule == PlacementRule.Centered) anchor = placed;
				}
				int need = item.Count == 0 ? 1 : item.Count;
				// With Count 4 and 3 placed this adds "chair (3/4)"; with Count 0 or 1 and none
				// placed, just the role.
				if (got < need) result.Skipped.Add(item.Count > 1 ? item.Role + " (" + got + "/" + item.Count + ")" : item.Role);
			}
			return result;
		}

		/// <summary>
		/// Poses are not checked here; Solve filters out those outside the room or overlapping.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> Candidates(SolveItem item, List<Vec2> poly, List<Edge> edges,
			int variant, PlacedItem anchor, double gapX, double gapY)
		{
			switch (item.Rule)
			{
				case PlacementRule.AgainstWall:
					return AgainstWall(item, edges, variant);
				case PlacementRule.WallMounted:
					return WallMounted(item, edges, variant);
				case PlacementRule.Corner:
					return Corner(item, poly);
				case PlacementRule.Centered:
					return Centered(item, poly, edges);
				case PlacementRule.CounterRun:
					return CounterRun(item, edges, variant);
				case PlacementRule.GridUnit:
					return Grid(item, poly, Math.Max(gapX, item.Clearance), Math.Max(gapY, item.Clearance));
				case PlacementRule.Perimeter:
					return Perimeter(item, anchor, poly, edges, variant);
				default:
					return Grid(item, poly, item.Clearance, item.Clearance);
			}
		}

		/// <summary>
		/// On each wall longer than W, the centre sits W/2 past the stop along the wall and D/2 +
		/// WallGap along the normal, which faces inward on a counter-clockwise polygon.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> AgainstWall(SolveItem item, List<Edge> edges, int variant)
		{
			foreach (var e in OrderEdges(edges, variant))
			{
				if (e.Len < item.W) continue;
				double rot = e.Dir.Angle + Math.PI; // back to wall
				foreach (double t in SlideStops(e.Len, item.W, variant))
				{
					var p = e.A + e.Dir * (t + item.W / 2) + e.Normal * (item.D / 2 + WallGap);
					yield return Tuple.Create(p, rot);
				}
			}
		}

		/// <summary>
		/// One pose per wall, at its midpoint.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> WallMounted(SolveItem item, List<Edge> edges, int variant)
		{
			foreach (var e in OrderEdges(edges, variant))
			{
				if (e.Len < item.W) continue;
				var p = e.A + e.Dir * (e.Len / 2) + e.Normal * (item.D / 2 + WallGap);
				yield return Tuple.Create(p, e.Dir.Angle + Math.PI);
			}
		}

		/// <summary>
		/// Butts floor(Len/W) units from each wall's start: a 2500 wall with 600 units gives
		/// centres at 300, 900, 1500 and 2100 along it.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> CounterRun(SolveItem item, List<Edge> edges, int variant)
		{
			foreach (var e in OrderEdges(edges, variant))
			{
				int n = (int)Math.Floor(e.Len / item.W);
				double rot = e.Dir.Angle + Math.PI;
				for (int i = 0; i < n; i++)
				{
					double t = i * item.W;
					var p = e.A + e.Dir * (t + item.W / 2) + e.Normal * (item.D / 2 + WallGap);
					yield return Tuple.Create(p, rot);
				}
			}
		}

		/// <summary>
		/// One pose per convex vertex, with W along the outgoing edge and D along the incoming one.
		/// At vertex (0,0) of a counter-clockwise square, prev is (0,1), next is (1,0), cross is 1,
		/// and a 600 by 400 item lands at (301, 201); reflex and straight vertices are skipped.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> Corner(SolveItem item, List<Vec2> poly)
		{
			int n = poly.Count;
			for (int i = 0; i < n; i++)
			{
				var v = poly[i];
				var prev = (poly[(i - 1 + n) % n] - v).Unit;
				var next = (poly[(i + 1) % n] - v).Unit;
				// Interior angle convex if cross(prev,next) > 0 in CCW polygon
				double cross = next.X * prev.Y - next.Y * prev.X;
				if (cross <= 0) continue;
				var p = v + next * (item.W / 2 + WallGap) + prev * (item.D / 2 + WallGap);
				yield return Tuple.Create(p, next.Angle + Math.PI);
			}
		}

		static IEnumerable<Tuple<Vec2, double>> Centered(SolveItem item, List<Vec2> poly, List<Edge> edges)
		{
			if (item.Hint == PlacementHint.Centered || item.Hint == PlacementHint.WallMounted)
			{
				// Room centroid, aligned with the longest wall, then turned a quarter.
				var ctr = Geo2.Centroid(poly);
				var longest = edges.OrderByDescending(e => e.Len).First();
				double pa = longest.Dir.Angle;
				yield return Tuple.Create(ctr, pa);
				yield return Tuple.Create(ctr, pa + Math.PI / 2);
				yield break;
			}
			// Along the longest wall, against it.
			foreach (var e in edges.OrderByDescending(e => e.Len))
			{
				if (e.Len < item.W) continue;
				var p = e.A + e.Dir * (e.Len / 2) + e.Normal * (item.D / 2 + WallGap);
				yield return Tuple.Create(p, e.Dir.Angle + Math.PI);
			}
		}

		/// <summary>
		/// Walks the bounding box row by row at rotation 0, and Solve drops cells outside the room.
		/// With W 600 and no gap the step is 676; a neighbour still clears the 75 inflation because
		/// 375 + 300 = 675.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> Grid(SolveItem item, List<Vec2> poly, double gapX, double gapY)
		{
			Vec2 min, max;
			Geo2.Bounds(poly, out min, out max);
			double sx = item.W + Math.Max(gapX, DefaultGap) + WallGap;
			double sy = item.D + Math.Max(gapY, DefaultGap) + WallGap;
			for (double y = min.Y + item.D / 2; y <= max.Y - item.D / 2 + 1e-6; y += sy)
				for (double x = min.X + item.W / 2; x <= max.X - item.W / 2 + 1e-6; x += sx)
					yield return Tuple.Create(new Vec2(x, y), 0.0);
		}

		/// <summary>
		/// Ring around <paramref name="anchor"/>. If anchor is null (e.g. chairs listed
		/// before any table/desk), samples the room grid instead. The solver only
		/// passes an anchor placed by an earlier-priority Centered item, so its
		/// priority must be lower (earlier) than every Perimeter item that depends on it.
		/// </summary>
		static IEnumerable<Tuple<Vec2, double>> Perimeter(SolveItem item, PlacedItem anchor, List<Vec2> poly,
			List<Edge> edges, int variant)
		{
			if (anchor == null)
			{
				// No anchor yet; fall back to a grid so the items are not silently skipped.
				foreach (var p in Grid(item, poly, item.Clearance, item.Clearance)) yield return p;
				yield break;
			}
			// Half the item's depth is added so its centre clears the ring: a 1200 by 800 anchor
			// with 500-deep items gives half-extents 970 and 770.
			double gap = Math.Max(item.Clearance, 120.0);
			double hx = anchor.W / 2 + gap + item.D / 2;
			double hy = anchor.D / 2 + gap + item.D / 2;
			// Only n poses are offered, so a rejected pose leaves the item short; Count 0 offers
			// one.
			int n = Math.Max(item.Count, 1);
			foreach (var p in SamplePerimeter(anchor.Center, hx, hy, anchor.Rotation, n, variant))
			{
				double toward = (anchor.Center - p).Angle;
				// The quarter turn lays W across the line to the anchor and D along it.
				yield return Tuple.Create(p, toward + Math.PI / 2);
			}
		}

		/// <summary>
		/// Dir is the unit direction from A to B, and Normal is its left perpendicular, which faces
		/// the interior of a counter-clockwise polygon.
		/// </summary>
		struct Edge
		{
			public Vec2 A, B, Dir, Normal;
			public double Len;
		}

		static List<Edge> Edges(List<Vec2> poly)
		{
			var list = new List<Edge>();
			for (int i = 0; i < poly.Count; i++)
			{
				var a = poly[i]; var b = poly[(i + 1) % poly.Count];
				var d = (b - a).Unit;
				list.Add(new Edge { A = a, B = b, Dir = d, Normal = d.Perp, Len = (b - a).Length });
			}
			return list;
		}

		/// <summary>
		/// Longest first, then rotated by variant: with four walls, variant 1 starts at the second
		/// longest and puts the longest last, and variant 4 matches 0.
		/// </summary>
		static IEnumerable<Edge> OrderEdges(List<Edge> edges, int variant)
		{
			var ring = edges.OrderByDescending(e => e.Len).ToList();
			if (ring.Count == 0) return ring;
			int rot = variant % ring.Count;
			return ring.Skip(rot).Concat(ring.Take(rot));
		}

		/// <summary>
		/// Offsets of the item's near end from the wall start. For len 3000 and w 800, room is
		/// 2200: the centre 1100 comes first, then steps of 400 give 0 to 2000 plus 2200, walked
		/// from the far end on odd variants.
		/// </summary>
		static IEnumerable<double> SlideStops(double len, double w, int variant)
		{
			double room = len - w;
			if (room < 0) yield break;
			yield return room / 2; // always wall centre
			// Spaced stops along the wall: half the item width, at least 200.
			double step = Math.Max(w * 0.5, 200.0);
			var stops = new List<double>();
			for (double t = 0; t <= room + 1e-6; t += step) stops.Add(t);
			// Adds the far end when stepping skips it, so a placement flush with the wall's end is
			// tried.
			if (stops.Count == 0 || stops[stops.Count - 1] < room - 1e-6) stops.Add(room);
			if (variant % 2 == 1) stops.Reverse();
			foreach (var t in stops) yield return t;
		}

		/// <summary>
		/// Spaces n points evenly by arc length around the Geo2.Rect corners, starting at the first
		/// corner, or half a spacing later on odd variants. For half-extents 970 by 770 the
		/// perimeter is 6960, so four points are 1740 apart.
		/// </summary>
		static IEnumerable<Vec2> SamplePerimeter(Vec2 center, double hx, double hy, double rot, int n, int variant)
		{
			var corners = Geo2.Rect(center, hx, hy, rot);
			var seg = new double[4];
			double total = 0;
			for (int i = 0; i < 4; i++) { seg[i] = (corners[(i + 1) % 4] - corners[i]).Length; total += seg[i]; }
			double offset = variant % 2 == 1 ? total / (2 * n) : 0;
			for (int k = 0; k < n; k++)
			{
				double d = (offset + total * k / n) % total;
				for (int i = 0; i < 4; i++)
				{
					// The i == 3 case keeps a distance that rounding leaves just past the last
					// side.
					if (d <= seg[i] || i == 3)
					{
						double t = seg[i] < 1e-9 ? 0 : d / seg[i];
						yield return corners[i] + (corners[(i + 1) % 4] - corners[i]) * t;
						break;
					}
					d -= seg[i];
				}
			}
		}
	}
}

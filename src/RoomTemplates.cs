/*
 * Holds a room type's furnishing template, its ordered items and room-wide settings such as grid
 * gaps, with ToString summarising each item on one line.
 */
using System.Collections.Generic;

namespace FentaLix
{
	public sealed class TemplateItem
	{
		public string Role;
		public int Priority = 1;       // lower first
		public PlacementRule Rule;
		public int Count = 1;          // 0, all
		public double Clearance;
		public bool FaceInto;
		public bool TileHatch;
		public bool PresetOnly;
		public string[] Covers = new string[0];

		/// <summary>
		/// Priority 2, role chair, Perimeter, Count 4 and FaceInto give "P2", the role padded to
		/// 16, then "Perimeter  (×4, face-in)"; Clearance prints rounded to whole units.
		/// </summary>
		public override string ToString()
		{
			var parts = new List<string>();
			if (Count == 0) parts.Add("fill"); else if (Count > 1) parts.Add("×" + Count);
			if (Clearance > 0) parts.Add("clear " + Clearance.ToString("0"));
			if (FaceInto) parts.Add("face-in");
			if (TileHatch) parts.Add("tile");
			if (PresetOnly) parts.Add("preset-only");
			string tail = parts.Count > 0 ? "  (" + string.Join(", ", parts.ToArray()) + ")" : "";
			return string.Format("P{0}  {1,-16} {2}{3}", Priority, Role, Rule, tail);
		}
	}

	public sealed class FurnishingTemplate
	{
		public string RoomType;
		public FurnishStrategy Strategy;
		public bool FloorTileHatch;
		public double GridGapX;
		public double GridGapY;
		public List<TemplateItem> Items = new List<TemplateItem>();
		public string Note = "";
	}
}

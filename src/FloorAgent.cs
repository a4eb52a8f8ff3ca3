/*
 * Holds the data read from one storey of a drawing and turns it into a plain-text report. Small
 * record classes describe columns, openings, rooms, stairs, fixtures, structural members, views,
 * tagged leftovers and untagged lines, and a target gives the source file and level. FloorModel
 * gathers these in lists, and Summary writes them out as a bounded report. The report adds a
 * section only for lists that have entries and shifts view placements into host coordinates. The
 * finished text is cut to a maximum number of lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Web.WebView2.WinForms;

namespace FentaLix
{
    // ---- the model: what the selected storey IS, structured --------------
    public sealed class ColumnInfo
    {
        public Guid Id; public double A, B; public string Shape = ""; public Point3d Center;
        public string Handle = "";
    }

    public sealed class OpeningInfo
    {
        public Guid Id; public double Width; public string Family = ""; public string TypeKey = ""; public Point3d Center;
        public Guid WallId; // the wall containing the opening
    }

    public sealed class RoomInfo
    {
        public Guid Id; public string Name = ""; public string Type = ""; public double AreaM2; public Point3d Centroid;
        public int Doors;
        public List<Point3d> Boundary = new List<Point3d>();
    }

    public sealed class StairInfo
    {
        public Guid Id; public double Width, Height; public int Risers; public double Riser, Going;
        public int Flights; public Point3d Centroid; public string TypeKey = "";
        public List<Point3d> Path = new List<Point3d>(); // the stair corner path
        /// <summary>
        /// Defaults to the X axis, so a stair whose direction is never set reports (1,0) as its run
        /// direction.
        /// </summary>
        public Vector3d RunDir = Vector3d.XAxis;
    }

    public sealed class ComponentInfo
    {
        public Guid Id; public string Family = ""; public string TypeKey = "";
        public Point3d Position; public double W, D, Rotation;
    }

    public sealed class StructInfo
    {
        public Guid Id; public int Level; public string Kind = ""; public double W, D; public Point3d Center;
        public string Handle = "";
    }

    public sealed class OtherInfo { public string Marker = ""; public int Count; }

    // Hand-drawn lines no marker claims: raw drawing the operator made
    // (a cut line for a section, say).
    public sealed class PlainLineInfo
    {
        public string Kind = "line"; public Point3d A, B; public double Length; public string Layer = "";
    }

    public sealed class ViewInfo
    {
        public Guid Id; public bool Elevation; public string Dir = ""; public Point3d Placement; public int RefLevel;
    }

    public sealed class FloorTarget
    {
        /// <summary>
        /// Summary adds this offset to view placements to give host-drawing coordinates. For
        /// example, placement (1000,0) with shift (5000,2000) is reported as (6000,2000).
        /// </summary>
        public Vector3d Shift;
        /// <summary>
        /// An empty File means the host drawing itself. It makes FileName return "(host drawing)"
        /// and suppresses the misplaced-view warning in Summary.
        /// </summary>
        public string File = "";
        public string AbsPath = "";
        public int Level = -1;
        public string LevelName = "";
    }

    public sealed class FloorModel
    {
        public FloorTarget Target = new FloorTarget();
        public List<WallInfo> Walls = new List<WallInfo>();
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
        public List<OpeningInfo> Openings = new List<OpeningInfo>();
        public List<RoomInfo> Rooms = new List<RoomInfo>();
        public List<StairInfo> Stairs = new List<StairInfo>();
        public List<ComponentInfo> Components = new List<ComponentInfo>();
        public List<StructInfo> Structs = new List<StructInfo>();
        public List<ViewInfo> Views = new List<ViewInfo>();
        public List<OtherInfo> Others = new List<OtherInfo>();
        public List<PlainLineInfo> PlainLines = new List<PlainLineInfo>();
        public List<Point3d> SiteBoundary = new List<Point3d>();
        /// <summary>
        /// Only a count is kept. Summary mentions it only when it is above zero.
        /// </summary>
        public int PlainEntities;

        public string FileName => Target.File.Length > 0 ? Target.File : "(host drawing)";

        /// <summary>
        /// maxLines bounds the returned text, counting lines split on '\n', including the empty
        /// piece after the final newline.
        /// </summary>
        public string Summary(int maxLines = 60)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"FLOOR {Target.LevelName} (level {Target.Level}) — file {FileName}, read directly from the source DWG:");

            // Walls are grouped by a role-plus-rounded-width key, largest group first. For
            // example, three walls of role R and width 199.6 give "3x R 200mm".
            var wallRoles = Walls.GroupBy(w => $"{w.Role} {w.Width:0}mm")
                .OrderByDescending(g => g.Count()).ToList();
            sb.AppendLine("walls: " + Walls.Count + " (" +
                string.Join(", ", wallRoles.Select(g => $"{g.Count()}x {g.Key}")) +
                $"), total {Walls.Sum(w => w.Length) / 1000.0:0.0}m");
            int n = 0;
            foreach (var w in Walls)
            {
                // The pre-increment lets the 17th wall trigger the overflow line and stop the
                // loop, so at most 16 walls are listed. With 20 walls it prints "+4 more walls".
                if (++n > 16) { sb.AppendLine($"  … +{Walls.Count - 16} more walls"); break; }
                // Every wall's Centerline must hold at least one point, because First and Last
                // throw on an empty list.
                var f = w.Centerline.First();
                var t = w.Centerline.Last();
                // A wall is a loop only with more than two points and ends within 1 unit. A
                // two-point line whose ends coincide still prints as an open segment.
                bool closed = w.Centerline.Count > 2 && f.DistanceTo(t) < 1.0;
                sb.AppendLine(closed
                    ? $"  wall {w.Role} {w.Width:0} CLOSED LOOP, {w.Centerline.Count - 1} segment(s), perimeter {w.Length:0}"
                    : $"  wall {w.Role} {w.Width:0} ({f.X:0},{f.Y:0})->({t.X:0},{t.Y:0}), {w.Centerline.Count - 1} segment(s), len {w.Length:0}");
            }
            if (Rooms.Count > 0)
                sb.AppendLine("rooms: " + string.Join("; ", Rooms.Select(r =>
                    $"'{r.Name}' ({r.Type}) {r.AreaM2:0.0} m2, {r.Doors} door(s), centre ({r.Centroid.X:0},{r.Centroid.Y:0})")));
            // Families are matched exactly and case-sensitively. Openings of any other family are
            // left out of the openings line.
            var doors = Openings.Where(o => o.Family == "door").ToList();
            var windows = Openings.Where(o => o.Family == "window").ToList();
            if (doors.Count + windows.Count > 0)
                sb.AppendLine($"openings: {doors.Count} door(s) [" +
                    string.Join(", ", doors.Select(d => $"{d.TypeKey} {d.Width:0} @({d.Center.X:0},{d.Center.Y:0})")) +
                    $"], {windows.Count} window(s) [" +
                    string.Join(", ", windows.Select(w => $"{w.TypeKey} {w.Width:0}")) + "]");
            if (Columns.Count > 0)
                sb.AppendLine($"columns: {Columns.Count} [" +
                    string.Join(", ", Columns.Take(12).Select(c => $"{c.Shape} {c.A:0}x{c.B:0} @({c.Center.X:0},{c.Center.Y:0})")) + "]");
            foreach (var s in Stairs)
            {
                // Treads are risers minus one, floored at zero. With riser 175 and going 250, 2R+T
                // prints as 600.
                sb.AppendLine($"stair: {s.TypeKey}, width {s.Width:0}, total rise {s.Height:0} = " +
                    $"{s.Risers} risers x {s.Riser:0.#} high, {Math.Max(0, s.Risers - 1)} treads x " +
                    $"{s.Going:0.#} going (2R+T = {2 * s.Riser + s.Going:0.#}), {s.Flights} flight(s)" +
                    (s.Flights > 1 ? $" with {s.Flights - 1} landing(s) at the turns" : "") +
                    $", centre ({s.Centroid.X:0},{s.Centroid.Y:0}), run direction ({s.RunDir.X:0.##},{s.RunDir.Y:0.##})");
                // Only the first six path points are printed, with an ellipsis when there are
                // more.
                sb.AppendLine("  stair corner path: " + string.Join(" -> ",
                    s.Path.Take(6).Select(p => $"({p.X:0},{p.Y:0})")) + (s.Path.Count > 6 ? " …" : ""));
            }
            if (Structs.Count > 0)
                sb.AppendLine("structure: " + string.Join(", ",
                    Structs.GroupBy(s => s.Kind).Select(g => $"{g.Count()}x {g.Key}")));
            if (Components.Count > 0)
                sb.AppendLine("fixtures/furniture: " + string.Join(", ",
                    Components.GroupBy(c => c.Family).Select(g => $"{g.Count()}x {g.Key}")));
            if (Views.Count > 0)
                sb.AppendLine("section/elevation views stored IN THIS FILE: " + string.Join("; ",
                    Views.Select(v => $"{(v.Elevation ? "elevation" : "section")} ({v.Dir}) placed @host " +
                        $"({v.Placement.X + Target.Shift.X:0},{v.Placement.Y + Target.Shift.Y:0})")) +
                    (Target.File.Length > 0
                        ? " — MISPLACED: a whole-building view belongs in the HOST drawing; delete_objects kind=section at the placement point removes the view AND its record"
                        : ""));
            if (Others.Count > 0)
                sb.AppendLine("other tagged geometry: " + string.Join(", ",
                    Others.Select(o => $"{o.Count}x {o.Marker.ToLowerInvariant()}")));
            if (PlainEntities > 0)
                sb.AppendLine($"plus {PlainEntities} plain (untagged) entities.");
            if (PlainLines.Count > 0)
                sb.AppendLine("hand-drawn (untagged) lines — usable as references, e.g. a marked cut line: " +
                    string.Join("; ", PlainLines.Select(l =>
                    $"{l.Kind} ({l.A.X:0},{l.A.Y:0})->({l.B.X:0},{l.B.Y:0}) len {l.Length:0} [{l.Layer}]")));
            // AppendLine ends lines with Environment.NewLine, so splitting on '\n' can leave a
            // trailing '\r' on each piece. Rejoining with "\n" keeps those characters.
            var lines = sb.ToString().Split('\n');
            // Text within the limit is returned unchanged. Longer text keeps its first maxLines
            // pieces and gets a final "  …" line.
            return lines.Length <= maxLines ? sb.ToString()
                : string.Join("\n", lines.Take(maxLines)) + "\n  …";
        }
    }
}

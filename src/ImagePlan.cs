using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The plan an AI vision model read off a floor-plan image, in image pixels (y grows down):
    /// parsing its JSON reply (fail closed), the clean-up passes the rectifier runs over it
    /// (corners met, walls squared, missed walls drafted from the room boxes), the scale read off
    /// its printed numbers, and the conversion into the source shapes the ingest classifier reads.
    /// </summary>
    internal static class ImagePlan
    {
        internal sealed class AiWall
        {
            public double X1, Y1, X2, Y2;
            public double ThickPx;       // drawn thickness, 0 = not readable
            public bool Synth;           // drafted from a room box, not traced
        }

        internal sealed class AiRoom
        {
            public double X1, Y1, X2, Y2;   // the box, X1 < X2 and Y1 < Y2
            public string Name = "";
            public string SizeText = "";    // the size written in the room, e.g. 9'-4" x 10'-6"
        }

        internal sealed class AiOpening
        {
            public double X, Y, WidthPx;
            public string Kind = "";        // door | window
            public bool HasHinge, HasSwing;
            public double HingeX, HingeY, SwingX, SwingY;
        }

        internal sealed class AiColumn { public double X, Y, SizePx; }

        internal sealed class AiFurniture { public double X, Y; public string Role = ""; }

        internal sealed class AiLabel { public double X, Y; public string Text = ""; }

        internal sealed class AiDim
        {
            public double X1, Y1, X2, Y2;
            public string Text = "";        // the printed value as written
            public double ValueMm;          // the model's own reading of it, 0 = none
        }

        internal sealed class PlanData
        {
            public List<AiWall> Walls = new List<AiWall>();
            public List<AiRoom> Rooms = new List<AiRoom>();
            public List<AiOpening> Openings = new List<AiOpening>();
            public List<AiColumn> Columns = new List<AiColumn>();
            public List<AiFurniture> Furniture = new List<AiFurniture>();
            public List<AiLabel> Labels = new List<AiLabel>();
            public List<AiDim> Dims = new List<AiDim>();
        }

        /// <summary>Pixels to drawing millimetres: the image's top-left corner sits heightPx above
        /// the origin, so the image's downward y becomes the drawing's upward y.</summary>
        internal sealed class PxMap
        {
            public readonly Point3d Origin;
            public readonly double MmPerPx;
            public readonly double HeightPx;

            public PxMap(Point3d origin, double mmPerPx, double heightPx)
            {
                Origin = origin; MmPerPx = mmPerPx; HeightPx = heightPx;
            }

            public Point3d ToWorld(double x, double y) =>
                new Point3d(Origin.X + x * MmPerPx, Origin.Y + (HeightPx - y) * MmPerPx, 0);
        }

        // ------------------------------------------------------------------
        // Parsing
        // ------------------------------------------------------------------

        /// <summary>The model's reply (bare or in a ```json fence) → the plan. Anything that is not
        /// one whole JSON object — prose, a reply cut off mid-JSON — throws: half a plan would be
        /// drafted as if it were the whole one.</summary>
        internal static PlanData Parse(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) throw new FormatException("the vision reply is empty");
            int a = reply.IndexOf('{'), b = reply.LastIndexOf('}');
            if (a < 0 || b <= a) throw new FormatException("the vision reply holds no JSON object");
            var plan = new PlanData();
            using (var doc = JsonDocument.Parse(reply.Substring(a, b - a + 1)))
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new FormatException("the vision reply is not a JSON object");
                foreach (var e in Items(root, "walls"))
                {
                    if (!Num(e, "x1", out double x1) || !Num(e, "y1", out double y1) ||
                        !Num(e, "x2", out double x2) || !Num(e, "y2", out double y2)) continue;
                    Num(e, "thickness_px", out double th);
                    plan.Walls.Add(new AiWall { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, ThickPx = th });
                }
                foreach (var e in Items(root, "rooms"))
                {
                    if (!Num(e, "x1", out double x1) || !Num(e, "y1", out double y1) ||
                        !Num(e, "x2", out double x2) || !Num(e, "y2", out double y2)) continue;
                    plan.Rooms.Add(new AiRoom { X1 = Math.Min(x1, x2), Y1 = Math.Min(y1, y2),
                                                X2 = Math.Max(x1, x2), Y2 = Math.Max(y1, y2),
                                                Name = Str(e, "name"), SizeText = Str(e, "size_text") });
                }
                foreach (var e in Items(root, "openings"))
                {
                    if (!Num(e, "x", out double x) || !Num(e, "y", out double y)) continue;
                    Num(e, "width_px", out double w);
                    var o = new AiOpening { X = x, Y = y, WidthPx = w, Kind = Str(e, "kind") };
                    o.HasHinge = Num(e, "hinge_x", out o.HingeX) & Num(e, "hinge_y", out o.HingeY);
                    o.HasSwing = Num(e, "swing_x", out o.SwingX) & Num(e, "swing_y", out o.SwingY);
                    plan.Openings.Add(o);
                }
                foreach (var e in Items(root, "columns"))
                {
                    if (!Num(e, "x", out double x) || !Num(e, "y", out double y)) continue;
                    Num(e, "size_px", out double s);
                    plan.Columns.Add(new AiColumn { X = x, Y = y, SizePx = s });
                }
                foreach (var e in Items(root, "furniture"))
                {
                    if (!Num(e, "x", out double x) || !Num(e, "y", out double y)) continue;
                    plan.Furniture.Add(new AiFurniture { X = x, Y = y, Role = Str(e, "role") });
                }
                foreach (var e in Items(root, "labels"))
                {
                    if (!Num(e, "x", out double x) || !Num(e, "y", out double y)) continue;
                    plan.Labels.Add(new AiLabel { X = x, Y = y, Text = Str(e, "text") });
                }
                foreach (var e in Items(root, "dimensions"))
                {
                    if (!Num(e, "x1", out double x1) || !Num(e, "y1", out double y1) ||
                        !Num(e, "x2", out double x2) || !Num(e, "y2", out double y2)) continue;
                    Num(e, "value_mm", out double v);
                    plan.Dims.Add(new AiDim { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Text = Str(e, "text"), ValueMm = v });
                }
            }
            return plan;
        }

        static IEnumerable<JsonElement> Items(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                return Enumerable.Empty<JsonElement>();
            return arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        }

        static bool Num(JsonElement e, string name, out double v)
        {
            v = 0;
            if (!e.TryGetProperty(name, out JsonElement p)) return false;
            if (p.ValueKind == JsonValueKind.Number) return p.TryGetDouble(out v);
            // A model sometimes quotes its numbers.
            return p.ValueKind == JsonValueKind.String &&
                   double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String
                ? (p.GetString() ?? "").Trim() : "";

        /// <summary>A written room size, "4000 x 6000" or "9'-4" x 10'-6"", → both sides in mm.</summary>
        internal static bool TryParseSizePair(string text, out double a, out double b)
        {
            a = b = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = Regex.Split(text.Trim(), @"\s*(?:[xX×*]|\bby\b)\s*");
            return parts.Length == 2 && Calibration.TryParseDistance(parts[0], out a)
                                     && Calibration.TryParseDistance(parts[1], out b);
        }

        /// <summary>A printed dimension's value in mm: the text as written wins over the model's
        /// own reading of it.</summary>
        internal static bool DimMm(AiDim d, out double mm)
        {
            if (Calibration.TryParseDistance(d.Text, out mm)) return true;
            mm = d.ValueMm;
            return mm > 0;
        }

        // ------------------------------------------------------------------
        // Scale
        // ------------------------------------------------------------------

        /// <summary>mm per pixel as the median of every printed dimension and written room size;
        /// agree counts the readings within 10% of it. False when the plan prints no number.</summary>
        internal static bool EstimateScale(PlanData plan, out double mmPerPx, out int agree, out int total)
        {
            var est = new List<double>();
            foreach (var d in plan.Dims)
            {
                double px = Len(d.X1, d.Y1, d.X2, d.Y2);
                if (px >= 10 && DimMm(d, out double mm)) est.Add(mm / px);
            }
            foreach (var r in plan.Rooms)
                if (RoomSize(r, out double wMm, out double hMm))
                {
                    if (r.X2 - r.X1 >= 10) est.Add(wMm / (r.X2 - r.X1));
                    if (r.Y2 - r.Y1 >= 10) est.Add(hMm / (r.Y2 - r.Y1));
                }
            total = est.Count;
            mmPerPx = 0; agree = 0;
            if (total == 0) return false;
            double med = Median(est);
            mmPerPx = med;
            agree = est.Count(e => Math.Abs(e - med) <= med * 0.10);
            return true;
        }

        /// <summary>Cross-checks a scale against the outer-wall footprint: printed dimensions that span
        /// the whole footprint give its true size. A scale more than 10% off is corrected (true);
        /// otherwise it is kept and reported verified.</summary>
        internal static bool VerifyScale(PlanData plan, double mmPerPx, out double corrected, out string note)
        {
            corrected = mmPerPx;
            var traced = plan.Walls.Where(w => !w.Synth).ToList();
            if (traced.Count == 0 || mmPerPx <= 0)
            {
                note = "scale not verified — no traced walls give a footprint";
                return false;
            }
            double minX = traced.Min(w => Math.Min(w.X1, w.X2)), maxX = traced.Max(w => Math.Max(w.X1, w.X2));
            double minY = traced.Min(w => Math.Min(w.Y1, w.Y2)), maxY = traced.Max(w => Math.Max(w.Y1, w.Y2));
            double fw = maxX - minX, fh = maxY - minY;
            var est = new List<double>();
            foreach (var d in plan.Dims)
            {
                if (!DimMm(d, out double mm)) continue;
                double dx = Math.Abs(d.X2 - d.X1), dy = Math.Abs(d.Y2 - d.Y1);
                // An overall dimension runs along one side and spans it end to end (within 5%).
                if (dx > dy * 5 && fw > 0 && Math.Abs(dx - fw) <= fw * 0.05) est.Add(mm / fw);
                else if (dy > dx * 5 && fh > 0 && Math.Abs(dy - fh) <= fh * 0.05) est.Add(mm / fh);
            }
            if (est.Count == 0)
            {
                note = $"scale {mmPerPx:0.###} mm/px not verified — no printed dimension spans the outer walls";
                return false;
            }
            double fp = Median(est);
            if (Math.Abs(fp - mmPerPx) > fp * 0.10)
            {
                corrected = fp;
                note = $"SCALE CORRECTED: {mmPerPx:0.###} mm/px disagrees with the outer-wall footprint " +
                       $"({est.Count} overall dimension(s) read it as {fw * fp:0} x {fh * fp:0} mm) — {fp:0.###} mm/px used";
                return true;
            }
            note = $"scale {mmPerPx:0.###} mm/px verified against the outer-wall footprint ({est.Count} overall dimension(s))";
            return false;
        }

        /// <summary>The room's written size matched to its box: the side order that fits the box
        /// best gives (width along x, height along y) in mm.</summary>
        internal static bool RoomSize(AiRoom r, out double wMm, out double hMm)
        {
            wMm = hMm = 0;
            if (!TryParseSizePair(r.SizeText, out double a, out double b)) return false;
            double bw = r.X2 - r.X1, bh = r.Y2 - r.Y1;
            if (bw <= 0 || bh <= 0) { wMm = a; hMm = b; return true; }
            // Written sizes come in either order; the order whose two readings agree on one scale
            // is the one that fits the box.
            double asIs = Math.Abs(Math.Log((a / bw) / (b / bh))), swapped = Math.Abs(Math.Log((b / bw) / (a / bh)));
            if (swapped < asIs) { wMm = b; hMm = a; } else { wMm = a; hMm = b; }
            return true;
        }

        static double Median(List<double> v)
        {
            var s = v.OrderBy(x => x).ToList();
            int n = s.Count;
            return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
        }

        static double Len(double x1, double y1, double x2, double y2) =>
            Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));

        // ------------------------------------------------------------------
        // Clean-up passes (pixels)
        // ------------------------------------------------------------------

        /// <summary>Wall ends that stop short of, or run past, a wall they meet by up to tolPx are
        /// moved onto it, so the loops close. Returns how many ends moved.</summary>
        internal static int ExtendToMeet(PlanData plan, double tolPx)
        {
            int moved = 0;
            foreach (var w in plan.Walls)
                for (int end = 0; end < 2; end++)
                {
                    double px = end == 0 ? w.X1 : w.X2, py = end == 0 ? w.Y1 : w.Y2;
                    double qx = end == 0 ? w.X2 : w.X1, qy = end == 0 ? w.Y2 : w.Y1;
                    double len = Len(px, py, qx, qy);
                    if (len < 1e-9) continue;
                    double ux = (px - qx) / len, uy = (py - qy) / len;   // pointing out of the end
                    double bestT = double.MaxValue; bool meets = false;
                    foreach (var o in plan.Walls)
                    {
                        if (o == w) continue;
                        double olen = Len(o.X1, o.Y1, o.X2, o.Y2);
                        if (olen < 1e-9) continue;
                        double vx = (o.X2 - o.X1) / olen, vy = (o.Y2 - o.Y1) / olen;
                        double den = ux * vy - uy * vx;
                        // Only a wall crossing at 30 degrees or more is met; a collinear piece
                        // across a door gap is not.
                        if (Math.Abs(den) < 0.5) continue;
                        double wx = o.X1 - px, wy = o.Y1 - py;
                        double t = (wx * vy - wy * vx) / den;   // along this wall, from its end
                        double s = (wx * uy - wy * ux) / den;   // along the other wall
                        if (s < -tolPx || s > olen + tolPx) continue;
                        if (Math.Abs(t) < 1e-6) { meets = true; break; }
                        if (Math.Abs(t) <= tolPx && t > -len && Math.Abs(t) < Math.Abs(bestT)) bestT = t;
                    }
                    if (meets || bestT == double.MaxValue) continue;
                    double nx = px + ux * bestT, ny = py + uy * bestT;
                    if (end == 0) { w.X1 = nx; w.Y1 = ny; } else { w.X2 = nx; w.Y2 = ny; }
                    moved++;
                }
            return moved;
        }

        /// <summary>Walls within tolDeg of vertical or horizontal are set true on their mean line
        /// (ends kept along it); the rest are real diagonals, left alone and counted.</summary>
        internal static int SquareWalls(PlanData plan, out int diagonals, double tolDeg)
        {
            int squared = 0; diagonals = 0;
            foreach (var w in plan.Walls)
            {
                double dx = Math.Abs(w.X2 - w.X1), dy = Math.Abs(w.Y2 - w.Y1);
                if (dx < 1e-9 && dy < 1e-9) continue;
                double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;   // 0 = horizontal, 90 = vertical
                if (ang <= tolDeg)
                {
                    if (dy > 1e-9) { w.Y1 = w.Y2 = (w.Y1 + w.Y2) / 2.0; squared++; }
                }
                else if (90.0 - ang <= tolDeg)
                {
                    if (dx > 1e-9) { w.X1 = w.X2 = (w.X1 + w.X2) / 2.0; squared++; }
                }
                else diagonals++;
            }
            return squared;
        }

        // One side of a room box: a vertical side (x = C) or a horizontal one (y = C) over [Lo, Hi].
        sealed class BoxEdge
        {
            public bool Vertical;
            public double C, Lo, Hi;
            public bool OnWall;
            public AiRoom Room;
            public int Side;   // 0 X1, 1 X2, 2 Y1, 3 Y2
        }

        /// <summary>Drafts the wall runs the trace missed along the room boxes: box sides within
        /// snapPx of a traced wall snap onto it, near-collinear sides of neighbouring boxes merge into
        /// one line, and every stretch of a side that no traced wall covers (within tolPx) becomes a
        /// drafted wall (Synth) — except stretches shorter than minRunPx and door holes (uncovered
        /// stretches up to holePx with traced wall on both sides). A drafted run ending against
        /// the middle of a traced wall is a tee; a tee landing in a door hole closes that hole, so the
        /// run meets a wall (the door itself stays as an AI opening). Returns the runs drafted.</summary>
        internal static int SynthesizeWalls(PlanData plan, double tolPx, double snapPx, double holePx,
                                            double minRunPx, out int tees)
        {
            tees = 0;
            var traced = plan.Walls.Where(w => !w.Synth).ToList();
            var edges = new List<BoxEdge>();
            foreach (var r in plan.Rooms)
            {
                edges.Add(new BoxEdge { Vertical = true, C = r.X1, Lo = r.Y1, Hi = r.Y2, Room = r, Side = 0 });
                edges.Add(new BoxEdge { Vertical = true, C = r.X2, Lo = r.Y1, Hi = r.Y2, Room = r, Side = 1 });
                edges.Add(new BoxEdge { Vertical = false, C = r.Y1, Lo = r.X1, Hi = r.X2, Room = r, Side = 2 });
                edges.Add(new BoxEdge { Vertical = false, C = r.Y2, Lo = r.X1, Hi = r.X2, Room = r, Side = 3 });
            }

            // 1. a box side near a parallel traced wall that runs along it snaps onto that wall
            foreach (var e in edges)
            {
                double best = snapPx + 1e-9; double? at = null;
                foreach (var w in traced)
                {
                    if (!Along(w, e.Vertical, out double c, out double lo, out double hi)) continue;
                    if (Math.Min(hi, e.Hi) - Math.Max(lo, e.Lo) <= 0) continue;
                    double d = Math.Abs(c - e.C);
                    if (d < best) { best = d; at = c; }
                }
                if (at.HasValue) { e.C = at.Value; e.OnWall = true; SetSide(e.Room, e.Side, e.C); }
            }
            Refresh(edges);

            // 2. near-collinear sides of neighbouring boxes are one line: merged at the mean, or on
            //    the wall when one of them snapped onto it
            var groups = new List<List<BoxEdge>>();
            foreach (var e in edges.OrderBy(x => x.Lo))
            {
                var g = groups.FirstOrDefault(gr => gr[0].Vertical == e.Vertical &&
                    Math.Abs(gr.Average(x => x.C) - e.C) <= tolPx &&
                    gr.Any(x => e.Lo <= x.Hi + tolPx && x.Lo <= e.Hi + tolPx));
                if (g != null) g.Add(e); else groups.Add(new List<BoxEdge> { e });
            }
            foreach (var g in groups)
            {
                var onWall = g.Where(x => x.OnWall).ToList();
                double c = onWall.Count > 0 ? onWall.Average(x => x.C) : g.Average(x => x.C);
                foreach (var e in g) { e.C = c; SetSide(e.Room, e.Side, c); }
            }
            Refresh(edges);

            int drafted = 0;
            foreach (var g in groups)
            {
                double c = g[0].C, lo = g.Min(x => x.Lo), hi = g.Max(x => x.Hi);
                bool vertical = g[0].Vertical;

                // 3. the stretches of the line no traced wall covers
                var cover = new List<(double Lo, double Hi)>();
                foreach (var w in traced)
                    if (Along(w, vertical, out double wc, out double wlo, out double whi) &&
                        Math.Abs(wc - c) <= tolPx && whi > lo && wlo < hi)
                        cover.Add((Math.Max(wlo, lo), Math.Min(whi, hi)));
                double pos = lo;
                var gaps = new List<(double Lo, double Hi)>();
                foreach (var iv in cover.OrderBy(x => x.Lo))
                {
                    if (iv.Lo > pos) gaps.Add((pos, iv.Lo));
                    pos = Math.Max(pos, iv.Hi);
                }
                if (pos < hi) gaps.Add((pos, hi));
                foreach (var gp in gaps)
                {
                    double run = gp.Hi - gp.Lo;
                    if (run < minRunPx) continue;
                    bool hole = gp.Lo > lo + tolPx && gp.Hi < hi - tolPx && run <= holePx;
                    if (hole) continue;   // a door hole stays open
                    var s = vertical
                        ? new AiWall { X1 = c, Y1 = gp.Lo, X2 = c, Y2 = gp.Hi, Synth = true }
                        : new AiWall { X1 = gp.Lo, Y1 = c, X2 = gp.Hi, Y2 = c, Synth = true };
                    plan.Walls.Add(s);
                    drafted++;
                    tees += Tee(plan, s, s.X1, s.Y1, tolPx, holePx) + Tee(plan, s, s.X2, s.Y2, tolPx, holePx);
                }
            }
            return drafted;
        }

        // An end of a drafted run against the middle of a traced wall (1) or in the door hole
        // between two collinear traced pieces (1, the hole closed); a corner or a free end is 0.
        static int Tee(PlanData plan, AiWall s, double x, double y, double tolPx, double holePx)
        {
            bool sv = Math.Abs(s.X1 - s.X2) < 1e-9;
            var across = plan.Walls.Where(w => !w.Synth && Along(w, !sv, out double c, out _, out _) &&
                                               Math.Abs(c - (sv ? y : x)) <= tolPx).ToList();
            double t = sv ? x : y;   // the end's position along the crossing line
            foreach (var w in across)
            {
                Along(w, !sv, out _, out double lo, out double hi);
                if (t > lo + tolPx && t < hi - tolPx) return 1;                  // into a wall's middle
                if (Math.Abs(t - lo) <= tolPx || Math.Abs(t - hi) <= tolPx) return 0;   // a corner
            }
            // in a hole: the nearest pieces either side of the end
            AiWall below = null, above = null;
            foreach (var w in across)
            {
                Along(w, !sv, out _, out double lo, out double hi);
                if (hi <= t && (below == null || hi > Hi(below, !sv))) below = w;
                if (lo >= t && (above == null || lo < Lo(above, !sv))) above = w;
            }
            if (below == null || above == null || Lo(above, !sv) - Hi(below, !sv) > holePx) return 0;
            // the two pieces become one wall across the hole
            if (!sv) { below.Y1 = Math.Min(Lo(below, true), Lo(above, true)); below.Y2 = Math.Max(Hi(below, true), Hi(above, true)); }
            else { below.X1 = Math.Min(Lo(below, false), Lo(above, false)); below.X2 = Math.Max(Hi(below, false), Hi(above, false)); }
            below.ThickPx = Math.Max(below.ThickPx, above.ThickPx);
            plan.Walls.Remove(above);
            return 1;
        }

        static double Lo(AiWall w, bool vertical) => vertical ? Math.Min(w.Y1, w.Y2) : Math.Min(w.X1, w.X2);
        static double Hi(AiWall w, bool vertical) => vertical ? Math.Max(w.Y1, w.Y2) : Math.Max(w.X1, w.X2);

        // A wall running (within 2 degrees) vertical or horizontal: its line and its span along it.
        static bool Along(AiWall w, bool vertical, out double c, out double lo, out double hi)
        {
            double dx = Math.Abs(w.X2 - w.X1), dy = Math.Abs(w.Y2 - w.Y1);
            bool isV = dy > 1e-9 && dx <= dy * 0.035, isH = dx > 1e-9 && dy <= dx * 0.035;
            c = vertical ? (w.X1 + w.X2) / 2 : (w.Y1 + w.Y2) / 2;
            lo = Lo(w, vertical); hi = Hi(w, vertical);
            return vertical ? isV : isH;
        }

        // A side runs between the box's two other sides, wherever those now lie.
        static void Refresh(List<BoxEdge> edges)
        {
            foreach (var e in edges)
            {
                e.Lo = e.Vertical ? e.Room.Y1 : e.Room.X1;
                e.Hi = e.Vertical ? e.Room.Y2 : e.Room.X2;
            }
        }

        static void SetSide(AiRoom r, int side, double c)
        {
            switch (side)
            {
                case 0: r.X1 = c; break;
                case 1: r.X2 = c; break;
                case 2: r.Y1 = c; break;
                default: r.Y2 = c; break;
            }
        }

        // ------------------------------------------------------------------
        // Grid reshape (pixels): the written numbers set the spans
        // ------------------------------------------------------------------

        /// <summary>The vertical (or horizontal) wall lines of a squared plan, clustered within tolPx.</summary>
        internal static List<double> GridLines(PlanData plan, bool vertical, double tolPx)
        {
            var cs = new List<double>();
            foreach (var w in plan.Walls)
                if (Along(w, vertical, out double c, out _, out _)) cs.Add(c);
            var lines = new List<double>();
            foreach (double c in cs.OrderBy(v => v))
                if (lines.Count == 0 || c - lines[lines.Count - 1] > tolPx) lines.Add(c);
            return lines;
        }

        /// <summary>Moves every coordinate of the plan along one axis so that grid line k lands on
        /// newLines[k], linearly between lines and shifted with the nearest line outside them.</summary>
        internal static void Remap(PlanData plan, bool xAxis, List<double> lines, List<double> newLines)
        {
            double F(double v)
            {
                if (v <= lines[0]) return v + newLines[0] - lines[0];
                for (int k = 1; k < lines.Count; k++)
                    if (v <= lines[k])
                    {
                        double t = (v - lines[k - 1]) / (lines[k] - lines[k - 1]);
                        return newLines[k - 1] + t * (newLines[k] - newLines[k - 1]);
                    }
                return v + newLines[lines.Count - 1] - lines[lines.Count - 1];
            }
            foreach (var w in plan.Walls) { if (xAxis) { w.X1 = F(w.X1); w.X2 = F(w.X2); } else { w.Y1 = F(w.Y1); w.Y2 = F(w.Y2); } }
            foreach (var r in plan.Rooms) { if (xAxis) { r.X1 = F(r.X1); r.X2 = F(r.X2); } else { r.Y1 = F(r.Y1); r.Y2 = F(r.Y2); } }
            foreach (var d in plan.Dims) { if (xAxis) { d.X1 = F(d.X1); d.X2 = F(d.X2); } else { d.Y1 = F(d.Y1); d.Y2 = F(d.Y2); } }
            foreach (var o in plan.Openings)
            {
                if (xAxis) { o.X = F(o.X); o.HingeX = F(o.HingeX); o.SwingX = F(o.SwingX); }
                else { o.Y = F(o.Y); o.HingeY = F(o.HingeY); o.SwingY = F(o.SwingY); }
            }
            foreach (var c in plan.Columns) { if (xAxis) c.X = F(c.X); else c.Y = F(c.Y); }
            foreach (var f in plan.Furniture) { if (xAxis) f.X = F(f.X); else f.Y = F(f.Y); }
            foreach (var l in plan.Labels) { if (xAxis) l.X = F(l.X); else l.Y = F(l.Y); }
        }

        // ------------------------------------------------------------------
        // Source shapes and coverage
        // ------------------------------------------------------------------

        /// <summary>The plan as source shapes in drawing mm: walls as centerlines (drafted ones with
        /// ids starting "aiws"), labels and the names of room boxes no label names as text, printed
        /// dimensions with their value. Openings, columns and fixtures are read by ImagePointsRule.</summary>
        internal static List<SourceShape> ToShapes(PlanData plan, PxMap map)
        {
            var shapes = new List<SourceShape>();
            int n = 0;
            foreach (var w in plan.Walls)
            {
                Point3d a = map.ToWorld(w.X1, w.Y1), b = map.ToWorld(w.X2, w.Y2);
                shapes.Add(new SourceShape { Id = (w.Synth ? "aiws" : "aiw") + (++n), Kind = "line", Layer = "AI-WALL",
                    Pts = { a, b }, Anchor = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0) });
            }
            n = 0;
            foreach (var l in plan.Labels.Where(l => l.Text.Length > 0))
            {
                Point3d p = map.ToWorld(l.X, l.Y);
                shapes.Add(new SourceShape { Id = "ail" + (++n), Kind = "text", Layer = "AI-TEXT", Text = l.Text, Pts = { p }, Anchor = p });
            }
            // A room box the model named but did not also label gets its name at the box centre.
            foreach (var r in plan.Rooms.Where(r => r.Name.Length > 0 &&
                         !plan.Labels.Any(l => string.Equals(l.Text.Trim(), r.Name, StringComparison.OrdinalIgnoreCase))))
            {
                Point3d p = map.ToWorld((r.X1 + r.X2) / 2, (r.Y1 + r.Y2) / 2);
                shapes.Add(new SourceShape { Id = "ail" + (++n), Kind = "text", Layer = "AI-TEXT", Text = r.Name, Pts = { p }, Anchor = p });
            }
            n = 0;
            foreach (var d in plan.Dims)
            {
                if (!DimMm(d, out double mm)) continue;
                Point3d a = map.ToWorld(d.X1, d.Y1), b = map.ToWorld(d.X2, d.Y2);
                shapes.Add(new SourceShape { Id = "aid" + (++n), Kind = "dimension", Layer = "AI-DIM", Text = d.Text,
                    Measurement = mm, Pts = { a, b }, Anchor = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0) });
            }
            return shapes;
        }

        /// <summary>Accounts for what the image shows: every room label (or room box name) must
        /// have become a closed room, every opening a staged opening. The rest is named MISSING, for
        /// the human to fix — never guessed.</summary>
        internal static List<string> CoverageNotes(PlanData plan, PxMap map, CandidateModel model)
        {
            var names = new List<string>();
            foreach (string t in plan.Labels.Select(l => l.Text).Concat(plan.Rooms.Select(r => r.Name)))
            {
                string s = (t ?? "").Trim();
                // Only text with letters names a room; a bare size or number does not.
                if (s.Any(char.IsLetter) && !names.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)))
                    names.Add(s);
            }
            var rooms = model.Items.Where(c => c.Kind == CandidateKind.Room && c.Path.Count >= 3).ToList();
            var missing = names.Where(nm => !rooms.Any(c => string.Equals(c.Name.Trim(), nm, StringComparison.OrdinalIgnoreCase))).ToList();
            var openings = model.Items.Where(c => c.Kind == CandidateKind.Opening).ToList();
            var lostOpenings = plan.Openings.Where(o =>
            {
                Point3d p = map.ToWorld(o.X, o.Y);
                double reach = Math.Max(o.WidthPx * map.MmPerPx, 600.0);
                return !openings.Any(c => c.Center.DistanceTo(p) <= reach);
            }).ToList();

            var notes = new List<string>();
            string roomsPart = missing.Count == 0
                ? $"all {names.Count} room label(s) on the image are closed rooms"
                : $"{names.Count - missing.Count} of {names.Count} room label(s) are closed rooms — MISSING: '" +
                  string.Join("', '", missing) + "' (no closed walls around the label: trace the missing wall, then stage the room)";
            string openPart = lostOpenings.Count == 0
                ? $"all {plan.Openings.Count} opening(s) staged"
                : $"{plan.Openings.Count - lostOpenings.Count} of {plan.Openings.Count} opening(s) staged — MISSING: " +
                  string.Join(", ", lostOpenings.Select(o => $"{(o.Kind.Length > 0 ? o.Kind : "opening")} at px ({o.X:0},{o.Y:0})"));
            notes.Add("IMAGE COVERAGE: " + roomsPart + "; " + openPart);
            return notes;
        }
    }
}

using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
 /// <summary>
 /// Applies the vision-produced ImagePlan's thickness / opening-kind / column / fixture annotations
 /// to the candidate model. A readable AI wall thickness is written onto the nearest candidate wall
 /// run and noted for review. Wall runs drafted from a room box (not traced) are capped at low
 /// confidence and flagged. An opening near an existing candidate boosts it and corrects its family
 /// ("window" vs "door") when the AI reads it differently; otherwise a new low-confidence opening is
 /// added at the named position. Columns and fixtures are added as low-confidence candidates to be
 /// confirmed in review.
 /// </summary>
 internal sealed class ImagePointsRule : IIngestRule
 {
 private readonly ImagePlan.PlanData data;
 private readonly ImagePlan.PxMap map;

 public string Name { get { return "image points (AI vision)"; } }
 public ImagePointsRule(ImagePlan.PlanData data, ImagePlan.PxMap map) { this.data = data; this.map = map; }

 public void Run(ClassifyContext ctx)
 {
 // thickness evidence — each AI wall sets the thickness of the NEAREST candidate run
 foreach (var w in data.Walls.Where(w => w.ThickPx > 0))
 {
 // AI wall thickness in millimetres; a reading of 20 px at 10 mm/px gives 200 mm and is kept,
 // while anything outside 50–600 mm is skipped.
 double aiThick = w.ThickPx * map.MmPerPx;
 if (aiThick < 50 || aiThick > 600) continue; // not a readable thickness
 Point3d mid = map.ToWorld((w.X1 + w.X2) / 2.0, (w.Y1 + w.Y2) / 2.0);
 // Search radius starts at 300 mm converted by ctx.Src, so a wall with no candidate run within
 // that distance changes nothing.
 Candidate best = null; double bestD = ctx.Src(300.0);
 foreach (Candidate c in ctx.Model.Items.Where(c => c.Kind == CandidateKind.Wall && c.Path.Count >= 2))
 {
 double t, d; WallBuilder.ClosestAlong(c.Path, mid, out t, out d);
 if (d < bestD) { bestD = d; best = c; }
 }
 if (best != null)
 {
 // Each AI wall overwrites the nearest run's width, so when two AI walls share a run the later one
 // in the list wins.
 best.Width = ctx.Src(aiThick);
 // The note is guarded so it is added only once per run, but it records the thickness of the first
 // wall that matched.
 if (!best.Note.Contains("thickness read off the image")) best.Note += string.Format(" · thickness read off the image ({0:0} mm)", aiThick);
 }
 }

 // wall runs drafted from a room box are derived, not traced — keep them low-confidence and flagged
 foreach (Candidate c in ctx.Model.Items.Where(c => c.Kind == CandidateKind.Wall
 && c.SourceIds.Any(id => id.StartsWith("aiws", StringComparison.Ordinal))))
 {
 // Math.Min only lowers confidence, so a run already below 0.65 keeps its own value.
 c.Confidence = Math.Min(c.Confidence, 0.65);
 if (!c.Note.Contains("drafted from the room box"))
 c.Note += " · includes run(s) drafted from the room box the vision read, not traced — confirm in review";
 }

 // openings — anchored to a nearby candidate (adoption boost); a wrong family is CORRECTED here
 foreach (var o in data.Openings)
 {
 Point3d pos = map.ToWorld(o.X, o.Y);
 bool win = string.Equals(o.Kind, "window", StringComparison.OrdinalIgnoreCase);
 double w = o.WidthPx > 0
 ? o.WidthPx * map.MmPerPx
 : (win ? Config.WindowWidth : Config.DoorWidth);
 // Match radius is the opening width or 600 mm, whichever is larger, so a narrow opening still
 // finds a nearby candidate.
 double near = Math.Max(ctx.Src(w), ctx.Src(600.0));
 // Only the first opening within reach is adopted, even if a closer one exists further down the
 // list.
 Candidate hit = ctx.Model.Items.FirstOrDefault(c => c.Kind == CandidateKind.Opening
 && c.Center.DistanceTo(pos) <= near);
 if (hit != null)
 {
 // The boost is capped at 0.90 so an AI-confirmed opening never reaches full confidence.
 hit.Confidence = Math.Min(0.90, hit.Confidence + 0.10);
 // Any kind other than "window" is treated as a door, including unknown or empty kinds.
 if (hit.Family != (win ? "window" : "door"))
 {
 hit.Family = win ? "window" : "door";
 hit.Note = hit.Note + " · AI vision reads it as a " + hit.Family; // kind correction, flagged
 }
 else hit.Note += " · confirmed by AI vision";
 if (!win) SetSwingHints(hit, o, map);
 }
 else
 {
 Candidate c = ctx.Model.Add(CandidateKind.Opening);
 c.Family = win ? "window" : "door";
 c.Center = pos; c.Width = ctx.Src(w);
 c.Confidence = 0.60;
 c.Note = "AI vision — confirm in review";
 if (!win) SetSwingHints(c, o, map);
 }
 }

 // columns
 foreach (var cc in data.Columns)
 {
 double s = cc.SizePx > 0 ? cc.SizePx * map.MmPerPx : Config.ColumnSize;
 // Sizes outside 100–1200 mm fall back to Config.ColumnSize rather than being dropped.
 if (s < 100 || s > 1200) s = Config.ColumnSize;
 Candidate c = ctx.Model.Add(CandidateKind.Column);
 c.Center = map.ToWorld(cc.X, cc.Y);
 c.SizeA = c.SizeB = ctx.Src(s);
 c.Confidence = 0.6; c.Note = "AI vision — confirm in review";
 }
 // fixtures
 foreach (var f in data.Furniture.Where(f => !string.IsNullOrWhiteSpace(f.Role)))
 {
 Candidate c = ctx.Model.Add(CandidateKind.Furniture);
 c.Center = map.ToWorld(f.X, f.Y);
 // Role is trimmed and lower-cased so matching later does not depend on case or spacing.
 c.Role = f.Role.Trim().ToLowerInvariant();
 c.Confidence = 0.5; c.Note = "AI vision — confirm in review";
 }
 }

 private static void SetSwingHints(Candidate c, ImagePlan.AiOpening o, ImagePlan.PxMap map)
 {
 if (o.HasHinge) c.HingeHint = map.ToWorld(o.HingeX, o.HingeY);
 if (o.HasSwing) c.SwingHint = map.ToWorld(o.SwingX, o.SwingY);
 }
 }
}

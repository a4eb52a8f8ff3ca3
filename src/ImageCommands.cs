using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The image ingest pipeline: a floor-plan image → the AI vision reply → the plan in pixels,
    /// its scale read off its printed numbers, the rectifier's clean-up, and the candidates staged
    /// as ghosts for CCINGESTREVIEW / CCINGESTBUILD. Nothing is built here.
    /// </summary>
    internal static class ImageCommands
    {
        // What the vision model is asked to return: exactly what ImagePlan.Parse reads.
        const string VisionPrompt =
            "You read architectural floor-plan images. Reply with ONE JSON object and nothing else, all " +
            "coordinates in image pixels (origin top-left, y down):\n" +
            "{\"walls\":[{\"x1\":0,\"y1\":0,\"x2\":0,\"y2\":0,\"thickness_px\":0}],  // wall CENTERLINES; leave door and window gaps open\n" +
            " \"openings\":[{\"x\":0,\"y\":0,\"width_px\":0,\"kind\":\"door|window\",\"hinge_x\":0,\"hinge_y\":0,\"swing_x\":0,\"swing_y\":0}],  // hinge/swing only when drawn\n" +
            " \"rooms\":[{\"x1\":0,\"y1\":0,\"x2\":0,\"y2\":0,\"name\":\"\",\"size_text\":\"\"}],  // each room's box and the size written in it, verbatim\n" +
            " \"labels\":[{\"x\":0,\"y\":0,\"text\":\"\"}],\n" +
            " \"dimensions\":[{\"x1\":0,\"y1\":0,\"x2\":0,\"y2\":0,\"text\":\"\",\"value_mm\":0}],  // text exactly as printed\n" +
            " \"columns\":[{\"x\":0,\"y\":0,\"size_px\":0}],\n" +
            " \"furniture\":[{\"x\":0,\"y\":0,\"role\":\"bed-double|sofa|wc|...\"}]}\n" +
            "Omit what the image does not show; never guess a number that is not printed.";

        /// <summary>
        /// The whole pipeline for one image (the agent's ingest_image_plan; it runs off the main
        /// thread): the image is attached as an underlay at <paramref name="origin"/>, read by AI
        /// vision, scaled by its printed numbers (or <paramref name="mmPerPx"/> when it prints none),
        /// rectified, classified and staged as ghosts with a listing. Nothing is built. The paths
        /// "sample", "sample:rooms", "sample:skew" and "sample:badscale" read the canned replies of
        /// <see cref="ImageSample"/> instead of an image (dev only: no network, no underlay).
        /// </summary>
        internal static string RunPipeline(string path, Point3d origin, double? mmPerPx)
        {
            string reply, name; double wPx = 0, hPx;
            ObjectId underlay = ObjectId.Null;
            string key = (path ?? "").Trim().ToLowerInvariant();
            if (key == "sample" || key.StartsWith("sample:"))
            {
                switch (key)
                {
                    case "sample:rooms": reply = ImageSample.RoomsJson; hPx = ImageSample.RoomsHpx; break;
                    case "sample:skew": reply = ImageSample.SkewJson; hPx = ImageSample.SkewHpx; break;
                    case "sample:badscale": reply = ImageSample.BadScaleJson; hPx = ImageSample.ImageHpx; break;
                    default: reply = ImageSample.Json; hPx = ImageSample.ImageHpx; break;
                }
                name = key + " (canned vision reply)";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return "error: no image to read — attach one in the chat, or pass the path of an image file";
                name = Path.GetFileName(path);
                try { using (var im = System.Drawing.Image.FromFile(path)) { wPx = im.Width; hPx = im.Height; } }
                catch (Exception ex) { return "error: " + name + " is not an image this can read (" + ex.Message + ")"; }
                // Attached first, one unit per pixel, so it is there to trace by hand whatever the
                // vision makes of it; it is scaled to millimetres once the scale is known.
                underlay = MainThread.Invoke(() => Txn.Run((tr, db) => AttachUnderlay(tr, db, path, origin, wPx, hPx)));
                try
                {
                    reply = AskVision(path, out string stop);
                    // A reply the token cap cut off is half a plan: fail closed.
                    if (stop == "max_tokens")
                        return "error: the vision reply was cut off at the token limit — nothing was staged; the image is " +
                               "attached as an underlay to trace by hand, or try a tighter crop";
                }
                catch (Exception ex)
                {
                    return "error: the AI vision call failed (" + ex.Message + ") — nothing was staged; the image is attached " +
                           $"as an underlay at {origin.X:0},{origin.Y:0} (1 unit per pixel) to trace by hand";
                }
            }

            ImagePlan.PlanData plan;
            try { plan = ImagePlan.Parse(reply); }
            catch (Exception ex)
            {
                return "error: the vision reply is not one whole plan (" + ex.Message + ") — it was cut off or is not JSON; " +
                       "nothing was staged";
            }
            if (plan.Walls.Count == 0 && plan.Rooms.Count == 0)
                return "error: the vision read no walls and no rooms off " + name + " — nothing was staged";

            var notes = new List<string>();
            double scale;
            if (ImagePlan.EstimateScale(plan, out double est, out int agree, out int total))
            {
                scale = est;
                notes.Add($"scale {est:0.###} mm/px: the median of {total} printed dimension(s) and written size(s), {agree} agree with it");
                if (mmPerPx.HasValue && Math.Abs(mmPerPx.Value - est) > est * 0.10)
                    notes.Add($"DIMENSION CONFLICT: the given {mmPerPx.Value:0.###} mm/px disagrees with the printed numbers " +
                              $"({est:0.###} mm/px) — the printed dimensions win");
                if (ImagePlan.VerifyScale(plan, scale, out double corrected, out string note)) scale = corrected;
                if (note != null) notes.Add(note);
            }
            else if (mmPerPx.HasValue && mmPerPx.Value > 0)
            {
                scale = mmPerPx.Value;
                notes.Add($"scale {scale:0.###} mm/px as given — the plan prints no dimension or room size to check it against");
            }
            else
                return "error: no scale — the plan prints no dimension or room size; ask the user for one known distance " +
                       "and pass mm_per_px (its real mm ÷ its length in pixels). Nothing was staged.";

            var map = new ImagePlan.PxMap(origin, scale, hPx);
            notes.AddRange(InstallRectifier(map, plan));
            // The widths the single-line trace gives walls the image shows no thickness for.
            var model = IngestClassifier.Classify(ImagePlan.ToShapes(plan, map),
                new Calibration { Factor = 1.0, Method = "image" },
                new IIngestRule[] { new SingleLineNetworkRule(230, 115), new ImagePointsRule(plan, map) });
            model.SourceDesc = $"image {name} at {scale:0.###} mm/px, base {origin.X:0},{origin.Y:0}";
            model.Notes.InsertRange(0, notes);
            model.Notes.AddRange(ImagePlan.CoverageNotes(plan, map, model));
            MainThread.Invoke(() =>
            {
                if (!underlay.IsNull) Txn.Run((tr, db) => ScaleUnderlay(tr, underlay, origin, wPx * scale, hPx * scale));
                IngestSession.Current = model;
                IngestOverlay.Show(model);
                return 0;
            });
            return model.Listing() + "\nNOTHING is built yet: review with CCINGESTREVIEW, then build with CCINGESTBUILD.";
        }

        // One vision turn: the image and the reply format, through the agent's LLM client.
        static string AskVision(string path, out string stopReason)
        {
            if (!LlmAuth.CredentialsAvailable(out string why)) throw new InvalidOperationException(why);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string media = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif"
                         : ext == ".webp" ? "image/webp" : "image/png";
            var messages = new JsonArray
            {
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray
                    {
                        new JsonObject { ["type"] = "image", ["source"] = new JsonObject {
                            ["type"] = "base64", ["media_type"] = media, ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)) } },
                        new JsonObject { ["type"] = "text", ["text"] = "Read this floor plan into the JSON object." }
                    }
                }
            };
            // Off the caller's context: the turn's awaits must not wait on the thread blocked here.
            var (content, stop) = Task.Run(() => LlmClient.ChatTurnAsync(messages, VisionPrompt, null, _ => { }))
                                      .GetAwaiter().GetResult();
            stopReason = stop;
            return string.Concat(content.OfType<JsonObject>()
                .Where(b => b["type"]?.GetValue<string>() == "text")
                .Select(b => b["text"]?.GetValue<string>() ?? ""));
        }

        // The image as a raster underlay on its own layer, its lower-left corner at the origin.
        static ObjectId AttachUnderlay(Transaction tr, Database db, string path, Point3d origin, double w, double h)
        {
            ObjectId dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
            string key = Path.GetFileNameWithoutExtension(path);
            for (int i = 2; dict.Contains(key); i++) key = Path.GetFileNameWithoutExtension(path) + "-" + i;
            var def = new RasterImageDef { SourceFileName = path };
            def.Load();
            ObjectId defId = dict.SetAt(key, def);
            tr.AddNewlyCreatedDBObject(def, true);
            LayerStandards.EnsureLayer(tr, db, "A-UNDERLAY");
            var img = new RasterImage { ImageDefId = defId, Layer = "A-UNDERLAY", ShowImage = true,
                Orientation = new CoordinateSystem3d(origin, new Vector3d(w, 0, 0), new Vector3d(0, h, 0)) };
            ObjectId id = Txn.AppendToModelSpace(tr, db, img);
            RasterImage.EnableReactors(true);
            img.AssociateRasterDef(def);
            return id;
        }

        static void ScaleUnderlay(Transaction tr, ObjectId id, Point3d origin, double w, double h)
        {
            var img = (RasterImage)tr.GetObject(id, OpenMode.ForWrite);
            img.Orientation = new CoordinateSystem3d(origin, new Vector3d(w, 0, 0), new Vector3d(0, h, 0));
        }

        /// <summary>
        /// The rectifier over a parsed plan, in place: near-axis walls squared, wall ends met,
        /// the walls the trace missed drafted from the room boxes, and the grid of wall lines
        /// reshaped so the spans equal the printed dimensions and written room sizes (the written
        /// numbers win over the traced pixels). Returns the notes for review.
        /// </summary>
        internal static List<string> InstallRectifier(ImagePlan.PxMap map, ImagePlan.PlanData plan)
        {
            var notes = new List<string>();
            double Px(double mm) => mm / map.MmPerPx;
            double tol = Px(150.0);

            int squared = ImagePlan.SquareWalls(plan, out int diagonals, 10);
            int met = ImagePlan.ExtendToMeet(plan, tol);
            if (squared > 0 || diagonals > 0)
                notes.Add($"squared {squared} near-axis wall(s) to true" +
                          (diagonals > 0 ? $"; {diagonals} real diagonal(s) kept as drawn" : ""));
            if (met > 0) notes.Add($"{met} wall end(s) moved onto the wall they meet (loops close)");

            // A room box that disagrees with its own written size is not trusted: it neither drafts
            // walls nor sets a span, and it is named for review.
            var trusted = new List<ImagePlan.AiRoom>();
            foreach (var r in plan.Rooms)
            {
                if (!ImagePlan.RoomSize(r, out double wMm, out double hMm)) { trusted.Add(r); continue; }
                double bw = (r.X2 - r.X1) * map.MmPerPx, bh = (r.Y2 - r.Y1) * map.MmPerPx;
                if (Math.Abs(bw - wMm) > wMm * 0.10 || Math.Abs(bh - hMm) > hMm * 0.10)
                    notes.Add($"ROOM SIZE MISMATCH: '{r.Name}' is written {r.SizeText} ({wMm:0} x {hMm:0} mm) " +
                              $"but its box measures {bw:0} x {bh:0} mm — the written size is not applied; check the room in review");
                else trusted.Add(r);
            }

            var all = plan.Rooms;
            plan.Rooms = trusted;
            int drafted;
            int tees;
            try
            {
                drafted = ImagePlan.SynthesizeWalls(plan, tol, Px(500.0), Px(SingleLineNetworkRule.MaxGapMm),
                                                    Px(SingleLineNetworkRule.MinGapMm), out tees);
            }
            finally { plan.Rooms = all; }
            if (drafted > 0)
                notes.Add($"DRAFTED {drafted} wall run(s) the vision trace missed, along the room boxes" +
                          (tees > 0 ? $" ({tees} end(s) tee into a traced wall)" : "") +
                          " — low confidence, confirm each in review");

            int dimSpans = 0, roomSpans = 0;
            foreach (bool xAxis in new[] { true, false })
                Reshape(plan, trusted, map, xAxis, tol, notes, ref dimSpans, ref roomSpans);
            if (dimSpans > 0 || roomSpans > 0)
                notes.Add($"grid: the printed dimensions drive {dimSpans} span(s), the room size(s) written on the plan " +
                          $"set {roomSpans} more — the written numbers win over the traced pixels");
            return notes;
        }

        // One axis of the grid: each span between wall lines takes the length the written numbers
        // give it. The narrowest spans are settled first (a room's side before the dimension over two
        // rooms), printed dimensions before room sizes; a number that the spans already settled
        // contradict is reported, not applied.
        static void Reshape(ImagePlan.PlanData plan, List<ImagePlan.AiRoom> rooms, ImagePlan.PxMap map, bool xAxis,
                            double tol, List<string> notes, ref int dimSpans, ref int roomSpans)
        {
            var lines = ImagePlan.GridLines(plan, xAxis, tol);
            if (lines.Count < 2) return;
            int Line(double v)
            {
                int best = -1; double bd = tol;
                for (int k = 0; k < lines.Count; k++)
                    if (Math.Abs(lines[k] - v) <= bd) { bd = Math.Abs(lines[k] - v); best = k; }
                return best;
            }
            var cons = new List<(int I, int J, double Mm, bool Dim, string What)>();
            foreach (var d in plan.Dims)
            {
                double along = xAxis ? Math.Abs(d.X2 - d.X1) : Math.Abs(d.Y2 - d.Y1);
                double across = xAxis ? Math.Abs(d.Y2 - d.Y1) : Math.Abs(d.X2 - d.X1);
                if (along <= across * 5 || !ImagePlan.DimMm(d, out double mm)) continue;
                int i = Line(xAxis ? Math.Min(d.X1, d.X2) : Math.Min(d.Y1, d.Y2));
                int j = Line(xAxis ? Math.Max(d.X1, d.X2) : Math.Max(d.Y1, d.Y2));
                if (i >= 0 && j > i) cons.Add((i, j, mm, true, $"the printed {(d.Text.Length > 0 ? d.Text : mm.ToString("0"))} dimension"));
            }
            foreach (var r in rooms)
            {
                if (!ImagePlan.RoomSize(r, out double wMm, out double hMm)) continue;
                int i = Line(xAxis ? r.X1 : r.Y1), j = Line(xAxis ? r.X2 : r.Y2);
                if (i >= 0 && j > i) cons.Add((i, j, xAxis ? wMm : hMm, false, $"the written size of '{r.Name}'"));
            }
            var span = new double?[lines.Count - 1];
            foreach (var c in cons.OrderBy(c => c.J - c.I).ThenBy(c => c.Dim ? 0 : 1))
            {
                var ks = Enumerable.Range(c.I, c.J - c.I).ToList();
                var open = ks.Where(k => !span[k].HasValue).ToList();
                double settled = ks.Where(k => span[k].HasValue).Sum(k => span[k].Value);
                double rest = c.Mm - settled;
                if (open.Count == 0 || rest <= 0)
                {
                    if (Math.Abs(settled - c.Mm) > Math.Max(c.Mm * 0.02, 50.0))
                        notes.Add($"DIMENSION CONFLICT: {c.What} says {c.Mm:0} mm but the spans it covers already " +
                                  $"measure {settled:0} mm — not applied; check which number is wrong");
                    continue;
                }
                double px = open.Sum(k => lines[k + 1] - lines[k]);
                foreach (int k in open) span[k] = rest * (lines[k + 1] - lines[k]) / px;
                if (c.Dim) dimSpans += open.Count; else roomSpans += open.Count;
            }
            var moved = new List<double> { lines[0] };
            for (int k = 0; k < span.Length; k++)
                moved.Add(moved[k] + (span[k].HasValue ? span[k].Value / map.MmPerPx : lines[k + 1] - lines[k]));
            if (moved.Zip(lines, (m, l) => Math.Abs(m - l)).Any(d => d > 1e-6))
                ImagePlan.Remap(plan, xAxis, lines, moved);
        }
    }
}

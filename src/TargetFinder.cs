/*
 * Resolves a plain-language drawing request into a ResolvedIntent: target points, files, handles,
 * a confidence, a proposed path, an optional clarifying question and a text report. Parse turns
 * the text into keyword flags by substring matching. Resolve then chooses floors through
 * FloorReader and reads one FloorModel per floor. It branches, in this order, to a section cut
 * (ResolveSectionThrough), to wall-topology features (Analyze), to rooms, or to the first object
 * type; the room and object branches share Finish. Every point is shifted by its floor's
 * Target.Shift so that points from different floors share one coordinate space. SplitSteps and
 * ToolFor are standalone helpers that Resolve does not depend on for floor selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Dry-run resolver: turns a plain-English request into (a) the geometric targets
    /// found IN the right drawing/floor through real code queries, and (b) a structured
    /// intent (action + proposed path + confidence + clarifying question). READ-ONLY —
    /// it reports what it would do; it never changes a drawing.
    ///
    /// Analyze turns raw walls into size-agnostic TOPOLOGY — corners, T-junctions,
    /// crossings and endpoints, each with its local geometry. "Add a column at every
    /// corner" resolves to nodes of kind 'corner'.
    /// </summary>
    public static class TargetFinder
    {
        // ── wall topology (recognition-layer node analyzer) ────────────────
        private const double NodeTol = 25.0;   // mm — wall ends that meet
        /// <summary>
        /// When arms are counted at a node, two end directions within 12 degrees of each other
        /// merge into one arm.
        /// </summary>
        private const double ArmTolDeg = 12.0; // degrees — slop on direction clustering
        /// <summary>
        /// A two-arm node whose arms are within 15 degrees of opposite (angle above 165) is treated
        /// as a straight continuation and produces no node.
        /// </summary>
        private const double StraightDeg = 15.0;

        /// <summary>
        /// Find the topological feature nodes of a floor's wall network: walls that
        /// END at another wall's side (T-junctions), walls that END at another wall's
        /// END (corners or straight-through continuations), and walls whose CENTERLINES
        /// CROSS mid-span (X-crossings). Each node carries its world point, arm
        /// count, kind, and the walls involved.
        /// </summary>
        public static List<WallNode> Analyze(FloorModel m)
        {
            // 1) endpoint records: (point, outward direction, wall id)
            var ends = new List<(Point3d P, Vector3d Dir, Guid Id)>();
            // Each polyline segment gives two records, one per end. Each record's direction points
            // from that end along the segment. A vertex shared by consecutive segments therefore
            // yields two records at one point, which later cluster into a corner or a straight
            // node.
            foreach (var w in m.Walls)
            {
                for (int i = 0; i + 1 < w.Centerline.Count; i++)
                {
                    var a = w.Centerline[i];
                    var b = w.Centerline[i + 1];
                    // Segments shorter than 1 mm are skipped so that no direction is taken from a
                    // near-zero vector.
                    if (a.DistanceTo(b) < 1) continue;
                    var d = (b - a).GetNormal();
                    ends.Add((a, d, w.Id));
                    ends.Add((b, -d, w.Id));
                }
            }
            // 2) cluster ends within NodeTol into groups
            var clusters = new List<List<(Point3d P, Vector3d Dir, Guid Id)>>();
            // Clustering is greedy and order-dependent. Each end joins the first cluster whose
            // seed point (its first entry) is within NodeTol; it is not compared with a centroid.
            // Example: ends at x = 0, 20 and 40 give clusters {0, 20} and {40}, even though 40 is
            // only 20 mm from the second end.
            foreach (var e in ends)
            {
                var found = clusters.FirstOrDefault(c => c[0].P.DistanceTo(e.P) <= NodeTol);
                if (found == null)
                {
                    found = new List<(Point3d, Vector3d, Guid)>();
                    clusters.Add(found);
                }
                found.Add((e.P, e.Dir, e.Id));
            }
            foreach (var cl in clusters)
            {
                // The node's position is the cluster's seed point, not an average of its members.
                Point3d p = cl[0].P;
                // 3) T-junctions: other walls whose INTERIOR passes through this point
                foreach (var w in m.Walls)
                {
                    // A wall that already has an end in this cluster is skipped, so its own end
                    // cannot also count as passing through the node.
                    if (cl.Any(e => e.Id == w.Id)) continue;
                    for (int i = 0; i + 1 < w.Centerline.Count; i++)
                    {
                        Point3d a = w.Centerline[i], b = w.Centerline[i + 1];
                        double len = a.DistanceTo(b);
                        if (len < 1) continue;
                        Vector3d d = (b - a) / len;
                        // t is the projection of the node onto the segment axis, and the interior
                        // needs NodeTol <= t <= len - NodeTol. Example: on a 3000 mm segment, a
                        // node projecting to t = 1500 with its foot 10 mm off the axis qualifies;
                        // t = 10 is rejected because ends are handled by clustering.
                        double t = (p - a).DotProduct(d);
                        if (t < NodeTol || t > len - NodeTol) continue; // interior only
                        Point3d foot = a + d * t;
                        if (foot.DistanceTo(p) > NodeTol) continue;     // must be near the axis
                        // A passing wall contributes two opposite arms. One wall end meeting
                        // another wall's side therefore gives 1 + 2 = 3 directions, which is
                        // classified "tee". The break stops at that wall's first matching segment.
                        cl.Add((p, d, w.Id)); cl.Add((p, -d, w.Id));
                        break;
                    }
                }
            }
            // 3b) X-crossings: wall centerlines that cross MID-SPAN with no endpoint
            // there at all become separate 'cross' nodes.
            var segs = new List<(Point3d A, Point3d B, Guid Id)>();
            // Segments are collected without the 1 mm length filter. A zero-length segment gives a
            // zero denominator in SegCross and is rejected there.
            foreach (var w in m.Walls)
                for (int i = 0; i + 1 < w.Centerline.Count; i++)
                    segs.Add((w.Centerline[i], w.Centerline[i + 1], w.Id));
            // Every pair of segments is tested, which is quadratic in the segment count. Pairs
            // from the same wall are skipped, so a self-crossing polyline produces no node.
            for (int i = 0; i < segs.Count; i++)
            {
                for (int j = i + 1; j < segs.Count; j++)
                {
                    if (segs[i].Id == segs[j].Id) continue;
                    if (!SegCross(segs[i].A, segs[i].B, segs[j].A, segs[j].B, out Point3d x)) continue;
                    // A crossing within NodeTol of any existing cluster is skipped. Clusters
                    // include crossings added earlier in this loop, so one crossing found through
                    // several segment pairs is added once. Crossings near wall ends are left to
                    // the end and T-junction steps.
                    if (clusters.Any(c => c[0].P.DistanceTo(x) <= NodeTol)) continue;
                    var dirA = (segs[i].B - segs[i].A).GetNormal();
                    var dirB = (segs[j].B - segs[j].A).GetNormal();
                    // Four entries with two distinct directions give four arms, which is
                    // classified "cross" below.
                    clusters.Add(new List<(Point3d, Vector3d, Guid)>
                    {
                        (x, dirA, segs[i].Id), (x, -dirA, segs[i].Id),
                        (x, dirB, segs[j].Id), (x, -dirB, segs[j].Id),
                    });
                }
            }

            var nodes = new List<WallNode>();
            foreach (var cl in clusters)
            {
                // Arm directions are deduplicated by angle. A direction within ArmTolDeg of an
                // already-kept arm is dropped, so the kept order follows the cluster's order.
                var dirs = new List<Vector3d>();
                foreach (var e in cl)
                {
                    var d = e.Dir;
                    if (!dirs.Any(a => a.GetAngleTo(d) < ArmTolDeg * Math.PI / 180)) dirs.Add(d);
                }
                string kind;
                // A single direction covers a lone free end, and also several ends that all point
                // the same way.
                if (dirs.Count <= 1) kind = "endpoint";
                else if (dirs.Count == 2)
                {
                    // Example: arms at 0 and 90 degrees give ang = 90, a corner. Arms at 0 and 178
                    // degrees give |180 - 178| = 2 < 15, so the node is dropped entirely.
                    double ang = dirs[0].GetAngleTo(dirs[1]) * 180 / Math.PI;
                    if (Math.Abs(180 - ang) < StraightDeg) continue; // straight continuation
                    kind = "corner";
                }
                else if (dirs.Count == 3) kind = "tee";
                else kind = "cross";
                nodes.Add(new WallNode
                {
                    P = cl[0].P,
                    Arms = dirs.Count,
                    Kind = kind,
                    Walls = cl.Select(e => e.Id).Distinct().ToList(),
                });
            }
            return nodes;
        }

        /// <summary>True crossing of segments AB and CD strictly INSIDE both (mm).</summary>
        private static bool SegCross(Point3d a, Point3d b, Point3d c, Point3d d, out Point3d x)
        {
            // The test is two-dimensional and ignores Z. x stays at the origin whenever false is
            // returned.
            x = Point3d.Origin;
            double r1x = b.X - a.X, r1y = b.Y - a.Y, r2x = d.X - c.X, r2y = d.Y - c.Y;
            // den is the 2D cross product of the two directions. Near zero means parallel or
            // collinear, so overlapping collinear segments never count as crossing.
            double den = r1x * r2y - r1y * r2x;
            if (Math.Abs(den) < 1e-9) return false;
            // t is the parameter along AB and u along CD; each runs from 0 at the first point to 1
            // at the second.
            double t = ((c.X - a.X) * r2y - (c.Y - a.Y) * r2x) / den;
            double u = ((c.X - a.X) * r1y - (c.Y - a.Y) * r1x) / den;
            double lenA = a.DistanceTo(b), lenC = c.DistanceTo(d);
            // t * lenA is the distance of the crossing from A along AB, and the same holds for u
            // on CD. Example: with AB 1000 mm long and t = 0.01, the crossing is 10 mm from A,
            // which is under NodeTol and is rejected.
            if (t * lenA < NodeTol || (1 - t) * lenA < NodeTol) return false; // not at A's ends
            if (u * lenC < NodeTol || (1 - u) * lenC < NodeTol) return false; // not at B's ends
            // The crossing point is built from AB's parameter and placed at Z = 0.
            x = new Point3d(a.X + t * r1x, a.Y + t * r1y, 0);
            return true;
        }

        // ── request parsing (deterministic; offline-safe) ────────────────────
        private sealed class Parsed
        {
            /// <summary>
            /// "query" remains the action when no verb keyword matches.
            /// </summary>
            public string Action = "query";           // create|delete|move|modify|annotate|query
            public readonly List<string> Features = new List<string>(); // corner|junction|endpoint
            public readonly List<string> ObjectTypes = new List<string>(); // wall|column|door|…
            public string RoomWord = "";              // kitchen/toilet/living/…
            public bool Plural;                       // "every"/"all" → all matches are intended
            public string NewType = "";               // for create actions: the type to BUILD
            public bool SectionThrough;               // "section through/across…"
            public string CutDir = "";                 // horizontal|vertical|along|across ("" = inferred)
            public string Anchor = "";                // start|end|mid (stairs: which end)
        }

        private static Parsed Parse(string request)
        {
            // The text is lower-cased and padded with spaces, so probes with spaces, such as "
            // every " or "add ", can match at the very start or end. A null request becomes an
            // empty string.
            string s = " " + (request ?? "").ToLowerInvariant() + " ";
            var plainParse = new Parsed();
            // The verb groups are tested in a fixed order, and the first group that matches wins.
            // Example: "add and remove" becomes create.
            if (HasAny(s, "add ", "create ", "place ", "draw ", "insert ", "put "))
                plainParse.Action = "create";
            else if (HasAny(s, "delete ", "remove ", "erase "))
                plainParse.Action = "delete";
            else if (HasAny(s, "move ", "change ", "resize ", "swap ", "modify ", "edit ",
                               "widen ", "shift ", "replace "))
                plainParse.Action = "modify";
            else if (HasAny(s, "label ", "tag ", "annotate ", "dimension "))
                plainParse.Action = "annotate";

            // These are plain substring tests, so plurals such as "corners" or "junctions" also
            // match.
            if (HasAny(s, "corner")) plainParse.Features.Add("corner");
            if (HasAny(s, "junction", "intersection", "t-junction", "crossing")) plainParse.Features.Add("junction");
            if (HasAny(s, "endpoint", "end point", "free end")) plainParse.Features.Add("endpoint");

            // Matching is by substring. Plurals like "walls" or "doors" match, and "staircase" is
            // listed before "stair" only so the type is added once. Types keep this list's order,
            // and ObjectTypes[0] is later treated as the main target. "section" must start a word
            // or follow a hyphen ("cross-section"), so "intersection" is no section.
            var objs = new[] { ("staircase", "stair"), ("stairs", "stair"), ("stair", "stair"),
                ("column", "column"), ("pillar", "column"), ("door", "door"), ("window", "window"),
                ("wall", "wall"), ("beam", "beam"), ("slab", "slab"), ("parapet", "parapet"),
                ("room", "room"), (" section", "section"), ("-section", "section"), ("elevation", "elevation") };
            foreach (var (word, ty) in objs)
                if (s.Contains(word) && !plainParse.ObjectTypes.Contains(ty)) plainParse.ObjectTypes.Add(ty);

            // The room list is scanned in order and stops at the first entry found in the text.
            // Example: "kitchen next to the hall" gives "kitchen".
            var rooms = new[] { ("kitchen", "kitchen"), ("toilet", "toiletbath"), ("bathroom", "toiletbath"),
                ("bath", "toiletbath"), ("wc", "toiletbath"), ("bedroom", "bedroom"), ("master bed", "masterbed"),
                ("living", "living"), ("hall", "living"), ("dining", "dining"), ("balcony", "balcony"),
                ("study", "study"), ("store", "store"), ("office", "office"), ("corridor", "corridor") };
            foreach (var (word, ty) in rooms) if (s.Contains(word)) { plainParse.RoomWord = ty; break; }

            // Plural is set by quantifier words, by any feature word, or by certain plural nouns.
            // Example: "move the doors" is plural, while "move the door" is not.
            plainParse.Plural = HasAny(s, " every ", " all ", " each ") || plainParse.Features.Count > 0
                || HasAny(s, "corners", "junctions", "columns", "doors", "windows", "walls", "rooms");

            // "section" also means a sectional CUT ("section through the stair"):
            // a create verb on section + a thing to cut through → a section cut line.
            if (plainParse.Action == "create" || HasAny(s, " cut ", " cutting "))
            {
                if (plainParse.ObjectTypes.Contains("section") || HasAny(s, " cut ", " cutting "))
                {
                    bool hasCutTarget = plainParse.ObjectTypes.Count(ty => ty != "section" && ty != "elevation") > 0
                                        || plainParse.RoomWord.Length > 0;
                    if (hasCutTarget)
                    {
                        plainParse.SectionThrough = true;
                        plainParse.Action = "create";
                        plainParse.NewType = "section";
                        plainParse.ObjectTypes.Remove("section");
                        // Horizontal keywords are tested before vertical ones, then "along" and
                        // "across". With none of them, CutDir stays empty and
                        // ResolveSectionThrough chooses the direction.
                        if (HasAny(s, "horizontal", "east to west", "west to east", "east-west", "west-east", " e-w ", " w-e ", " ew ", " we cut"))
                            plainParse.CutDir = "horizontal";
                        else if (HasAny(s, "vertical", "north to south", "south to north", "north-south", "south-north", " n-s ", " s-n "))
                            plainParse.CutDir = "vertical";
                        else if (HasAny(s, "along")) plainParse.CutDir = "along";
                        else if (HasAny(s, "across")) plainParse.CutDir = "across";
                        // Only the stair case of ResolveSectionThrough reads Anchor.
                        if (HasAny(s, "lower landing", "bottom landing", " bottom ", "first step", "foot of", "lower end", " start ")) plainParse.Anchor = "start";
                        else if (HasAny(s, "upper landing", "top landing", " top ", "last step", "head of", "upper end", " end ")) plainParse.Anchor = "end";
                    }
                }
            }
            // "add a kitchen" / "create a room" → the verb's object IS the thing to BUILD.
            if (plainParse.Action == "create" && plainParse.NewType.Length == 0 && plainParse.ObjectTypes.Count > 0)
                plainParse.NewType = plainParse.ObjectTypes[0];
            else if (plainParse.Action == "create" && plainParse.NewType.Length == 0 && plainParse.RoomWord.Length > 0)
                plainParse.NewType = "room";
            return plainParse;
        }

        /// <summary>
        /// These are ordinal, case-sensitive substring checks. Callers pass text that Parse has
        /// already lower-cased.
        /// </summary>
        private static bool HasAny(string s, params string[] w) => w.Any(s.Contains);

        /// <summary>Split a request into ordered steps: "1. … 2. …" numbered lists, or
        /// unnumbered sequences joined by 'then' / ';' / ", and then ". At most six steps.</summary>
        public static List<string> SplitSteps(string request)
        {
            // The first attempt splits on one- or two-digit numbers followed by '.' or ')' and
            // whitespace, at the start or after whitespace. Fragments shorter than four characters
            // are dropped, including the empty piece before "1.". Example: "1. add wall 2. add
            // door" gives ["add wall", "add door"].
            string r = (request ?? "").Trim();
            if (r.Length == 0) return new List<string>();
            var parts = System.Text.RegularExpressions.Regex
                .Split(r, @"(?:^|\s)\d{1,2}[\.\)]\s+")
                .Select(t => t.Trim())
                .Where(t => t.Length >= 4)
                .ToList();
            // The fallback separators are "then" (with an optional comma or semicolon and "and"
            // before it), bare semicolons, and "after that". Example: "add a wall, then a door"
            // gives ["add a wall", "a door"].
            if (parts.Count < 2)
            {
                parts = System.Text.RegularExpressions.Regex
                    .Split(r, @"\s*(?:[,;]\s*)?\b(?:and\s+)?then\b\s*|\s*;\s*|\s+after\s+that\s*,?\s*",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    .Select(t => t.Trim().TrimStart(',').Trim())
                    .Where(t => t.Length >= 4)
                    .ToList();
            }
            // With fewer than two usable parts, the whole trimmed request is one step. Otherwise
            // only the first six parts are kept.
            if (parts.Count < 2) return new List<string> { r };
            return parts.Take(6).ToList();
        }

        // ── resolution ───────────────────────────────────────────────────────

        public static ResolvedIntent Resolve(Transaction tr, Database hostDb, string request)
        {
            var p = Parse(request);
            var intent = new ResolvedIntent { Action = p.Action };
            var report = new StringBuilder();
            report.AppendLine("DRY-RUN — no changes made.");

            // 1) which floor(s)
            var targets = FloorReader.FromText(tr, hostDb, request);
            // When no floors are registered, a single target labelled as the host drawing is
            // added. This keeps the later floor lists and the "Which floor?" text non-empty.
            var all = FloorReader.All(tr, hostDb);
            if (all.Count == 0) all.Add(new FloorTarget { LevelName = "the host drawing" });
            // Every floor → all known levels.
            if (targets.Count == 0 && System.Text.RegularExpressions.Regex.IsMatch(request, @"\b(?:every|each|all)\s+(?:floor|level|storey|story|stories)s?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                targets.AddRange(all);
            // The floor fallback order is: floors named in the text, then all floors for "every
            // floor", then the active plan, then the only known floor.
            if (targets.Count == 0)
            {
                // A drop on the ACTIVE plan is an explicit choice —
                // search THAT floor, even if it isn't in the marked level registry.
                var active = FloorReader.ActiveFloor(tr, hostDb);
                if (active != null) targets.Add(active);
                else if (all.Count == 1) targets.Add(all[0]);
            }
            // Only feature requests (corners, junctions, ends) stop to ask for a floor. Because a
            // sole floor is picked above, this happens only when several floors exist and none is
            // named or active.
            bool askFloor = targets.Count == 0 && p.Features.Count > 0;
            if (askFloor)
            {
                intent.Confidence = 0.3;
                // Each floor is listed as "[level] name" so the user can answer with either one.
                intent.ClarifyingQuestion = "Which floor? " + string.Join(", ", all.Select(t => $"[{t.Level}] {t.LevelName}"));
                intent.Report = report.Append(intent.ClarifyingQuestion).ToString();
                return intent;
            }
            // Object and room requests with no floor choice search every floor. Hits are later
            // ordered with the active document's floor first.
            if (targets.Count == 0) targets = all; // object query: search everywhere, report hits per floor

            var models = new List<FloorModel>();
            // Each model keeps its coordinates as read. The floor's Target.Shift is added whenever
            // a point is reported.
            foreach (var t in targets) models.Add(FloorReader.Read(tr, hostDb, t));

            // 2) search
            if (p.SectionThrough) // compound ACTION: "section through the stair in level 3" (any floor the user named)
            {
                ResolveSectionThrough(intent, report, p, models);
                return intent;
            }
            if (p.Features.Count > 0)
            {
            foreach (var m in models)
            {
                // Topology is analysed per floor. "corner" selects corner nodes, "junction"
                // selects both tee and cross nodes, and "endpoint" selects free ends.
                var nodes = Analyze(m);
                var sel = new List<WallNode>();
                if (p.Features.Contains("corner")) sel.AddRange(nodes.Where(n => n.Kind == "corner"));
                if (p.Features.Contains("junction")) sel.AddRange(nodes.Where(n => n.Kind == "tee" || n.Kind == "cross"));
                if (p.Features.Contains("endpoint")) sel.AddRange(nodes.Where(n => n.Kind == "endpoint"));
                // The counts in this line cover all nodes found, not only the selected ones. Free
                // ends are added to the line only when requested.
                report.AppendLine($"{m.Target.LevelName} ({m.FileName}): {m.Walls.Count} walls -> " +
                                  $"{nodes.Count(n => n.Kind == "corner")} corner(s) + {nodes.Count(n => n.Kind == "tee")} T-junction(s) + {nodes.Count(n => n.Kind == "cross")} X-crossing(s)" +
                                  (p.Features.Contains("endpoint")
                                      ? $" + {nodes.Count(n => n.Kind == "endpoint")} free end(s)" : "") +
                                  $" = {sel.Count} candidate point(s).");
                foreach (var n in sel)
                {
                    // Node points are in floor-model space, and adding Shift moves them into the
                    // shared space used by every floor.
                    var at = n.P + m.Target.Shift;
                    intent.TargetPoints.Add(at);
                    report.AppendLine($"  {n.Kind,-8} ({at.X:0},{at.Y:0})  [{n.Arms} walls meet]");
                }
                // The recorded file is the target's file path, or "host" when that path is empty.
                if (!intent.TargetFiles.Contains(m.FileName)) intent.TargetFiles.Add(m.Target.File.Length == 0 ? "host" : m.Target.File);
            }
            // Example: "add a column at every corner" with 4 corners found reads "create one
            // column at each of 4 point(s)".
            intent.IntendedChange = p.Action == "create" && p.NewType.Length > 0
                ? $"{p.Action} one {p.NewType} at each of {intent.TargetPoints.Count} point(s)"
                : $"{p.Action} at {intent.TargetPoints.Count} feature point(s)";
            // create-at-node is a drawing call only where a registered command answers the type;
            // everything else goes the reversible LISP route.
            intent.ProposedPath = TargetFinder.ToolFor(p.NewType) != null ? "tool-call" : "lisp-editorial";
            // Confidence is 0.85 when any feature point is found and 0.2 otherwise. No floor-level
            // ambiguity question is raised here.
            intent.Confidence = intent.TargetPoints.Count > 0 ? 0.85 : 0.2;
            if (intent.TargetPoints.Count == 0)
                intent.ClarifyingQuestion = "No matching wall corners/junctions found on that floor — is the plan drawn with CC walls?";
            if (intent.ProposedPath == "tool-call" && p.NewType.Length > 0)
                report.AppendLine($"Proposed path: tool-call ({ToolFor(p.NewType)} at each point). NOT executed.");
            intent.Report = report.ToString();
            return intent;
            }

            // With "room" but no room word, every room on the searched floors matches. A room word
            // matches either the room's type or its name, ignoring case.
            if (p.RoomWord.Length > 0 || p.ObjectTypes.Contains("room"))
            {
                var hits = new List<(FloorModel m, RoomInfo r)>();
                foreach (var m in models)
                    foreach (var r in m.Rooms)
                        if (p.RoomWord.Length == 0 || r.Type.IndexOf(p.RoomWord, StringComparison.OrdinalIgnoreCase) >= 0
                            || r.Name.IndexOf(p.RoomWord, StringComparison.OrdinalIgnoreCase) >= 0)
                            hits.Add((m, r));
                // Each room hit is placed at its shifted centroid. createNew holds only for a
                // create action whose NewType is "room".
                Finish(intent, report, p, hits.Select(h => (h.m, $"room '{h.r.Name}' ({h.r.Type}) {h.r.AreaM2:0.0} m2", h.r.Centroid + h.m.Target.Shift, "")).ToList(), p.RoomWord.Length > 0 ? p.RoomWord + " room" : "room", (p.Action == "create" && p.NewType == "room"));
                return intent;
            }

            if (p.ObjectTypes.Count > 0)
            {
                // Only the first object type in Parse's list order is searched. Example: "doors
                // and windows" searches doors.
                string ty = p.ObjectTypes[0];
                // Openings (window/door) and structure (beam/slab/parapet) filter by kind.
                var hits = new List<(FloorModel m, string what, Point3d at, string handle)>();
                foreach (var m in models)
                {
                    var sh = m.Target.Shift;
                    switch (ty)
                    {
                        case "stair":
                            hits.AddRange(m.Stairs.Select(s => (m, $"{s.TypeKey} stair on {m.Target.LevelName}", s.Centroid + sh, "")));
                            break;
                        case "window": case "door":
                            // Openings are filtered by Family equal to the requested type, so
                            // doors and windows share one collection.
                            hits.AddRange(m.Openings.Where(o => o.Family == ty).Select(o => (m, $"{o.TypeKey} {ty} {o.Width:0} on {m.Target.LevelName}", o.Center + sh, "")));
                            break;
                        case "column":
                            hits.AddRange(m.Columns.Select(c => (m, $"{c.Shape} column {c.A:0}x{c.B:0} on {m.Target.LevelName}", c.Center + sh, c.Handle)));
                            break;
                        case "wall":
                            // A wall is placed at its middle centerline vertex (see MidPoint), not
                            // at the halfway point of its length.
                            hits.AddRange(m.Walls.Select(w => (m, $"{w.Role} wall {w.Width:0} len {w.Length:0} on {m.Target.LevelName}", MidPoint(w.Centerline) + sh, w.Handle)));
                            break;
                        case "beam": case "slab": case "parapet":
                            hits.AddRange(m.Structs.Where(s => s.Kind == ty).Select(s => (m, $"{ty} {s.W:0}x{s.D:0} on {m.Target.LevelName}", s.Center + sh, s.Handle)));
                            break;
                        case "section": case "elevation":
                            // Views found in a floor file (not the host) are flagged as misplaced
                            hits.AddRange(m.Views.Where(v => v.Elevation == (ty == "elevation")).Select(v => (m, $"{ty} view ({v.Dir}) stored in {m.FileName}{(m.Target.File.Length > 0 ? " (MISPLACED — belongs in the host)" : "")}", v.Placement + sh, "")));
                            break;
                        default:
                            // continue moves on to the next model, so an unsupported type ends
                            // with no hits and Finish reports that nothing was found.
                            continue; // no finder yet — do not pretend
                    }
                }
                // Sections live in a host-level registry; the floor models can't see them
                if (ty == "section" || ty == "elevation")
                {
                    // Views from the host registry are added without a shift, and only when no
                    // existing hit lies within 1 mm. If loading throws, the exception is swallowed
                    // and the floor-file hits stand alone.
                    try
                    {
                        var host = new FloorModel();
                        foreach (var v in SectionStore.LoadAll(tr, hostDb).Where(v => v.Elevation == (ty == "elevation")))
                            if (hits.All(h => h.at.DistanceTo(v.Placement) >= 1)) hits.Add((host, $"{ty} view ({v.Dir}) in this drawing", v.Placement, ""));
                    }
                    catch { }
                }
                Finish(intent, report, p, hits, ty, (p.Action == "create" && p.NewType == ty));
                return intent;
            }

            // no recognisable target
            intent.Confidence = 0.1;
            intent.ClarifyingQuestion = "I couldn't identify a target in that request — name an object type (wall/column/door/stair/room), a room (kitchen…), or a feature (corners, junctions), optionally with a floor.";
            intent.Report = report.Append(intent.ClarifyingQuestion).ToString();
            return intent;
        }

        /// <summary>"Section through the stair" → locate the stair in registry space, derive the cut orientation (along the stair run, or across), and cast a line through its centroid across the whole building.</summary>
        private static void ResolveSectionThrough(ResolvedIntent intent, StringBuilder report, Parsed p, List<FloorModel> models)
        {
            // Parse has already removed "section" from ObjectTypes, so the first remaining type is
            // the thing to cut through. A room word alone makes the target "room".
            string ty = p.ObjectTypes.FirstOrDefault() ?? (p.RoomWord.Length > 0 ? "room" : "");
            if (ty.Length == 0)
            {
                intent.Confidence = 0.3;
                intent.ClarifyingQuestion = "Section through what — a stair, a room, a door…?";
                intent.Report = report.Append(intent.ClarifyingQuestion).ToString();
                return;
            }
            // candidate through-points, registry space, with their floor
            var cand = new List<(FloorModel m, string what, Point3d at, Vector3d grain)>();
            foreach (var m in models)
            {
                var sh = m.Target.Shift;
                switch (ty)
                {
                    case "stair":
                        // Start and end anchors take the first or last stair path point. An empty
                        // path falls back to the centroid.
                        cand.AddRange(m.Stairs.Select(s => {
                            // Anchor at one END of the stair path when asked (lower or upper landing)
                            Point3d pt = p.Anchor == "start" && s.Path.Count > 0 ? s.Path[0]
                                       : p.Anchor == "end" && s.Path.Count > 0 ? s.Path[s.Path.Count - 1]
                                       : s.Centroid;
                            string where = p.Anchor == "start" ? " (at the lower landing)" : p.Anchor == "end" ? " (at the upper landing)" : "";
                            return (m, $"{s.TypeKey} stair on {m.Target.LevelName}{where}", pt + sh, s.RunDir);
                        }));
                        break;
                    case "room":
                        cand.AddRange(m.Rooms.Where(r => p.RoomWord.Length == 0 || r.Type.IndexOf(p.RoomWord, StringComparison.OrdinalIgnoreCase) >= 0 || r.Name.IndexOf(p.RoomWord, StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(r => (m, $"room '{r.Name}' on {m.Target.LevelName}", r.Centroid + sh, Vector3d.XAxis)));
                        break;
                    case "door": case "window":
                        cand.AddRange(m.Openings.Where(o => o.Family == ty).Select(o => (m, $"{o.TypeKey} {ty} on {m.Target.LevelName}", o.Center + sh, Vector3d.XAxis)));
                        break;
                    case "column":
                        cand.AddRange(m.Columns.Select(c => (m, $"{c.Shape} column on {m.Target.LevelName}", c.Center + sh, Vector3d.XAxis)));
                        break;
                    // continue skips this model, so an unsupported kind leads to the "No ...
                    // found" question below.
                    default: continue; // wall/beam/… as a cut target: no runs/through semantics yet
                }
            }
            if (cand.Count == 0)
            {
                intent.Confidence = 0.2;
                intent.ClarifyingQuestion = $"No {ty} found in the searched floor(s) to cut through.";
                intent.Report = report.Append(intent.ClarifyingQuestion).ToString();
                return;
            }
            // Candidates on the active document's floor come first, then ascending level. LINQ
            // sorting is stable, so ties keep the search order.
            cand = cand.OrderByDescending(h => IsActive(h.m)).ThenBy(h => h.m.Target.Level).ToList();
            // More than one candidate on a singular request raises a numbered question. All
            // candidate points are still published so a caller can map the user's answer to a
            // point.
            if (cand.Count > 1 && !p.Plural)
            {
                intent.Confidence = 0.5;
                intent.ClarifyingQuestion = $"Which {ty}? " + string.Join("; ", cand.Select((h, i) => $"[{i + 1}] {h.what} @({h.at.X:0},{h.at.Y:0})"));
                report.AppendLine($"Found {cand.Count} {ty}s:");
                foreach (var h in cand) report.AppendLine($"  {h.what} @({h.at.X:0},{h.at.Y:0})");
                report.AppendLine(intent.ClarifyingQuestion);
                intent.Report = report.ToString();
                foreach (var h in cand) intent.TargetPoints.Add(h.at);
                return;
            }
            var pick = cand[0];
            Vector3d d;
            string what;
            // "across" rotates the grain a quarter turn about Z. Example: a stair running along +X
            // gets a cut along +Y.
            switch (p.CutDir)
            {
                case "horizontal": d = Vector3d.XAxis; what = "horizontal (E-W)"; break;
                case "vertical":   d = Vector3d.YAxis; what = "vertical (N-S)";  break;
                case "along":      d = pick.grain;     what = "along the run";   break;
                case "across":     d = pick.grain.RotateBy(Math.PI / 2, Vector3d.ZAxis); what = "across the run"; break;
                default:
                    // With no direction given, stairs are cut along the run so the flights show.
                    // Other kinds are cut east-west.
                    if (ty == "stair") { d = pick.grain; what = "along the stair run (shows the flights)"; }
                    else { d = Vector3d.XAxis; what = "horizontal (E-W)"; }
                    break;
            }
            // A degenerate direction falls back to E-W
            if (d.Length < 1e-9) d = Vector3d.XAxis;
            d = d.GetNormal();
            // Cut line endpoints = building extents along d, through the point
            var (minP, maxP) = WallExtents(pick.m);
            // k extends the cut 1000 mm beyond the wall extents. Each t is where the line meets a
            // padded extent edge, and NaN marks an axis the line runs parallel to. Example: d = X
            // axis, point at x = 2000, walls spanning x 0..10000 give t = -3000 and 9000, so the
            // line runs from x = -1000 to x = 11000.
            double k = 1000, lo = double.MaxValue, hi = double.MinValue;
            foreach (var t in new[] { Math.Abs(d.X) > 1e-9 ? (minP.X - k - pick.at.X) / d.X : double.NaN,
                                      Math.Abs(d.X) > 1e-9 ? (maxP.X + k - pick.at.X) / d.X : double.NaN,
                                      Math.Abs(d.Y) > 1e-9 ? (minP.Y - k - pick.at.Y) / d.Y : double.NaN,
                                      Math.Abs(d.Y) > 1e-9 ? (maxP.Y + k - pick.at.Y) / d.Y : double.NaN })
                if (!double.IsNaN(t)) { lo = Math.Min(lo, t); hi = Math.Max(hi, t); }
            // This fixed 12 m span applies only if no edge parameter was produced.
            if (lo > hi) { lo = -6000; hi = 6000; }
            var p0 = pick.at + d * lo; var p1 = pick.at + d * hi;
            // walls crossed by the cut line
            int crossed = 0;
            var pickSh = pick.m.Target.Shift;
            foreach (var w in pick.m.Walls)
                for (int i = 0; i + 1 < w.Centerline.Count; i++)
                    if (SegCross2(p0, p1, w.Centerline[i] + pickSh, w.Centerline[i + 1] + pickSh)) { crossed++; break; }

            intent.TargetFiles.Add(pick.m.Target.File.Length == 0 ? "host" : pick.m.Target.File);
            // TargetPoints holds start, anchor and end in that order. The proposed polyline holds
            // only the two ends.
            intent.TargetPoints.Add(p0); intent.TargetPoints.Add(pick.at); intent.TargetPoints.Add(p1);
            intent.ProposedPolyline.Add(p0); intent.ProposedPolyline.Add(p1);
            intent.IntendedChange = $"create section: cut line through the {ty} at ({pick.at.X:0},{pick.at.Y:0}), {what}";
            intent.ProposedPath = "tool-call";
            intent.Confidence = 0.85;
            report.AppendLine($"Proposed CCSECTION cut (through {pick.what}):");
            report.AppendLine($"  anchor: the {ty}'s centre ({pick.at.X:0},{pick.at.Y:0})");
            report.AppendLine($"  direction: {what}");
            report.AppendLine($"  cut line: ({p0.X:0},{p0.Y:0}) -> ({p1.X:0},{p1.Y:0}), crossing {crossed} wall(s)");
            report.AppendLine("  run CCSECTION and pick those two points (then a placement point). NOT executed.");
            intent.Report = report.ToString();
        }

        /// <summary>
        /// Bounds are built from every shifted centerline vertex. With no walls, the min stays
        /// above the max and a fixed ±6000 box is returned instead.
        /// </summary>
        private static (Point3d min, Point3d max) WallExtents(FloorModel m)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var sh = m.Target.Shift;
            foreach (var w in m.Walls)
                foreach (var q in w.Centerline)
                { minX = Math.Min(minX, q.X + sh.X); maxX = Math.Max(maxX, q.X + sh.X); minY = Math.Min(minY, q.Y + sh.Y); maxY = Math.Max(maxY, q.Y + sh.Y); }
            return minX > maxX ? (new Point3d(-6000, -6000, 0), new Point3d(6000, 6000, 0)) : (new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0));
        }

        /// <summary>
        /// This uses the same parametric test as SegCross, but it is inclusive at both ends and
        /// ignores NodeTol. Parallel segments still return false.
        /// </summary>
        private static bool SegCross2(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double r1x = b.X - a.X, r1y = b.Y - a.Y, r2x = d.X - c.X, r2y = d.Y - c.Y;
            double den = r1x * r2y - r1y * r2x;
            if (Math.Abs(den) < 1e-9) return false;
            double t = ((c.X - a.X) * r2y - (c.Y - a.Y) * r2x) / den;
            double u = ((c.X - a.X) * r1y - (c.Y - a.Y) * r1x) / den;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        private static void Finish(ResolvedIntent intent, StringBuilder report, Parsed p, List<(FloorModel m, string what, Point3d at, string handle)> hits, string what, bool createNew = false)
        {
            // With no hits, a create request is still viable at 0.75 confidence and asks no
            // question. Any other action asks at 0.2.
            if (hits.Count == 0)
            {
                if (createNew)
                {
                    intent.Confidence = 0.75;
                    intent.IntendedChange = $"create a new {what}";
                    intent.ProposedPath = ToolFor(p.NewType) != null ? "tool-call" : "lisp-editorial";
                    report.AppendLine($"No existing {what} in the searched floor(s) — nothing blocks creating one; call the drawing tool with explicit coordinates" + (ToolFor(p.NewType) != null ? $" ({ToolFor(p.NewType)})." : "."));
                    intent.Report = report.ToString();
                    return;
                }
                intent.Confidence = 0.2;
                intent.ClarifyingQuestion = $"No {what} found in the searched floor(s).";
                intent.Report = report.Append(intent.ClarifyingQuestion).ToString();
                return;
            }
            // Hits are ordered like the section candidates: the active document's floor first,
            // then by level.
            hits = hits.OrderByDescending(h => IsActive(h.m)).ThenBy(h => h.m.Target.Level).ToList();
            // Files are deduplicated. Handles are added only for kinds that carry one, such as
            // columns, walls and structure.
            foreach (var (m, w, at, handle) in hits)
            {
                string f = m.Target.File.Length == 0 ? "host" : m.Target.File;
                if (!intent.TargetFiles.Contains(f)) intent.TargetFiles.Add(f);
                if (handle.Length > 0) intent.TargetHandles.Add(handle);
                intent.TargetPoints.Add(at);
                report.AppendLine($"  {w}  @({at.X:0},{at.Y:0})");
            }
            // The header goes in front of the listed lines. "(s)" becomes "" or "s", for example
            // "Found 1 door:" or "Found 3 doors:".
            report.Insert(0, $"Found {hits.Count} {what}(s):\n".Replace("(s)", hits.Count == 1 ? "" : "s"));
            // Clarifying-question rule applies to EVERY action whose target is ambiguous. Plural intent ("every…", feature words) is never ambiguous; otherwise >1 match → ask.
            if (!p.Plural && hits.Count > 1 && intent.Action != "query" && !createNew)
            {
                intent.Confidence = 0.5;
                intent.ClarifyingQuestion = $"Which {what}? " + string.Join("; ", hits.Select((h, i) => $"[{i + 1}] {h.what}"));
                report.AppendLine(intent.ClarifyingQuestion);
            }
            else intent.Confidence = 0.9;
            intent.IntendedChange = createNew ? $"create a new {what} ({hits.Count} existing listed for context)" : $"{intent.Action} {hits.Count} {what}(s)";
            // A query always takes the tool-call path. Otherwise the path depends on whether
            // ToolFor knows the label, for example "kitchen room" maps to CCROOM.
            intent.ProposedPath = ToolFor(what) != null || intent.Action == "query" ? "tool-call" : "lisp-editorial";
            intent.Report = "DRY-RUN — no changes made.\n" + report.ToString();
        }

        private static bool IsActive(FloorModel m)
        {
            try
            {
                // Any exception, for example when no document context is available, is treated as
                // "not active" by the catch below.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The active document's full file path is compared with the floor's AbsPath,
                // ignoring case.
                return doc != null && string.Equals(System.IO.Path.GetFullPath(doc.Database.Filename), m.Target.AbsPath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// This returns the middle vertex by index. Three points give index 1, and two points give
        /// index 1, which is the second end.
        /// </summary>
        private static Point3d MidPoint(List<Point3d> pts) =>
            pts.Count == 0 ? Point3d.Origin : pts[pts.Count / 2];

        /// <summary>Which registered command answers this object type — so a request resolves to a drawing call. Pure lookup.</summary>
        public static string ToolFor(string type) { switch ((type ?? "").ToLowerInvariant()) {
            // The type is lower-cased before the switch. A null result means no registered
            // command, which callers turn into the lisp-editorial path.
            case "column": return "CCCOL"; case "wall": return "CCWALL"; case "door": return "CCDOOR";
            case "window": return "CCWINDOW"; case "stair": return "CCSTAIR"; case "beam": return "CCBEAM"; case "slab": return "CCSLAB"; case "parapet": return "CCPARAPET";
            case "room": case "kitchen room": return "CCROOM"; case "section": return "CCSECTION"; case "elevation": return "CCELEVATION";
            // Any other type ending in "room" maps to CCROOM. This check runs on the string before
            // lower-casing, so it is case-sensitive.
            default: return type != null && type.EndsWith("room") ? "CCROOM" : null; }}
    }
}

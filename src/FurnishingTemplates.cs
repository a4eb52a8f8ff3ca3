using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    /// <summary>
    /// Per-room-type furnishing templates: the standard furniture for each room
    /// type and how it is laid out. Roles are family or preset ids; preset-only
    /// items are dropped when they do not resolve.
    /// </summary>
    public static class FurnishingTemplates
    {
        /// <summary>
        /// Built once when the class is first touched; keys compare without case, so "Kitchen" and
        /// "kitchen" find the same template.
        /// </summary>
        private static readonly Dictionary<string, FurnishingTemplate> ByRoomType = Build();

        /// <summary>The template for a room type, or null when it has none.</summary>
        public static FurnishingTemplate For(string roomType)
        {
            FurnishingTemplate t;
            // A null room type returns null rather than throwing, since TryGetValue would throw on
            // a null key.
            return roomType != null && ByRoomType.TryGetValue(roomType, out t) ? t : null;
        }

        /// <summary>True when the catalogue has a template for the room type.</summary>
        public static bool Has(string roomType)
        {
            // Same null guard as For: ContainsKey throws on a null key.
            return roomType != null && ByRoomType.ContainsKey(roomType);
        }

        /// <summary>Every room type that has a template, in definition order.</summary>
        public static IEnumerable<string> RoomTypes => ByRoomType.Keys;

        /// <summary>
        /// Short factory so each template line reads as role, rule, priority plus only the options
        /// that differ from the defaults.
        /// </summary>
        private static TemplateItem It(string role, PlacementRule rule, int prio,
            int count = 1, double clr = 0, bool face = false, bool tile = false)
        {
            return new TemplateItem
            {
                Role = role, Rule = rule, Priority = prio,
                Count = count, Clearance = clr, FaceInto = face, TileHatch = tile
            };
        }

        private static Dictionary<string, FurnishingTemplate> Build()
        {
            // A later Add with the same room type replaces the earlier entry instead of throwing.
            var d = new Dictionary<string, FurnishingTemplate>(StringComparer.OrdinalIgnoreCase);
            void Add(FurnishingTemplate t) => d[t.RoomType] = t;

            // ---- plumbing group: the wash basin carries the tile hatch hint.
            Add(new FurnishingTemplate { RoomType = "toilet", FloorTileHatch = true, Items =
            {
                It("wc", PlacementRule.AgainstWall, 1),
                It("washbasin", PlacementRule.AgainstWall, 2, tile: true),
                It("shower", PlacementRule.Corner, 3, clr: 600),
                It("mirror", PlacementRule.WallMounted, 4)
            }});

            // ---- kitchen: the preset-only counter covers the loose base,
            //      sink, hob and overhead pieces when it resolves; those
            //      roles remain as the fallback.
            Add(new FurnishingTemplate { RoomType = "kitchen", FloorTileHatch = true, Items =
            {
                new TemplateItem
                {
                    // Shares priority 1 with kitchen-base; when the counter resolves to a preset,
                    // kitchen-base, sink, hob and kitchen-overhead are removed by EffectiveItems.
                    Role = "kitchen-counter", Rule = PlacementRule.AgainstWall, Priority = 1,
                    PresetOnly = true, Covers = new[] { "kitchen-base", "sink", "hob", "kitchen-overhead" }
                },
                It("kitchen-base", PlacementRule.CounterRun, 1, count: 0, tile: true),
                It("sink", PlacementRule.AgainstWall, 2),
                It("hob", PlacementRule.AgainstWall, 3, clr: 300),
                It("fridge", PlacementRule.AgainstWall, 4),
                It("kitchen-overhead", PlacementRule.CounterRun, 5, count: 0)
            }});

            // ---- bedrooms: the bed centred with clearance, the rest on the walls.
            Add(new FurnishingTemplate { RoomType = "bedroom", Items =
            {
                It("bed-double", PlacementRule.Centered, 1, clr: 600, face: true),
                It("wardrobe", PlacementRule.AgainstWall, 2),
                It("bedside-table", PlacementRule.AgainstWall, 3, count: 2),
                It("tv", PlacementRule.WallMounted, 4, face: true)
            }});
            // Same layout as bedroom, differing only in the bed role.
            Add(new FurnishingTemplate { RoomType = "master-bed", Items =
            {
                It("bed-king", PlacementRule.Centered, 1, clr: 600, face: true),
                It("wardrobe", PlacementRule.AgainstWall, 2),
                It("bedside-table", PlacementRule.AgainstWall, 3, count: 2),
                It("tv", PlacementRule.WallMounted, 4, face: true)
            }});

            // ---- living / conference / meeting ----
            Add(new FurnishingTemplate { RoomType = "living", Items =
            {
                It("sofa", PlacementRule.AgainstWall, 1, face: true),
                It("coffee-table", PlacementRule.Centered, 2),
                It("tv", PlacementRule.WallMounted, 3, face: true),
                It("console", PlacementRule.AgainstWall, 4),
                It("chair", PlacementRule.Free, 5, count: 2, face: true)
            }});
            // Six chairs on the perimeter with 150 clearance around the centred table.
            Add(new FurnishingTemplate { RoomType = "dining", Items =
            {
                It("dining-table", PlacementRule.Centered, 1),
                It("chair", PlacementRule.Perimeter, 2, count: 6, clr: 150)
            }});
            Add(new FurnishingTemplate { RoomType = "conference", Items =
            {
                It("conference-table", PlacementRule.Centered, 1),
                It("chair", PlacementRule.Perimeter, 2, count: 8, clr: 150),
                It("tv", PlacementRule.WallMounted, 3, face: true)
            }});

            // ---- clinical ----
            Add(new FurnishingTemplate { RoomType = "icu", FloorTileHatch = true, Items =
            {
                It("bed-single", PlacementRule.AgainstWall, 1, clr: 800, face: true),
                It("washbasin", PlacementRule.AgainstWall, 2),
                It("chair", PlacementRule.AgainstWall, 3)
            }});
            // Count 0 on a GridUnit item: the number of chairs is not fixed here.
            Add(new FurnishingTemplate { RoomType = "waiting", Items =
            {
                It("chair", PlacementRule.GridUnit, 1, count: 0, clr: 700),
                It("coffee-table", PlacementRule.Centered, 2),
                It("plant", PlacementRule.Corner, 3)
            }});

            // ---- open grid rooms: no anchor wall, units tiled in rows.
            Add(new FurnishingTemplate { RoomType = "workstations", Strategy = FurnishStrategy.Grid,
                GridGapX = 400, GridGapY = 1200,
                Note = "Desks tiled with a 1200 mm circulation gap between rows.", Items =
            {
                It("desk", PlacementRule.GridUnit, 1, count: 0, clr: 800),
            }});
            // GridGapX of 0 leaves stalls side by side; the 6000 row gap is the drive aisle the
            // note asks for.
            Add(new FurnishingTemplate { RoomType = "parking-lot", Strategy = FurnishStrategy.Grid,
                GridGapX = 0, GridGapY = 6000,
                Note = "Stalls 2500×5000 (accessible 3600×5000); drive aisle ≥ 6000 between rows.", Items =
            {
                It("car", PlacementRule.GridUnit, 1, count: 0)
            }});
            Add(new FurnishingTemplate { RoomType = "solar-grid", Strategy = FurnishStrategy.Grid,
                GridGapX = 200, GridGapY = 1500,
                Note = "Panels in rows; tilt 10–30°, row spacing per latitude to avoid self-shading.", Items =
            {
                It("solar-panel", PlacementRule.GridUnit, 1, count: 0)
            }});

            return d;
        }

        /// <summary>
        /// The template's items with covered items removed (a preset-only
        /// item that resolves to a preset displaces the pieces it covers)
        /// and unresolved preset-only items dropped.
        /// </summary>
        public static List<TemplateItem> EffectiveItems(FurnishingTemplate t)
        {
            // Works on a copy so the catalogue template keeps every item for later calls.
            var items = new List<TemplateItem>(t.Items);
            // Iterates the original list while removing from the copy, so removals never disturb
            // the loop.
            foreach (var pick in t.Items)
            {
                if (!pick.PresetOnly) continue;
                var resolved = PresetRouting.Resolve(pick.Role);
                // The ReferenceEquals check keeps the pick itself even if it were to list its own
                // role among those it covers.
                if (resolved != null && resolved.IsPreset)
                    items.RemoveAll(x => !ReferenceEquals(x, pick)
                        && pick.Covers.Contains(x.Role, StringComparer.OrdinalIgnoreCase));
                else
                    items.Remove(pick); // no preset: drop
            }
            // Items keep their definition order; callers sort by Priority when they need it.
            return items;
        }

        /// <summary>
        /// Templates that name a missing non-preset role. Preset-only picks
        /// are the fallback contract and are not orphans, so they are excluded.
        /// </summary>
        public static List<(string RoomType, string Role)> Validate()
        {
            // Preset-only items are skipped because dropping them when unresolved is the intended
            // fallback.
            var bad = new List<(string, string)>();
            foreach (var t in ByRoomType.Values)
                foreach (var item in t.Items)
                    if (!item.PresetOnly && PresetRouting.Resolve(item.Role) == null)
                        bad.Add((t.RoomType, item.Role));
            return bad;
        }

        /// <summary>Human readable listing of a template.</summary>
        public static string Describe(string roomType)
        {
            var t = For(roomType);
            if (t == null) return "No furnishing template for '" + roomType + "'.";
            var sb = new System.Text.StringBuilder();
            // Heading example: display name, the key in brackets, then the strategy, e.g. "…
            // [kitchen] — " followed by the strategy.
            sb.Append($"{RoomTaxonomy.Display(roomType)} [{roomType}] — {t.Strategy}");
            if (t.FloorTileHatch) sb.Append(" + floor tile");
            sb.AppendLine();
            // Lists by priority; OrderBy is stable, so equal priorities keep their definition
            // order.
            foreach (var i in t.Items.OrderBy(i => i.Priority)) sb.AppendLine("    " + i);
            if (!string.IsNullOrEmpty(t.Note)) sb.AppendLine("    note: " + t.Note);
            // TrimEnd removes the final line break so callers can add their own.
            return sb.ToString().TrimEnd();
        }
    }
}

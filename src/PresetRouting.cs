using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    /// <summary>
    /// Single source of preset->catalogue routing: normalises a requested role to its canonical
    /// family and picks the catalogue component carrying it.
    /// </summary>
    public static class PresetRouting
    {
        /// <summary>
        /// Keys must already be in normalised form (lower-case, hyphenated), since lookups use the
        /// output of Canonical. Values are family ids, not aliases, so lookup is a single step with
        /// no chaining.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Fixture, furniture and appliance aliases.
            { "toilet", "wc" }, { "water-closet", "wc" }, { "loo", "wc" },
            { "basin", "washbasin" }, { "lavatory", "washbasin" }, { "vanity", "washbasin" }, { "wash-basin", "washbasin" },
            { "couch", "sofa" }, { "settee", "sofa" },
            { "bed", "bed-double" }, { "double-bed", "bed-double" }, { "queen", "bed-double" }, { "king", "bed-king" }, { "king-bed", "bed-king" }, { "single-bed", "bed-single" },
            { "counter", "kitchen-counter" }, { "kitchen-layout", "kitchen-counter" },
            { "base-cabinet", "kitchen-base" }, { "cabinet", "kitchen-base" },
            { "overhead", "kitchen-overhead" }, { "wall-cabinet", "kitchen-overhead" }, { "overhead-cabinet", "kitchen-overhead" },
            { "cooktop", "hob" }, { "stove", "hob" }, { "range", "hob" },
            { "refrigerator", "fridge" }, { "freezer", "fridge" },
            { "television", "tv" },
            // Parking alias group.
            { "parking", "car" }, { "vehicle", "car" }, { "stall", "car" }, { "parking-stall", "car" },
            // Solar panel alias group.
            { "pv", "solar-panel" }, { "panel", "solar-panel" }, { "solar", "solar-panel" },
            // Furniture aliases (table -> dining-table).
            { "table", "dining-table" }, { "dining", "dining-table" }, { "conference", "conference-table" }, { "coffee", "coffee-table" },
            { "tub", "bathtub" }, { "bath", "bathtub" },
            { "closet", "wardrobe" }, { "almirah", "wardrobe" }, { "cupboard", "wardrobe" }
        };

        /// <summary>Map any alias to its canonical kind id (or return the normalised input if no alias).</summary>
        public static string Canonical(string role)
        {
            // Null, empty or whitespace roles are returned unchanged, not normalised.
            if (string.IsNullOrWhiteSpace(role)) return role;
            // Spaces and underscores become hyphens after lower-casing, so "Water Closet" and
            // "water_closet" both match the "water-closet" alias. Unknown roles come back in this
            // normalised form rather than as given.
            string key = role.Trim().ToLowerInvariant().Replace(' ', '-').Replace("_", "-");
            return Aliases.TryGetValue(key, out string canonical) ? canonical : key;
        }

        /// <summary>
        /// Resolve a preset to the catalogue component carrying it. Prefers a type tagged as a preset,
        /// then any other component of the family, then the family's first entry.
        /// </summary>
        public static IComponentType Resolve(string role)
        {
            List<IComponentType> pool = TypeCatalog.ForFamily(Canonical(role)).OfType<IComponentType>().ToList();
            // A role with no catalogue family, or a family with no component types, yields null.
            if (pool.Count == 0) return null;
            // Both predicates together cover every element, so the final pool[0] fallback is never
            // reached once the pool is non-empty.
            return pool.FirstOrDefault(t => t.IsPreset) ?? pool.FirstOrDefault(t => !t.IsPreset) ?? pool[0];
        }

        /// <summary>True when the role resolves to a concrete component.</summary>
        public static bool TryResolvePreferred(string role, out IComponentType type)
        {
            type = Resolve(role);
            return type != null;
        }

        /// <summary>Every role the router can satisfy, for agent discovery and validation.</summary>
        public static List<string> AllRoles()
        {
            var roles = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in TypeCatalog.Families())
            {
                // A family with entries but no IComponentType is left out, matching what Resolve
                // can actually return.
                if (TypeCatalog.ForFamily(f).Any(t => t is IComponentType))
                    roles.Add(f);
            }
            // Sorted case-insensitively, so the list order is stable.
            return roles.ToList();
        }
    }
}

/*
 * Defines the room-type vocabulary: building types that each list their own room-type keys, a list
 * of common spaces shared by all buildings, and one case-insensitive key-to-label table. Every key
 * listed in a building's own types or in the common spaces has a label there. The lookups compare
 * keys ignoring case. Display and BuildingDisplay fall back to the raw key, Building returns null
 * for an unknown key, and RoomTypesFor combines own and common types into the list offered for a
 * building.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    // Building types & room taxonomy. Key vocabulary is frozen API; display
    // labels can change freely.
    public sealed class BuildingType
    {
        /// <summary>
        /// Matched ignoring case by Building and BuildingDisplay; building keys are separate from
        /// room-type keys, so "parking" appears in both lists.
        /// </summary>
        public string Key;
        public string Display;
        /// <summary>
        /// Listed ahead of the common spaces by RoomTypesFor.
        /// </summary>
        public string[] OwnRoomTypes;
    }

    public static class RoomTaxonomy
    {
        /// <summary>
        /// Appended after a building's own types, skipping any the building already lists.
        /// </summary>
        public static readonly string[] CommonSpaces = {
            "toilet", "kitchen", "conference", "meeting", "waiting", "lobby",
            "corridor", "stair-core", "store", "server-room", "icu",
            "parking-lot", "solar-grid", "water-tank", "mep-shaft"
        };

        public static readonly BuildingType[] Buildings = {
            new BuildingType { Key = "residential", Display = "Residential",
                OwnRoomTypes = new[] { "living", "dining", "master-bed", "bedroom", "kitchen", "toilet", "balcony", "study", "store" } },
            new BuildingType { Key = "hotel", Display = "Hotel",
                OwnRoomTypes = new[] { "guest-room", "lounge", "lobby", "restaurant", "bar", "conference", "spa", "boh" } },
            new BuildingType { Key = "hospital", Display = "Hospital / Healthcare",
                OwnRoomTypes = new[] { "ward", "icu", "ot", "consultation", "waiting", "nurse-station", "pharmacy", "toilet" } },
            new BuildingType { Key = "office", Display = "Office / Commercial",
                OwnRoomTypes = new[] { "workstations", "cabin", "conference", "meeting", "reception", "pantry", "server-room", "toilet" } },
            new BuildingType { Key = "gym", Display = "Gym / Fitness",
                OwnRoomTypes = new[] { "workout", "cardio", "free-weights", "locker", "reception", "shower-toilet" } },
            new BuildingType { Key = "retail", Display = "Retail / Mall",
                OwnRoomTypes = new[] { "shop", "food-court", "atrium", "toilet", "parking" } },
            new BuildingType { Key = "education", Display = "Education",
                OwnRoomTypes = new[] { "classroom", "lab", "library", "auditorium", "staff-room" } },
            new BuildingType { Key = "parking", Display = "Parking / Infra",
                OwnRoomTypes = new[] { "parking-lot", "bike-parking", "ramp", "ev-bay" } },
        };

        // One table of key → display label.
        static readonly Dictionary<string, string> Displays = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["living"]="Living", ["dining"]="Dining", ["master-bed"]="Master bedroom",
            ["bedroom"]="Bedroom", ["kitchen"]="Kitchen", ["toilet"]="Toilet / Bath",
            ["balcony"]="Balcony", ["study"]="Study", ["store"]="Store",
            ["guest-room"]="Guest room", ["lounge"]="Sitting / Lounge",
            ["lobby"]="Lobby / Reception", ["restaurant"]="Restaurant", ["bar"]="Bar",
            ["conference"]="Conference hall", ["spa"]="Spa", ["boh"]="Back-of-house",
            ["ward"]="Ward", ["icu"]="ICU", ["ot"]="Operating theatre",
            ["consultation"]="Consultation", ["waiting"]="Waiting area",
            ["nurse-station"]="Nurse station", ["pharmacy"]="Pharmacy",
            ["workstations"]="Open workstations", ["cabin"]="Private cabin",
            ["meeting"]="Meeting room", ["reception"]="Reception / Waiting",
            ["pantry"]="Pantry", ["server-room"]="Server room",
            ["workout"]="Workout floor", ["cardio"]="Cardio", ["free-weights"]="Free weights",
            ["locker"]="Locker room", ["shower-toilet"]="Shower / Toilet",
            ["shop"]="Shop unit", ["food-court"]="Food court", ["atrium"]="Atrium",
            ["parking"]="Parking",
            ["classroom"]="Classroom", ["lab"]="Lab", ["library"]="Library",
            ["auditorium"]="Auditorium", ["staff-room"]="Staff room",
            ["parking-lot"]="Parking lot", ["bike-parking"]="Bike parking",
            ["ramp"]="Ramp", ["ev-bay"]="EV bay",
            // Common infrastructure/circulation spaces.
            ["corridor"]="Corridor / Circulation", ["stair-core"]="Lift / Stair core",
            ["solar-grid"]="Solar-panel grid", ["water-tank"]="Water tank",
            ["mep-shaft"]="MEP shaft",
        };

        /// <summary>
        /// A null or empty key gives "". A key without a label comes back unchanged, so "gallery"
        /// stays "gallery". Matching ignores case, so "TOILET" gives "Toilet / Bath".
        /// </summary>
        public static string Display(string roomTypeKey)
            => string.IsNullOrEmpty(roomTypeKey) ? ""
               : (Displays.TryGetValue(roomTypeKey, out var d) ? d : roomTypeKey);

        /// <summary>
        /// Returns the key itself when no building matches, and null for a null key.
        /// </summary>
        public static string BuildingDisplay(string key)
            => Buildings.FirstOrDefault(b => string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase))?.Display ?? key;

        /// <summary>
        /// Null when no building has this key, which RoomTypesFor treats as common spaces only.
        /// </summary>
        public static BuildingType Building(string key)
            => Buildings.FirstOrDefault(b => string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase));

        // Own types first, then the common spaces that apply to any building.
        public static List<string> RoomTypesFor(string buildingKey)
        {
            var b = Building(buildingKey);
            var types = new List<string>();
            if (b != null) types.AddRange(b.OwnRoomTypes);
            // For "residential": 9 own types, then the 15 common spaces minus toilet, kitchen and
            // store already present, giving 21. Contains here is case-sensitive, which works
            // because every key is lowercase.
            foreach (var c in CommonSpaces)
                if (!types.Contains(c)) types.Add(c);
            return types;
        }

        // False = an invented key; callers should reject it rather than store
        // an unlabelled orphan.
        public static bool IsKnownRoomType(string key) => Displays.ContainsKey(key ?? "");
    }
}

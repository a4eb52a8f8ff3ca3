namespace FentaLix
{
    // Flat room-type list offered by CCROOM's type prompt; display names of
    // keys come from the room taxonomy.
    public static class RoomTypes
    {
        /// <summary>
        /// Keys are stored on records; display names are only used to build prompt keywords.
        /// </summary>
        public static readonly (string Key, string Display)[] Stub = new[]
        {
            ("living", "Living"), ("dining", "Dining"), ("bedroom", "Bedroom"), ("master-bed", "Master bed"),
            ("kitchen", "Kitchen"), ("toilet", "Toilet / Bath"), ("balcony", "Balcony"), ("study", "Study"),
            ("store", "Store"), ("office", "Office"), ("corridor", "Corridor"), ("other", "Other"),
        };

        /// <summary>
        /// Goes through the taxonomy, so keys outside the taxonomy are displayed however the
        /// taxonomy displays them.
        /// </summary>
        public static string Display(string key) => RoomTaxonomy.Display(key);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    /// <summary>
    /// Registry of the object types (doors, windows, components, presets) keyed by
    /// (family, key). Families keep their registration order, so the first type registered
    /// for a family is its default.
    /// </summary>
    public static class TypeCatalog
    {
        private static readonly List<IObjectType> types = new List<IObjectType>();

        /// <summary>A type with the same family and key replaces the earlier one in place.</summary>
        public static void Register(IObjectType t)
        {
            int i = types.FindIndex(x => Same(x, t.Family, t.Key));
            if (i >= 0) types[i] = t; else types.Add(t);
        }

        public static void Unregister(string family, string key) => types.RemoveAll(x => Same(x, family, key));

        public static IObjectType Get(string family, string key) => types.FirstOrDefault(x => Same(x, family, key));

        public static IEnumerable<IObjectType> ForFamily(string family) =>
            types.Where(x => string.Equals(x.Family, family, StringComparison.OrdinalIgnoreCase)).ToList();

        public static IObjectType Default(string family) => ForFamily(family).FirstOrDefault();

        public static IEnumerable<string> Families() =>
            types.Select(x => x.Family).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        private static bool Same(IObjectType t, string family, string key) =>
            string.Equals(t.Family, family, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One-time registration of every built-in type: doors, windows, then the component catalogue.</summary>
    public static class MelbelixTypes
    {
        private static bool done;

        public static void RegisterAll()
        {
            if (done) return;
            done = true;
            // the first door and window registered are the families' defaults
            foreach (IObjectType t in new IObjectType[]
            {
                new ProceduralDoorSingle(), new ProceduralDoorDouble(), new ProceduralDoorSliding(),
                new ProceduralDoorPocket(), new ProceduralDoorOpening(),
                new ProceduralWindowFixed(), new ProceduralWindowSliding(), new ProceduralWindowCasement(),
                new ProceduralWindowDoubleCasement(), new ProceduralWindowBay(), new ProceduralWindowPocket(),
                new ProceduralWindowOpening(),
            })
                TypeCatalog.Register(t);
            ComponentCatalog.RegisterAll();
        }
    }
}

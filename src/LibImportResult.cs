/*
 * Describes how each library item was routed. Skip builds a non-placing result that carries only a
 * reason. To builds a placing result with a role, hint and layer. LibImportResult keeps running
 * counts plus every name paired with its route.
 */
using System.Collections.Generic;

namespace FentaLix
{
    public struct RouteResult
    {
        public bool Place;
        public string Role;
        public PlacementHint Hint;
        public string Layer;
        public string Reason;

        public static RouteResult Skip(string why) =>
            new RouteResult { Place = false, Reason = why };

        /// <summary>
        /// The role is copied into Reason, so placed results report their role where skipped ones
        /// report why.
        /// </summary>
        public static RouteResult To(string role, PlacementHint hint, string layer) =>
            new RouteResult { Place = true, Role = role, Hint = hint, Layer = layer, Reason = role };
    }

    public sealed class LibImportResult
    {
        public int Registered;
        public int Skipped;
        public int Failed;
        public readonly List<(string, RouteResult)> All = new List<(string, RouteResult)>();
    }
}

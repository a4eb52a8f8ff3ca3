using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FentaLix
{
    /// <summary>
    /// Named tool → C# handler.
    /// </summary>
    internal static partial class ToolRegistry
    {
        // arg readers — local; the model may send booleans as JSON strings
        private static bool Bool(JsonObject o, string key, bool def)
        {
            // A missing key and an explicit JSON null both return the default.
            if (!o.TryGetPropertyValue(key, out var n) || n == null) return def;
            // A JSON string or number throws here, so the fallback compares the node's text; only
            // "true" in any case gives true, and any other string yields false, not the default.
            try { return n.GetValue<bool>(); }
            catch { return string.Equals(n.ToString(), "true", StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Returned text is always trimmed, but the default is returned as given.
        /// </summary>
        private static string Str(JsonObject o, string key, string def = "")
        {
            if (!o.TryGetPropertyValue(key, out var n) || n == null) return def;
            // A non-string node such as a number is converted through its JSON text instead of
            // failing; a null string value returns the default.
            try { return n.GetValue<string>()?.Trim() ?? def; }
            catch { return n.ToString().Trim(); }
        }
        /// <summary>
        /// Unrecognized, empty or null input maps to South, the same fallback as Face, so a bad
        /// direction never throws.
        /// </summary>
        private static ViewDir ParseDir(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "north" or "n" => ViewDir.North,
            "east" or "e" => ViewDir.East,
            "west" or "w" => ViewDir.West,
            _ => ViewDir.South,
        };

        // ---------- orientation-tool helpers ----------

        /// <summary>Normalize a face name to one of the four cardinal faces; anything
        /// unrecognized falls back to South.</summary>
        private static string Face(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "north" or "n" => "North",
            "east" or "e" => "East",
            "west" or "w" => "West",
            _ => "South",
        };

        // tools that do not change the drawing
        private static readonly HashSet<string> NonMutating = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "read_drawing", "resolve_target", "analyze_circulation", "check_adjacency", "check_clearances",
            "score_placement", "propose_placements", "update_views", "read_lsp_script", "read_lsp_region",
            "ask_user", "ingest_review", "ingest_stage", "generate_layout", "critique_plan",
        };

        // tools that stage their work
        private static readonly HashSet<string> StagingTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ingest_image_plan", "export_sheets",
        };

        // tools that run off the main thread
        private static readonly HashSet<string> OffMain = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ingest_image_plan",
        };
    }
}

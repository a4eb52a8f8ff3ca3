using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// The project's registry: its name, the host drawing, one entry per floor file and one per
    /// shared component file. File names are relative to the project folder (the host's folder).
    /// </summary>
    public class ProjectManifest
    {
        public string Project { get; set; } = "";
        public string Host { get; set; } = "";
        public List<FloorEntry> Floors { get; } = new List<FloorEntry>();
        public List<ComponentEntry> Components { get; } = new List<ComponentEntry>();

        /// <summary>The floor entry of that level, or null.</summary>
        public FloorEntry Floor(int level) => Floors.FirstOrDefault(f => f.Level == level);
    }

    /// <summary>One floor: its level, file, heights and where its xref sits in the host.</summary>
    public class FloorEntry
    {
        public int Level { get; set; }
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public double FFL { get; set; }
        public double Height { get; set; }
        public Point3d Insert { get; set; }
    }

    /// <summary>A component file shared between floors; UsedBy lists the levels that reference it.</summary>
    public class ComponentEntry
    {
        public string File { get; set; } = "";
        public List<int> UsedBy { get; } = new List<int>();
    }

    /// <summary>The manifest as JSON: the sidecar file next to the host and its copy in the host's NOD.</summary>
    internal static class ManifestJson
    {
        /// <summary>The manifest in the text, or null when the text is not a JSON object. Missing fields take defaults.</summary>
        public static ProjectManifest Parse(string json)
        {
            if (!(JsonNode.Parse(json) is JsonObject o)) return null;
            var m = new ProjectManifest { Project = Str(o, "project"), Host = Str(o, "host") };
            if (o["floors"] is JsonArray floors)
                foreach (var f in floors.OfType<JsonObject>())
                {
                    var p = f["insert"] as JsonArray;
                    m.Floors.Add(new FloorEntry
                    {
                        Level = (int)Num(f, "level"), Name = Str(f, "name"), File = Str(f, "file"),
                        FFL = Num(f, "ffl"), Height = Num(f, "height"),
                        Insert = p != null && p.Count >= 2
                            ? new Point3d((double)p[0], (double)p[1], p.Count > 2 ? (double)p[2] : 0) : Point3d.Origin,
                    });
                }
            if (o["components"] is JsonArray comps)
                foreach (var c in comps.OfType<JsonObject>())
                {
                    var e = new ComponentEntry { File = Str(c, "file") };
                    if (c["usedBy"] is JsonArray used) e.UsedBy.AddRange(used.Select(u => (int)u));
                    m.Components.Add(e);
                }
            return m;
        }

        public static string Write(ProjectManifest m)
        {
            var floors = new JsonArray();
            foreach (var f in m.Floors)
                floors.Add(new JsonObject
                {
                    ["level"] = f.Level, ["name"] = f.Name, ["file"] = f.File, ["ffl"] = f.FFL, ["height"] = f.Height,
                    ["insert"] = new JsonArray(f.Insert.X, f.Insert.Y, f.Insert.Z),
                });
            var comps = new JsonArray();
            foreach (var c in m.Components)
                comps.Add(new JsonObject { ["file"] = c.File, ["usedBy"] = new JsonArray(c.UsedBy.Select(i => (JsonNode)i).ToArray()) });
            var o = new JsonObject { ["project"] = m.Project, ["host"] = m.Host, ["floors"] = floors, ["components"] = comps };
            return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string s) ? s : "";
        static double Num(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out double d) ? d : 0;
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace FentaLix.Tests
{
    public class BrainKbTests
    {
        [Fact]
        public void CcBrainKb_seeds_the_users_rules_file_from_the_built_in_rules_once_and_opens_it()
        {
            string home = Path.Combine(Path.GetTempPath(), "fentalix-kb-" + Guid.NewGuid().ToString("N"));
            string prior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                string file = Path.Combine(home, "FentaLix", "architect-rules.json");
                string said = Cad.Run("CCBRAINKB");

                Assert.Contains("Created " + file + " seeded with the built-in rules.", said);
                Assert.Contains("architect-rules.json opened", said);
                var rules = JsonNode.Parse(File.ReadAllText(file))["rules"].AsArray();
                var categories = rules.Select(r => (string)r["category"]).Distinct().ToList();
                foreach (var c in new[] { "staircase", "circulation", "adjacency", "clearance", "room-size", "structural" })
                    Assert.Contains(c, categories);
                Assert.Contains(rules, r => (string)r["id"] == "STAIR-01" && (double)r["values"]["min_width_mm"] == 900);

                // A second run keeps the user's edits.
                File.WriteAllText(file, "{ \"rules\": [] }");
                said = Cad.Type("CCBRAINKB");
                Assert.DoesNotContain("Created", said);
                Assert.Equal("{ \"rules\": [] }", File.ReadAllText(file));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", prior);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class AgentTests
    {
        [Fact]
        public void CcAgent_names_provider_model_and_credentials_and_the_page_gets_the_status_when_ready()
        {
            Agent.ApiLane(key: "");
            string said = Cad.Run("CCAGENT");
            Assert.Contains("Drariza AI — provider api, model claude-sonnet-5\n  credentials: no Anthropic API key", said);
            Assert.Contains("window.onBridge", Agent.Page.Html);

            Agent.ApiLane();
            var status = Assert.Single(Agent.Say(Agent.Web("ready")).Of("status"));
            Assert.Equal("api", status["provider"]!.GetValue<string>());
            Assert.Equal("claude-sonnet-5", status["model"]!.GetValue<string>());
            Assert.True(status["credentials_ok"]!.GetValue<bool>());
        }

        [Fact]
        public void A_chat_turn_in_each_lane_runs_the_returned_tools_and_ends_with_the_text_and_without_credentials_is_refused()
        {
            Cad.Run();
            Agent.ApiLane();
            int direct = Agent.Count("POST /v1/messages 200");
            var said = Agent.Chat("draw_wall {'points':[[0,0],[5000,0]]}");
            Assert.Equal(("draw_wall", true, "wall drawn: 2 points, width 200, EXT-WALLS"), said.Tools().Single());
            Assert.Contains(said.Of("text"), e => e["content"]!.GetValue<string>() == "draw_wall: wall drawn: 2 points, width 200, EXT-WALLS");
            Assert.Single(said.Of("done"));
            Assert.Equal(direct + 2, Agent.Count("POST /v1/messages 200"));

            Agent.GatewayLane();
            Agent.Say(Agent.Web("login"));
            int turns = Agent.Count("POST /v1/turn 200");
            said = Agent.Chat("draw_wall {'points':[[0,2000],[5000,2000]],'role':'interior'}");
            Assert.True(said.Tools().Single().Ok);
            Assert.Equal(turns + 2, Agent.Count("POST /v1/turn 200"));
            Assert.Equal(2, WallTests.Masters().Count);

            // The subscription lane sends the token the claude command line's sign-in stored.
            string claude = Path.Combine(Path.GetTempPath(), "fentalix-claude-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(claude);
            File.WriteAllText(Path.Combine(claude, ".credentials.json"), "{\"claudeAiOauth\":{\"accessToken\":\"sk-ant-oat-test\",\"expiresAt\":" +
                System.DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds() + "}}");
            Agent.ApiLane(key: "");
            System.Environment.SetEnvironmentVariable("MELBELIX_LLM_PROVIDER", "subscription");
            System.Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", claude);
            try { Assert.True(Agent.Chat("read_drawing {}").Tools().Single().Ok); }
            finally { System.Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", null); }
            Assert.Equal(direct + 4, Agent.Count("POST /v1/messages 200"));

            Agent.ApiLane(key: "");
            said = Agent.Chat("draw_wall {'points':[[0,4000],[5000,4000]]}");
            Assert.StartsWith("no Anthropic API key", said.Of("error").Single()["error"]!.GetValue<string>());
            Assert.Empty(said.Tools());
            Assert.Equal(2, WallTests.Masters().Count);
        }

        [Fact]
        public void Every_tool_is_reached_through_chat_turns_on_input_made_for_it()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fentalix-agent-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            Cad.Run("SAVEAS " + Path.Combine(dir, "house.dwg"));
            Agent.ApiLane();
            // The walls first: until they exist, the dry run of a message naming columns or rooms asks
            // which, and its mutating tools wait for a decisive resolve_target.
            var all = Agent.Chat(
                "draw_wall {'points':[[0,0],[8000,0],[8000,6000],[0,6000],[0,0]]}",
                "draw_wall {'points':[[4000,0],[4000,6000]],'role':'interior'}");
            all.AddRange(Agent.Chat(
                "resolve_target {'request':'every corner of the plan'}",
                "edit_wall {'at':[[4000,3000]],'points':[[4500,0],[4500,6000]]}",
                "add_door {'x':4500,'y':2000}",
                "add_window {'x':2000,'y':0}",
                "swap_opening {'x':4500,'y':2000,'width':1000}",
                "add_window {'x':6000,'y':6000}",
                "delete_opening {'x':6000,'y':6000}",
                "create_column_layout {'points':[[0,0],[8000,0]]}",
                "delete_columns {'points':[[8000,0]]}",
                "draw_beam {'points':[[0,6000],[8000,6000]]}",
                "draw_slab {'points':[[0,0],[8000,0],[8000,6000],[0,6000]]}",
                "draw_grid {'xs':[0,8000],'ys':[0,6000]}",
                "delete_grid {'x1':7000,'y1':-3000,'x2':9000,'y2':7000}",
                "draw_section {'x1':-1000,'y1':3000,'x2':9000,'y2':3000,'place_x':0,'place_y':-20000}",
                "draw_elevation {'face':'South','place_x':20000,'place_y':-20000}",
                "update_views {}",
                "add_dimension {'x1':0,'y1':0,'x2':8000,'y2':0,'loc_x':4000,'loc_y':-1500}",
                "add_tag {'x':2000,'y':3000,'text':'Note A'}",
                "read_drawing {}",
                "create_room {'x':2000,'y':3000,'name':'Living','room_type':'living'}",
                "detect_rooms {}",
                "tag_room_areas {}",
                "furnish_room {'x':2000,'y':3000}",
                "hatch_area {'x':6000,'y':3000,'pattern':'NET'}",
                "place_component {'role':'wc','x':7000,'y':5000}",
                "analyze_circulation {}",
                "check_adjacency {}",
                "check_clearances {}",
                "score_placement {'element':'stair'}",
                "propose_placements {'element':'column','points':[[6000,3000]],'width':300,'depth':300}",
                "place_proposal {'option':1,'confirm':true}",
                "draw_stair {}",
                "read_lsp_script {}",
                "read_lsp_region {'near_x':0,'near_y':3000}",
                "ask_user {'question':'Which room next?','options':'Kitchen|Bedroom'}",
                "critique_plan {}",
                "copy_objects {'corners':[[-500,-500],[8500,6500]],'dest_x':30000,'dest_y':0}",
                "delete_objects {'points':[[7000,5000]],'kind':'furniture'}"));

            // apply_lsp_edit takes the region's text as the model saw it in the tool result.
            string region = Agent.Gateway.Turns.Last()["messages"]!.AsArray().Last()!["content"]!.AsArray()
                .Select(b => b!["content"]?.GetValue<string>() ?? "").First(c => c.StartsWith(";;#begin"));
            string id = region.Split(' ', '\n')[1];
            string line = region.Split('\n').First(l => l.StartsWith("(entmake"));
            all.AddRange(Agent.Chat("apply_lsp_edit " + new JsonObject
            {
                ["block_id"] = id, ["confirm"] = true,
                ["diff"] = "<<<<<<< SEARCH\n" + line + "\n=======\n" + line.Replace("(8 . \"AXIS\")", "(8 . \"A-ANNO\")") + "\n>>>>>>> REPLACE",
            }.ToJsonString()));

            // The stand-in has no eyes: a request that carries an image gets the sample plan's reply.
            string png = Path.Combine(dir, "plan.png");
            using (var bmp = new System.Drawing.Bitmap(1200, (int)ImageSample.ImageHpx)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            Agent.Gateway.Model = req => req["messages"]!.AsArray().Last()!["content"] is JsonArray c && c.Any(b => b!["type"]!.GetValue<string>() == "image")
                ? new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ImageSample.Json })
                : Gateway.GatewayServer.Rule(req);
            try { all.AddRange(Agent.Chat("ingest_image_plan {'path':'" + png + "','base_x':100000,'base_y':0}")); }
            finally { Agent.Gateway.Model = Gateway.GatewayServer.Rule; }

            all.AddRange(Agent.Chat(
                "generate_layout {'bhk':2,'base_x':60000,'base_y':0,'replace':true}",
                "ingest_review {'action':'list'}",
                "ingest_stage {'kind':'wall','points':[[60000,-2000],[64000,-2000]]}",
                "ingest_build {'confirm':true}",
                "export_sheets {}",
                "setup_project {'floors':2}",
                "create_drawing {'folder':'" + Path.Combine(dir, "sub") + "','name':'second'}",
                "switch_drawing {'name':'house.dwg'}"));

            var reached = all.Tools();
            var tools = Agent.Gateway.Turns.Last(t => t["tools"] != null)["tools"]!.AsArray().Select(d => d!["name"]!.GetValue<string>()).ToList();
            Assert.Equal(48, tools.Count);
            Assert.Empty(tools.Except(reached.Select(r => r.Name)));
            // Opening and switching drawings needs AutoCAD with its window: the interactive test does them.
            Assert.Empty(reached.Where(r => !r.Ok && r.Name != "create_drawing" && r.Name != "switch_drawing").Select(r => r.Name + ": " + r.Summary));
            Assert.All(reached.Where(r => r.Name == "create_drawing" || r.Name == "switch_drawing"), r => Assert.Contains("needs interactive AutoCAD", r.Summary));
        }

        [Fact]
        public void Resolve_target_takes_wall_intersections_as_points_and_a_room_word_as_a_room_to_create()
        {
            Cad.Run(RoomTests.Box().Concat(new[] { "CCWALL", "3000,0", "3000,4000", "" }).ToArray());
            Agent.ApiLane();

            var tools = Agent.Chat(
                "resolve_target {'request':'place columns at every intersection of the walls'}",
                "resolve_target {'request':'add a kitchen'}").Tools();

            Assert.Contains("2 walls -> 4 corner(s) + 2 T-junction(s)", tools[0].Summary);
            Assert.Contains("No existing kitchen room in the searched floor(s) — nothing blocks creating one", tools[1].Summary);
        }

        [Fact]
        public void A_mutating_tool_waits_while_the_dry_run_asks_which_and_a_decisive_resolve_target_lets_it_run()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCWALL", "0,3000", "6000,3000", "");
            Agent.ApiLane();
            // "the wall" with two walls drawn: the dry run asks which.
            var said = Agent.Chat(
                "move the wall",
                "add_tag {'x':0,'y':0,'text':'A'}",
                "resolve_target {'request':'every wall'}",
                "add_tag {'x':0,'y':0,'text':'B'}");
            var tools = said.Tools();

            Assert.StartsWith("error: blocked — the target is still ambiguous: Which wall? [1]", tools[0].Summary);
            Assert.True(tools[1].Ok);
            Assert.Equal((true, "tag 'B' added at (0,0)"), (tools[2].Ok, tools[2].Summary));
            // The gate opened mid-batch: the checkpoint is still taken before the tag is added.
            Assert.Contains(said.Of("note"), e => e["text"]!.GetValue<string>().StartsWith("checkpoint 'add_tag' taken"));
        }

        [Fact]
        public void A_turn_stops_offering_tools_after_8_rounds_and_rounds_that_change_the_drawing_extend_it_to_20()
        {
            Cad.Run();
            Agent.ApiLane();
            string tool = "read_drawing";
            Agent.Gateway.Model = req => req["tools"] is JsonArray
                ? new JsonArray(new JsonObject { ["type"] = "tool_use", ["name"] = tool, ["input"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["text"] = "T" } })
                : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = "out of rounds" });
            try
            {
                foreach (var (name, rounds) in new[] { ("read_drawing", 8), ("add_tag", 20) })
                {
                    tool = name;
                    int before = Agent.Gateway.Turns.Count;
                    var said = Agent.Chat("keep going");
                    var turns = Agent.Gateway.Turns.Skip(before).ToList();
                    Assert.Equal(rounds, turns.Count);
                    Assert.Null(turns.Last()["tools"]);
                    Assert.Equal(rounds - 1, said.Tools().Count);
                    Assert.Contains(said.Of("note"), e => e["text"]!.GetValue<string>().StartsWith("tool-round budget for this turn is used up"));
                }
            }
            finally { Agent.Gateway.Model = Gateway.GatewayServer.Rule; }
        }

        static JsonObject Status(System.Collections.Generic.List<JsonObject> said) => said.Of("status").Last();
        static string Text(JsonObject e, string key = "text") => e[key]!.GetValue<string>();

        [Fact]
        public void The_palette_messages_set_provider_mode_and_brain_reset_apply_reject_restore_sign_in_pick_run_commands_and_update()
        {
            Cad.Run();
            Agent.ApiLane();
            System.Environment.SetEnvironmentVariable("MELBELIX_LLM_PROVIDER", null);
            Assert.Equal("subscription", Text(Status(Agent.Say(Agent.Web("provider", "{'value':'subscription'}"))), "provider"));
            Assert.Equal("api", Text(Status(Agent.Say(Agent.Web("provider", "{'value':'api'}"))), "provider"));
            try { Assert.Equal("thinking", Text(Status(Agent.Say(Agent.Web("mode", "{'value':'thinking'}"))), "mode")); }
            finally { Agent.Say(Agent.Web("mode", "{'value':'quick'}")); }
            var said = Agent.Say(Agent.Web("brain", "{'value':true}"));
            Assert.StartsWith("Architect Brain ON", Text(said.Of("note").Single()));
            Assert.True(Status(said)["brain"]!.GetValue<bool>());
            Agent.Say(Agent.Web("brain", "{'value':false}"));
            Assert.Single(Agent.Say(Agent.Web("reset")).Of("reset_done"));

            // A reply that ends on a .lsp diff is offered for APPLY / REJECT.
            Agent.Gateway.Model = req => new JsonArray(new JsonObject { ["type"] = "text", ["text"] =
                req["messages"]!.AsArray().Count > 1 ? "applied" : "<<<<<<< SEARCH\n(a)\n=======\n(b)\n>>>>>>> REPLACE" });
            try
            {
                Assert.Equal("lsp-diff", Text(Agent.Chat("edit the script").Of("plan").Single(), "kind"));
                Assert.Equal("proposal discarded — nothing was drawn or changed", Text(Agent.Say(Agent.Web("reject")).Of("tool").Single(), "summary"));
                Agent.Say(Agent.Web("reset"));
                Agent.Chat("edit the script");
                said = Agent.Say(Agent.Web("apply"));
                Assert.Equal("applied", Text(said.Of("text").Single(), "content"));
                Assert.StartsWith("Yes — apply the previewed .lsp edit now", Agent.Gateway.Turns.Last()["messages"]!.AsArray().Last()!["content"]!.AsArray()[0]!["text"]!.GetValue<string>());
            }
            finally { Agent.Gateway.Model = Gateway.GatewayServer.Rule; }

            Agent.Chat("draw_wall {'points':[[0,0],[5000,0]]}");
            Assert.StartsWith("restored checkpoint 'draw_wall'", Text(Agent.Say(Agent.Web("restore")).Of("note").Single()));
            Assert.Empty(WallTests.Masters());

            Agent.GatewayLane();
            said = Agent.Say(Agent.Web("logout"));
            Assert.Equal("Signed out of the Drariza gateway.", Text(said.Of("note").Single()));
            Assert.Equal("", Text(Status(said), "account"));
            said = Agent.Say(Agent.Web("login"));
            Assert.Equal("Signed in as " + Agent.Email + ".", Text(said.Of("note").Last()));
            Assert.Equal(Agent.Email, Text(Status(said), "account"));
            Agent.ApiLane();

            Assert.Equal("(2000,3000)", Text(Agent.Say(Agent.Web("pickpt"), "2000,3000").Of("pick").Single()));
            Assert.Equal("rectangle (0,0) to (4000,2500)", Text(Agent.Say(Agent.Web("pickrect"), "4000,0", "0,2500").Of("pick").Single()));
            Agent.Say(Agent.Web("command", "{'name':'CCWALL'}"), "0,0", "4000,0", "");
            var wall = Assert.Single(WallTests.Masters());
            string handle = Cad.Read(tr => tr.GetObject(wall.AxisId, OpenMode.ForRead).Handle.ToString());
            Assert.Equal($"selected 1 entity(ies): axis handle {handle} @(2000,0)", Text(Agent.Say(Agent.Web("picksel"), handle).Of("pick").Single()));
            Assert.Equal("unknown toolbox command: ERASE", Text(Agent.Say(Agent.Web("command", "{'name':'ERASE'}")).Of("error").Single(), "error"));

            said = Agent.Say(Agent.Web("update"));
            Assert.StartsWith("update failed: this is a dev NETLOAD build", Text(said.Of("note").Single()));
            Assert.False(said.Of("update_done").Single()["ok"]!.GetValue<bool>());
        }

        /// <summary>
        /// AutoCAD with its window (not the core console) started from an installed bundle folder, as a
        /// process of its own: types the lines and returns what it printed.
        /// </summary>
        static string Acad(string bundle, bool gateway, params string[] lines)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bundle, "Contents", "AcadHost.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            if (gateway) psi.EnvironmentVariables["MELBELIX_GATEWAY_URL"] = Agent.Gateway.BaseUrl;
            else psi.EnvironmentVariables.Remove("MELBELIX_GATEWAY_URL");
            using (var p = Process.Start(psi))
            {
                p.ErrorDataReceived += (_, __) => { };
                p.BeginErrorReadLine();
                p.StandardInput.Write(string.Join("\n", lines) + "\nQUIT\n");
                p.StandardInput.Close();
                string said = p.StandardOutput.ReadToEnd();
                p.WaitForExit(60000);
                return said;
            }
        }

        /// <summary>A bundle folder holding this build: the host, the plug-in and what they load.</summary>
        static string Bundle(string root)
        {
            string from = Path.GetDirectoryName(new System.Uri(typeof(AgentTests).Assembly.CodeBase).LocalPath);
            string contents = Path.Combine(root, "DrarizaCore.bundle", "Contents");
            Directory.CreateDirectory(contents);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(contents, Path.GetFileName(f)), true);
            return Path.Combine(root, "DrarizaCore.bundle");
        }

        [Fact]
        public void In_AutoCAD_with_a_window_CcAdmin_opens_the_signed_in_dashboard_CcUpdate_installs_a_checked_build_and_drawings_open_and_switch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fentalix-acad-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            string bundle = Bundle(Path.Combine(dir, "installed"));
            // The published build: the same files and a marker, in the zip the gateway serves.
            string published = Bundle(Path.Combine(dir, "published"));
            File.WriteAllText(Path.Combine(published, "Contents", "published.txt"), "v99");
            Agent.Gateway.UpdateDir = Path.Combine(dir, "published");
            Agent.Gateway.UpdateVersion = "99.0.0";
            Agent.Gateway.AnnouncedSha256 = new string('0', 64);
            int opened = Agent.Gateway.AdminPagesOpened.Count;

            string said = Acad(bundle, true,
                "SAVEAS " + Path.Combine(dir, "first.dwg"),
                "CCADMIN",
                "CCUPDATE",
                "CCAGENT",
                Agent.ChatLine("create_drawing {'folder':'" + dir + "','name':'second'}", "switch_drawing {'name':'first'}",
                    "switch_drawing {'name':'" + Path.Combine(dir, "second.dwg") + "'}"));
            Assert.Contains("OK: opened the admin dashboard in your browser.", said);
            Assert.Equal(Agent.Email, Agent.Gateway.AdminPagesOpened.Skip(opened).Single());
            Assert.Contains("error: the downloaded update failed its sha256 check", said);
            Assert.Contains("created " + Path.Combine(dir, "second.dwg") + " and switched to it", said);
            Assert.Contains("switched to first.dwg", said);
            Assert.Contains("switched to second.dwg", said);

            said = Acad(bundle, false, "CCADMIN", "CCUPDATE");
            Assert.Contains("error: CCADMIN needs gateway mode", said);
            Assert.Contains("error: updates come from the Drariza gateway", said);

            Agent.Gateway.AnnouncedSha256 = null;
            said = Acad(bundle, true, "CCUPDATE");
            Assert.Contains("update v99.0.0 installed — RESTART AutoCAD", said);
            Assert.Equal("v99", File.ReadAllText(Path.Combine(bundle, "Contents", "published.txt")));
        }
    }
}

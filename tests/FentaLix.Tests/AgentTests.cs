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

            all.AddRange(Agent.Chat(
                "generate_layout {'bhk':2,'base_x':60000,'base_y':0}",
                "ingest_review {'action':'list'}",
                "ingest_stage {'kind':'wall','points':[[60000,-2000],[64000,-2000]]}",
                "ingest_build {'confirm':true}",
                "ingest_image_plan {'path':'" + Path.Combine(dir, "plan.png") + "'}",
                "export_sheets {}",
                "setup_project {'floors':2}",
                "create_drawing {'folder':'" + Path.Combine(dir, "sub") + "','name':'second'}",
                "switch_drawing {'name':'house.dwg'}"));

            var reached = all.Tools();
            var tools = Agent.Gateway.Turns.Last(t => t["tools"] != null)["tools"]!.AsArray().Select(d => d!["name"]!.GetValue<string>()).ToList();
            Assert.Equal(48, tools.Count);
            Assert.Empty(tools.Except(reached.Select(r => r.Name)));
            Assert.Empty(reached.Where(r => !r.Ok).Select(r => r.Name + ": " + r.Summary));
        }

        [Fact]
        public void A_mutating_tool_waits_while_the_dry_run_asks_which_and_a_decisive_resolve_target_lets_it_run()
        {
            Cad.Run("CCWALL", "0,0", "6000,0", "", "CCWALL", "0,3000", "6000,3000", "");
            Agent.ApiLane();
            // "the wall" with two walls drawn: the dry run asks which.
            var tools = Agent.Chat(
                "move the wall",
                "add_tag {'x':0,'y':0,'text':'A'}",
                "resolve_target {'request':'every wall'}",
                "add_tag {'x':0,'y':0,'text':'B'}").Tools();

            Assert.StartsWith("error: blocked — the target is still ambiguous: Which wall? [1]", tools[0].Summary);
            Assert.True(tools[1].Ok);
            Assert.Equal((true, "tag 'B' added at (0,0)"), (tools[2].Ok, tools[2].Summary));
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
    }
}

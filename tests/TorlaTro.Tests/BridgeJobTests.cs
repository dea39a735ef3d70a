using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorlaTro.Tests
{
    // The Enhanced bridge's jobs, through TorlaTroScript as the stand-in host starts it.
    public class BridgeJobTests
    {
        /// <summary>
        /// Every test here binds this one port. Test parallelization is turned off for the
        /// assembly, so two hosts never start on it at the same time.
        /// </summary>
        private const int Port = 51336;

        [Fact]
        public void PingAnswersRunning()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                // Send ticks the scripts until one whole line comes back. The answer carries the
                // request's id so the caller can match it to the request.
                Dictionary<string, object> answer = host.Send(Port, "{\"id\":\"1\",\"cmd\":\"ping\"}");
                Assert.Equal("1", answer["id"]);
                Assert.True((bool)answer["success"]);
                Assert.True((bool)((Dictionary<string, object>)answer["data"])["running"]);
                // The log is under scripts in the host folder because GameHost makes that folder
                // the working directory.
                Assert.Contains("initialized on port " + Port, File.ReadAllText(Path.Combine(host.Folder, "scripts", "TorlaTro.log")));
            }
        }

        [Fact]
        public void StatusShowsNoAttachedModUnverified()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                var data = (Dictionary<string, object>)host.Send(Port, "{\"id\":\"2\",\"cmd\":\"get_status\"}")["data"];
                // The protocol version is pinned here, so raising it in the bridge means raising
                // it here too.
                Assert.Equal(2, data["protocol_version"]);
                Assert.Empty((object[])data["attached_power_mods"]);
                Assert.False((bool)data["verified"]);
                // With no mod attached the power state is null, not false.
                Assert.Null(data["power_active"]);
                Assert.Empty((object[])data["available_commands"]);
                Assert.Empty((Dictionary<string, object>)data["commands_by_mod"]);
                Assert.Equal(host.Folder, data["runtime_folder"]);
            }
        }

        [Fact]
        public void ListModsAnswersTheCatalogue()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                var data = (Dictionary<string, object>)host.Send(Port, "{\"id\":\"3\",\"cmd\":\"list_mods\"}")["data"];
                var mods = (object[])data["mods"];
                // The reply must hold every catalogue entry, so the expected count comes from
                // NibModCatalog rather than a fixed number.
                Assert.Equal(System.Linq.Enumerable.Count(NibModCatalog.GetAll()), mods.Length);
                Assert.Contains(mods, m => (string)((Dictionary<string, object>)m)["id"] == "batman");
            }
        }

        [Fact]
        public void LineThatIsNotJsonIsRefused()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                // No id can be read from a line that isn't JSON, so only success and error are
                // checked.
                Dictionary<string, object> answer = host.Send(Port, "not json");
                Assert.False((bool)answer["success"]);
                Assert.Equal("Invalid JSON request syntax.", answer["error"]);
            }
        }

        [Fact]
        public void ProbeModelsReportsModelsAndTheHiddenPlayerAsPlayerPed()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                // The player stays hidden for the probe, and it must still be reported as the
                // player ped.
                SHVDN.GameWorld.Get(SHVDN.GameWorld.PlayerPed).Visible = false;
                // Models come back in request order. An unknown name still gets its own entry,
                // marked not valid, instead of failing the whole request.
                var data = (Dictionary<string, object>)host.Send(Port, "{\"id\":\"4\",\"cmd\":\"probe_models\",\"payload\":{\"models\":[\"a_m_y_skater_01\",\"adder\",\"no_such_model\"]}}")["data"];
                var models = (object[])data["models"];
                var skater = (Dictionary<string, object>)models[0];
                Assert.Equal(new GTA.Model("a_m_y_skater_01").Hash, skater["hash"]);
                Assert.True((bool)skater["is_valid"] && (bool)skater["is_ped"]);
                var adder = (Dictionary<string, object>)models[1];
                Assert.True((bool)adder["is_valid"] && !(bool)adder["is_ped"]);
                Assert.False((bool)((Dictionary<string, object>)models[2])["is_valid"]);
                var player = (Dictionary<string, object>)data["player"];
                Assert.True((bool)player["is_playerped"]);
                Assert.Equal(SHVDN.GameWorld.Get(SHVDN.GameWorld.PlayerPed).PedType, player["ped_type"]);
                Assert.Equal(12, ((object[])player["drawable_variations"]).Length);
            }
        }

        // Adapter commands and the controller's gated commands refuse while no pinned mod is attached.
        [Theory]
        [InlineData("set_suit", "{\"mod_id\":\"nib_batman\",\"suit_file\":\"Batman.ini\"}")]
        [InlineData("remove_power", "{\"mod_id\":\"nib_thor\"}")]
        [InlineData("get_menu", "{\"mod_id\":\"nib_hulk\",\"page\":1,\"view\":\"quick\"}")]
        [InlineData("invoke_menu", "{\"mod_id\":\"nib_hulk\",\"control_id\":\"power.enabled\",\"revision\":\"r\",\"value\":true}")]
        [InlineData("dump_author_menu", "{\"mod_id\":\"nib_batman\"}")]
        [InlineData("spawn_enemy", "{}")]
        public void CommandsWithoutAttachedModAnswerAdapterUnverified(string command, string payload)
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                // The payload is spliced into the line as raw text, so each InlineData payload
                // must itself be valid JSON.
                Dictionary<string, object> answer = host.Send(Port, "{\"id\":\"5\",\"cmd\":\"" + command + "\",\"payload\":" + payload + "}");
                Assert.False((bool)answer["success"]);
                Assert.Equal("ADAPTER_UNVERIFIED", answer["error"]);
            }
        }

        [Fact]
        public void MenuRequestWithBadPageIsRefusedBeforeTheAdapter()
        {
            using (var host = new GameHost(Port))
            {
                host.Start<TorlaTroScript>();
                // A negative page and the view "all" get their own codes even with no mod
                // attached, so these checks run before the ADAPTER_UNVERIFIED gate.
                Assert.Equal("MENU_PAGE_INVALID", host.Send(Port, "{\"id\":\"6\",\"cmd\":\"get_menu\",\"payload\":{\"mod_id\":\"nib_hulk\",\"page\":-1}}")["error"]);
                Assert.Equal("MENU_VIEW_INVALID", host.Send(Port, "{\"id\":\"7\",\"cmd\":\"get_menu\",\"payload\":{\"mod_id\":\"nib_hulk\",\"view\":\"all\"}}")["error"]);
            }
        }
    }
}

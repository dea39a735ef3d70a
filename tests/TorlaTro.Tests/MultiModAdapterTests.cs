using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace TorlaTro.Tests
{
    // MultiModAdapter on the stand-in mod, with a binding of its members and the hashes of the files the test writes.
    public class MultiModAdapterTests
    {
        private sealed class Rig : IDisposable
        {
            internal readonly GameHost Host = new GameHost();
            internal readonly MultiModAdapter Adapter;
            internal readonly List<string> Log = new List<string>();
            /// <summary>
            /// Only the server's queue and its answer callback are used; the adapter receives each
            /// command from here.
            /// </summary>
            private readonly BridgeServer _server = new BridgeServer(0);

            internal Rig(bool attach = true, bool toggle = false)
            {
                string scripts = Path.Combine(Host.Folder, "scripts");
                Directory.CreateDirectory(Path.Combine(scripts, "StandInSuits"));
                File.WriteAllText(Path.Combine(scripts, "StandInSuits", "one.ini"), "[general]\nmodel=player_one\n");
                File.WriteAllText(Path.Combine(scripts, "StandInSuits", "refused.ini"), "[general]\nmodel=player_two\n");
                File.WriteAllText(Path.Combine(scripts, "StandIn.ENdll"), "stand-in mod");
                // These files are written before the binding is built, because the binding hashes
                // both of them from disk.
                File.WriteAllText(Path.Combine(Host.Folder, EnhancedBindings.RuntimeFile), "stand-in runtime");
                string menu = typeof(StandInMod.Menu).FullName;
                var binding = new MultiModBinding {
                    ModId = "test_standin", FileName = "StandIn.ENdll", BinaryHash = Hash(Path.Combine(scripts, "StandIn.ENdll")),
                    RuntimeHash = Hash(Path.Combine(Host.Folder, EnhancedBindings.RuntimeFile)), ScriptType = typeof(StandInMod).FullName,
                    Initialize = "Initialize", Activate = "Activate", SingleSuitArgument = true, SuitType = typeof(StandInMod.Catalog.Suit).FullName,
                    Container = "Container", Suits = "Suits", SuitPath = "Path", ActiveSuit = "Active", Controller = "Runtime",
                    ControllerType = typeof(StandInMod.Controller).FullName, ControllerPed = "Ped", ControllerSuit = "Suit", RootMenu = "Root",
                    RestoreModelType = typeof(StandInMod.Catalog).FullName, RestoreModelField = "Restore", PreserveSuitPed = "Kept",
                    OriginalMenus = new[] { new NibOriginalMenu.Binding { Id = "menu:open_original", Label = "Open", HandlerType = menu, HandlerName = "Show",
                        HandlerToken = typeof(StandInMod.Menu).GetMethod("Show").MetadataToken, HandlerPath = new[] { "Root" }, MenuType = menu,
                        MenuPath = new[] { "Root" }, VisiblePath = new[] { "Visible" }, ShowPreviousType = menu } }
                };
                // A toggle power in Zombies' manner: no suit activation and no restore model, the ped kept while on.
                if (toggle) {
                    // The toggle binding drops suit activation, the active-suit field, the restore
                    // model and the kept ped, so only the power wrapper is left to find.
                    binding.Activate = binding.ActiveSuit = binding.RestoreModelType = binding.PreserveSuitPed = null;
                    binding.PowerToggleMethod = "Toggle"; binding.PowerWrapperField = "Power"; binding.PowerWrapperType = typeof(StandInMod.Wrapper).FullName;
                    binding.PowerWrapperController = "Controller"; binding.PowerPlayerFlag = "Player"; binding.PowerPreservesPed = true;
                }
                Adapter = new MultiModAdapter(binding, Log.Add);
                Mod = (StandInMod)SHVDN.ScriptDomain.CurrentDomain.Instantiate(typeof(StandInMod), Path.Combine(scripts, "StandIn.ENdll"));
                // Without the poll and tick the adapter is never attached, which the NIB_NOT_READY
                // test relies on.
                if (!attach) return;
                Adapter.Poll(Host.Folder);
                Host.Tick();
            }

            internal StandInMod Mod { get; }

            private static string Hash(string file)
            {
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            }

            // Queues the command through the bridge's own callback wrapper; the answer comes on a later tick.
            internal Func<BridgeResponse> Enqueue(string cmd, Dictionary<string, object> payload = null)
            {
                BridgeResponse answer = null;
                // Every request carries this mod id, and it overwrites any mod_id the caller set.
                payload = payload ?? new Dictionary<string, object>();
                payload["mod_id"] = "test_standin";
                _server.EnqueueRequest(new BridgeRequest { id = cmd, cmd = cmd, payload = payload }, r => answer = r);
                // The request just queued must come straight back out, so the adapter gets exactly
                // this command.
                Assert.True(_server.TryDequeueCommand(out QueuedCommand queued));
                Adapter.Enqueue(queued);
                return () => answer;
            }

            internal BridgeResponse Run(string cmd, Dictionary<string, object> payload = null)
            {
                Func<BridgeResponse> answer = Enqueue(cmd, payload);
                // This waits at most 20 ticks for the answer, then always runs one more tick, even
                // when the answer came on the first.
                for (int i = 0; i < 20 && answer() == null; i++) Host.Tick();
                Host.Tick();
                return answer();
            }

            // A field of a successful answer: the paged menu answer is a dictionary, the others anonymous objects.
            internal static T Get<T>(BridgeResponse r, string key)
            {
                Assert.True(r.success, r.error);
                var map = r.data as IDictionary<string, object>;
                // A missing key throws, whether the lookup goes through the dictionary or the
                // property.
                return (T)(map != null ? map[key] : r.data.GetType().GetProperty(key).GetValue(r.data, null));
            }

            public void Dispose()
            {
                Adapter.Dispose();
                Host.Dispose();
            }
        }

        private static int Player => GTA.Game.Player.Character.Model.Hash;

        // A hotkey entry of the shape NibHotkeyGuard masks, bound to V, and a script holding one.
        public enum controls { None = -1, V = 0 }
        public enum controllerControls { None = -1, A = 0 }
        public sealed class Hotkey { public controls Key; public controllerControls Pad; }
        public sealed class GuardedScript { public Hotkey Entry = new Hotkey(); }

        [Fact]
        public void SetSuitMenuInvokeAndRemovePowerRunOnTheModTick()
        {
            using (var rig = new Rig())
            {
                // This is read before any suit is set, since the mod stores its restore model only
                // on the first activation.
                int original = Player;
                Assert.True(rig.Adapter.ReadState().Known);
                Assert.True(rig.Run("set_suit", new Dictionary<string, object> { { "suit_file", "one.ini" } }).success);
                MultiModState state = rig.Adapter.ReadState();
                Assert.True(state.Active && state.Attached);
                Assert.Equal("one.ini", state.File);
                Assert.Equal(original, state.OriginalModelHash);
                Assert.Equal(new GTA.Model("player_one").Hash, Player);

                var menu = Rig.Get<Dictionary<string, object>>(rig.Run("get_menu"), "menu");
                Assert.Equal(0, menu["page"]);
                // Find returns null when no control has this id, and the next line then throws.
                var open = (Dictionary<string, object>)((List<object>)menu["controls"]).Find(c => (string)((Dictionary<string, object>)c)["id"] == "menu:open_original");
                Assert.True((bool)open["enabled"]);
                // The revision from get_menu is sent back with the invoke.
                BridgeResponse invoked = rig.Run("invoke_menu", new Dictionary<string, object> { { "control_id", "menu:open_original" }, { "revision", menu["revision"] } });
                Assert.NotNull(Rig.Get<Dictionary<string, object>>(invoked, "menu")["controls"]);
                // Show on the root menu is what sets Visible, so this proves the handler ran.
                Assert.True(rig.Mod.Root.Visible);

                Assert.True(rig.Run("remove_power").success);
                Assert.False(rig.Adapter.ReadState().Active);
                // Removal restores the model only while the active suit still holds a kept ped.
                Assert.Equal(original, Player);
            }
        }

        [Fact]
        public void ReleaseKeepsTheSuitPedAndLeavesThePowerOff()
        {
            using (var rig = new Rig())
            {
                rig.Run("set_suit", new Dictionary<string, object> { { "suit_file", "one.ini" } });
                Assert.True(Rig.Get<bool>(rig.Run("release_power_keep_ped"), "pedKept"));
                // The suit's model stays after release, so the ped was not given back.
                Assert.Equal(new GTA.Model("player_one").Hash, Player);
                MultiModState state = rig.Adapter.ReadState();
                Assert.True(state.Known && !state.Active);
            }
        }

        [Fact]
        public void TogglePowerKeepsThePlayerModelAsTheOriginalAndReleasesWithTheSamePed()
        {
            using (var rig = new Rig(toggle: true))
            {
                // Handle and model are captured before the power is toggled on, so both can be
                // compared after release.
                int handle = GTA.Game.Player.Character.Handle, model = Player;
                var menu = Rig.Get<Dictionary<string, object>>(rig.Run("get_menu"), "menu");
                Assert.True(rig.Run("invoke_menu", new Dictionary<string, object> { { "control_id", "power.enabled" }, { "value", true }, { "revision", menu["revision"] } }).success);
                MultiModState state = rig.Adapter.ReadState();
                Assert.True(state.Active && state.Known);
                Assert.Equal(model, state.OriginalModelHash);

                Assert.True(Rig.Get<bool>(rig.Run("release_power_keep_ped"), "pedKept"));
                // Turning the power off clears only the player flag; the wrapper and its ped
                // remain.
                Assert.False(rig.Mod.Power.Controller.Player);
                Assert.Equal(handle, GTA.Game.Player.Character.Handle);
                Assert.Equal(model, Player);
            }
        }

        [Fact]
        public void HotkeyGuardScansAtItsFloorAgainOnceAReplacedEntryIsMaskedAnew()
        {
            var script = new GuardedScript();
            // With a 1 ms floor, the 20 ms sleeps below always let the next Mask call scan.
            var guard = new NibHotkeyGuard("test", _ => { }) { ScanIntervalMs = 1 };
            FieldInfo interval = typeof(NibHotkeyGuard).GetField("interval", BindingFlags.Instance | BindingFlags.NonPublic);
            guard.Mask(script);
            Assert.Equal(1, guard.MaskedCount);
            Thread.Sleep(20);
            guard.Mask(script);
            // A second scan that finds only the entry already masked raises the interval from 1 to
            // 2.
            Assert.Equal(2, interval.GetValue(guard));
            // The mod puts a new V entry where the masked one stood.
            script.Entry = new Hotkey();
            Thread.Sleep(20);
            guard.Mask(script);
            // The replacement counts in place of the old entry, so the count stays at 1 and the
            // interval drops back to the floor.
            Assert.Equal(1, guard.MaskedCount);
            Assert.Equal(1, interval.GetValue(guard));
        }

        [Fact]
        public void RefusesWhenNotReadyBusyExpiredOrUnverified()
        {
            using (var rig = new Rig(attach: false))
            {
                // Before attachment the refusal is answered at once, with no tick.
                Assert.Equal("NIB_NOT_READY", rig.Enqueue("get_menu")().error);
                rig.Adapter.Poll(rig.Host.Folder);
                rig.Host.Tick();

                Func<BridgeResponse> first = rig.Enqueue("get_menu");
                // A second request while the first is still pending is refused at once; the first
                // still answers on the next tick.
                Assert.Equal("BRIDGE_BUSY", rig.Enqueue("get_menu")().error);
                rig.Host.Tick();
                Assert.True(first().success);

                // The mod ignores this suit and changes nothing, so the adapter cannot confirm the
                // result.
                Assert.Equal("NIB_RESULT_UNVERIFIED", rig.Run("set_suit", new Dictionary<string, object> { { "suit_file", "refused.ini" } }).error);

                Func<BridgeResponse> late = rig.Enqueue("remove_power");
                // A wait of 3.1 s outlasts the request's lifetime, so the request expires before
                // the tick can run it.
                Thread.Sleep(3100);
                rig.Host.Tick();
                Assert.Equal("REQUEST_EXPIRED", late().error);
            }
        }
    }
}

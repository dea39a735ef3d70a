using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace TorlaTro.Tests
{
    // BatmanAdapter attaches only to the pinned Batman.ENdll, so the test sets its resolved
    // members by reflection on a script of the same shape and runs its deferred-action poll.
    public class BatmanAdapterTests
    {
        public class Suit { public string Path; }
        public class Catalog { public List<Suit> Suits = new List<Suit>(); }
        /// <summary>
        /// Has the same member shape as the script BatmanAdapter binds to. Activate only counts
        /// calls, so a test can see whether the adapter applied a suit.
        /// </summary>
        public class BatmanShape : GTA.Script
        {
            public object Active, Controller, Menu = new object(), PowerMenu = new object();
            public Catalog Container;
            public byte Phase;
            public int Activations;
            public void Init() { }
            public void Activate(Suit suit, bool remove, int delay) { Activations++; }
        }

        /// <summary>
        /// Finishes on its first Poll, so a single PollDeferred call completes the command with
        /// Result "pressed".
        /// </summary>
        private sealed class Finished : IDeferredMenuAction
        {
            public bool Poll() { return true; }
            public void Cancel(string code) { }
            public object Result { get { return "pressed"; } }
        }

        [Fact]
        public void FinishedDeferredActionAnswersTheEnhancedSnapshotUnderMenu()
        {
            using (var host = new GameHost())
            {
                var adapter = new BatmanAdapter(_ => { });
                // Writes a private field of the adapter by name. If that field is renamed,
                // GetField returns null and the test fails with a NullReferenceException.
                void Set(string name, object value) => typeof(BatmanAdapter).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(adapter, value);
                Set("script", host.Start<BatmanShape>());
                // Each pair is "adapterField:shapeField". The adapter gets the FieldInfo of the
                // shape's field, not its value.
                foreach (var field in new[] { "activeSuit:Active", "controller:Controller", "transitioning:Phase", "container:Container" })
                    Set(field.Split(':')[0], typeof(BatmanShape).GetField(field.Split(':')[1]));
                BridgeResponse answer = null;
                var server = new BridgeServer(0);
                server.EnqueueRequest(new BridgeRequest { id = "d", cmd = "invoke_menu", payload = new Dictionary<string, object> { { "mod_id", "nib_batman" } } }, r => answer = r);
                // Dequeuing yields the QueuedCommand whose reply callback fills answer.
                Assert.True(server.TryDequeueCommand(out QueuedCommand queued));
                Set("deferred", new Finished());
                Set("deferredCommand", queued);
                typeof(BatmanAdapter).GetMethod("PollDeferred", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(adapter, null);
                Assert.True(answer.success, answer.error);
                var data = (Dictionary<string, object>)answer.data;
                // The revision prefix shows the menu snapshot came from the enhanced binding.
                Assert.StartsWith("batman-enh-v1-", (string)((Dictionary<string, object>)data["menu"])["revision"]);
                Assert.Equal("pressed", data["result"]);
            }
        }

        [Fact]
        public void SetSuitTakesASuitModelWrittenAsAHashAsPrepareSuitDoes()
        {
            using (var host = new GameHost())
            {
                var adapter = new BatmanAdapter(_ => { });
                void Set(string name, object value) => typeof(BatmanAdapter).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(adapter, value);
                var shape = host.Start<BatmanShape>();
                string ini = Path.Combine(host.Folder, "scripts", "hash.ini");
                // The model is written as the decimal Joaat hash of "player_one" rather than its
                // name.
                File.WriteAllText(ini, "[general]\nmodel=" + SHVDN.GameWorld.Joaat("player_one") + "\n");
                shape.Container = new Catalog { Suits = { new Suit { Path = ini } } };
                Set("script", shape);
                foreach (var field in new[] { "activeSuit:Active", "controller:Controller", "transitioning:Phase", "container:Container", "menu:Menu", "powerMenu:PowerMenu" })
                    Set(field.Split(':')[0], typeof(BatmanShape).GetField(field.Split(':')[1]));
                // suits and suitPath let the adapter find "hash.ini" among the catalog's suit
                // paths.
                Set("suits", typeof(Catalog).GetField("Suits"));
                Set("suitPath", typeof(Suit).GetField("Path"));
                Set("initialize", typeof(BatmanShape).GetMethod("Init"));
                Set("activate", typeof(BatmanShape).GetMethod("Activate"));
                BridgeResponse answer = null;
                var server = new BridgeServer(0);
                server.EnqueueRequest(new BridgeRequest { id = "s", cmd = "set_suit", payload = new Dictionary<string, object> { { "mod_id", "nib_batman" }, { "suit_file", "hash.ini" } } }, r => answer = r);
                Assert.True(server.TryDequeueCommand(out QueuedCommand queued));
                // pending and queuedAt are set as if the command had just been queued.
                Set("pending", queued);
                Set("queuedAt", DateTime.UtcNow);
                // Calls the handler with a null sender, just as the tick would.
                typeof(BatmanAdapter).GetMethod("OnBatmanTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(adapter, new object[] { null, EventArgs.Empty });
                Assert.Equal(1, shape.Activations);
                // Activate ran once, but Active stays unset, so the adapter is expected to report
                // the result as unverified.
                Assert.Equal("BATMAN_RESULT_UNVERIFIED", answer.error);
            }
        }
    }
}

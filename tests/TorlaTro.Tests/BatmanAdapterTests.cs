using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace TorlaTro.Tests
{
    // BatmanAdapter attaches only to the pinned Batman.ENdll, so the test sets its resolved
    // members by reflection on a script of the same shape and runs its deferred-action poll.
    public class BatmanAdapterTests
    {
        public class BatmanShape : GTA.Script
        {
            public object Active, Controller, Container;
            public byte Phase;
        }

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
                void Set(string name, object value) => typeof(BatmanAdapter).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(adapter, value);
                Set("script", host.Start<BatmanShape>());
                foreach (var field in new[] { "activeSuit:Active", "controller:Controller", "transitioning:Phase", "container:Container" })
                    Set(field.Split(':')[0], typeof(BatmanShape).GetField(field.Split(':')[1]));
                BridgeResponse answer = null;
                var server = new BridgeServer(0);
                server.EnqueueRequest(new BridgeRequest { id = "d", cmd = "invoke_menu", payload = new Dictionary<string, object> { { "mod_id", "nib_batman" } } }, r => answer = r);
                Assert.True(server.TryDequeueCommand(out QueuedCommand queued));
                Set("deferred", new Finished());
                Set("deferredCommand", queued);
                typeof(BatmanAdapter).GetMethod("PollDeferred", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(adapter, null);
                Assert.True(answer.success, answer.error);
                var data = (Dictionary<string, object>)answer.data;
                Assert.StartsWith("batman-enh-v1-", (string)((Dictionary<string, object>)data["menu"])["revision"]);
                Assert.Equal("pressed", data["result"]);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace TorlaTro.Tests
{
    // The bridge's rules that need no attached mod: payload conversions, the adapter
    // coordinator's refusals, probe_models' refusals (its Status: BridgeJobTests).
    public class BridgeRulesTests
    {
        internal static BridgeRequest Request(string cmd, string payloadJson)
        {
            // The payload is parsed from JSON text, so its values have the types
            // JavaScriptSerializer gives: strings, ints and null.
            return new BridgeRequest { id = "r", cmd = cmd, payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payloadJson) };
        }

        [Theory]
        [InlineData("{}", 7)]
        [InlineData("{\"k\":null}", 7)]
        [InlineData("{\"k\":\"12\"}", 12)]
        [InlineData("{\"k\":\"twelve\"}", 7)]
        public void GetPayloadValueConvertsOrFallsBack(string payload, int expected)
        {
            // A missing key, a null value or a string that won't convert gives the fallback 7. The
            // string "12" converts to 12.
            Assert.Equal(expected, Request("x", payload).GetPayloadValue("k", 7));
        }

        [Fact]
        public void GetPayloadValueFallsBackWithoutPayload()
        {
            // A null payload gives the fallback instead of throwing.
            Assert.Equal("d", new BridgeRequest { payload = null }.GetPayloadValue("k", "d"));
        }

        private static BridgeResponse Enqueue(NibAdapterCoordinator coordinator, string cmd)
        {
            BridgeResponse answer = null;
            // The refusal must reach the callback before Enqueue returns, because the asserts run
            // right after it.
            coordinator.Enqueue(new QueuedCommand { Request = Request(cmd, "{\"mod_id\":\"nib_batman\"}"), Callback = r => answer = r });
            Assert.NotNull(answer);
            Assert.Equal("r", answer.id);
            Assert.False(answer.success);
            return answer;
        }

        [Fact]
        public void CoordinatorRefusesACommandForAModNotAttached()
        {
            using (var coordinator = new NibAdapterCoordinator(_ => { }))
                Assert.Equal("ADAPTER_UNVERIFIED", Enqueue(coordinator, "set_suit").error);
        }

        [Fact]
        public void CoordinatorRefusesACommandOnceClosed()
        {
            // Once disposed, the coordinator answers BRIDGE_CLOSED, not the unattached-mod
            // refusal.
            var coordinator = new NibAdapterCoordinator(_ => { });
            coordinator.Dispose();
            Assert.Equal("BRIDGE_CLOSED", Enqueue(coordinator, "get_menu").error);
        }

        [Fact]
        public void SerializeFailureStillAnswersOneParseableLine()
        {
            // Past the serializer's recursion limit; its message holds a line break.
            var top = new List<object>();
            var deep = top;
            for (int i = 0; i < 200; i++) { var next = new List<object>(); deep.Add(next); deep = next; }
            string line = JsonHelper.Serialize(top);
            // The client reads up to the first newline, so even a failure must come back as one
            // line that parses, with the message's line break kept inside the string.
            Assert.DoesNotContain("\n", line);
            var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
            Assert.False((bool)answer["success"]);
            Assert.StartsWith("JSON serialization failed: Recursion limit", (string)answer["error"]);
        }

        public static IEnumerable<object[]> BadModels()
        {
            yield return new object[] { "adder" };
            // Each case is refused as MODELS_INVALID: a bare string instead of a list, 257 names,
            // a blank name, and a 129-character name.
            yield return new object[] { Enumerable.Repeat((object)"adder", 257).ToArray() };
            yield return new object[] { new object[] { " " } };
            yield return new object[] { new object[] { new string('a', 129) } };
        }

        [Theory]
        [MemberData(nameof(BadModels))]
        public void ProbeModelsRefusesABadModelList(object models)
        {
            var request = new BridgeRequest { id = "r", cmd = "probe_models", payload = new Dictionary<string, object> { { "models", models } } };
            BridgeResponse answer = new NibController().ExecuteCommand(request);
            Assert.False(answer.success);
            Assert.Equal("MODELS_INVALID", answer.error);
        }
    }
}

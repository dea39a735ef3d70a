using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace TorlaTro.Tests
{
    // NibMenuPaging's rules: the page and view a request asks for, the quick view,
    // the partition of a menu into pages, the control an invoke must find, the digest.
    public class MenuPagingRulesTests
    {
        private static BridgeRequest Request(string cmd, string payloadJson) => BridgeRulesTests.Request(cmd, payloadJson);

        private static Dictionary<string, object> Menu(int count, int padding = 0)
        {
            // The pad string inflates each control's serialized size by padding characters.
            var controls = Enumerable.Range(0, count).Select(i => (object)new Dictionary<string, object> { { "id", "c" + i }, { "kind", "bool" }, { "pad", new string('a', padding) } }).ToList();
            return new Dictionary<string, object> { { "title", "t" }, { "controls", controls } };
        }

        /// <summary>
        /// Paging errors are InvalidOperationExceptions whose message is the error code.
        /// </summary>
        private static string Code(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }

        /// <summary>
        /// A missing page means page 0. 255 is the highest accepted page, since 256 is refused
        /// below.
        /// </summary>
        [Theory]
        [InlineData("{}", 0)]
        [InlineData("{\"page\":255}", 255)]
        public void RequestPageReadsTheAskedPageOrTheFirst(string payload, int expected)
        {
            Assert.Equal(expected, NibMenuPaging.RequestPage(Request("get_menu", payload)));
        }

        [Fact]
        public void RequestPageTakesALongPage()
        {
            // The payload is built directly so the page is a long rather than the int the JSON
            // reader yields.
            var request = new BridgeRequest { cmd = "get_menu", payload = new Dictionary<string, object> { { "page", 7L } } };
            Assert.Equal(7, NibMenuPaging.RequestPage(request));
        }

        /// <summary>
        /// A fractional-looking number is refused even when its value is whole.
        /// </summary>
        [Theory]
        [InlineData("{\"page\":1.0}")]
        [InlineData("{\"page\":256}")]
        public void RequestPageRefusesWhatIsNotAPageNumber(string payload)
        {
            Assert.Equal("MENU_PAGE_INVALID", Code(() => NibMenuPaging.RequestPage(Request("get_menu", payload))));
        }

        [Theory]
        [InlineData("{}", null)]
        [InlineData("{\"view\":\"quick\"}", "quick")]
        public void RequestViewReadsQuickOrNone(string payload, string expected)
        {
            Assert.Equal(expected, NibMenuPaging.RequestView(Request("get_menu", payload)));
        }

        [Theory]
        [InlineData("{\"view\":1}")]
        [InlineData("{\"view\":\"full\"}")]
        public void RequestViewRefusesAnyOtherView(string payload)
        {
            Assert.Equal("MENU_VIEW_INVALID", Code(() => NibMenuPaging.RequestView(Request("get_menu", payload))));
        }

        // One row a path through QuickGroup and the kind filter; null means the row is left out.
        [Theory]
        [InlineData("x", "hud", "bool", "hud")]
        [InlineData("power.enabled", null, "bool", "power")]
        [InlineData("ai:killer", null, "action", "npc")]
        [InlineData("menu:open_original", null, "action", "menu")]
        [InlineData("menu:open_original:thor", null, "profile", "menu")]
        [InlineData("other", null, "action", null)]
        [InlineData("power.enabled", null, "number", null)]
        public void QuickViewKeepsGroupedRowsOfQuickKinds(string id, string group, string kind, string expected)
        {
            var row = new Dictionary<string, object> { { "id", id }, { "kind", kind } };
            if (group != null) row["quickGroup"] = group;
            // View takes any object with title and controls, including an anonymous one.
            var view = NibMenuPaging.View(new { title = "t", controls = new List<object> { row } }, "quick");
            var controls = (List<object>)view["controls"];
            Assert.Equal("quick", view["view"]);
            if (expected == null) Assert.Empty(controls);
            else Assert.Equal(expected, ((Dictionary<string, object>)Assert.Single(controls))["quickGroup"]);
        }

        [Fact]
        public void QuickViewRefusesAnUnknownQuickGroup()
        {
            var row = new Dictionary<string, object> { { "id", "x" }, { "kind", "bool" }, { "quickGroup", "cheats" } };
            // An explicit group outside the known set is a schema error rather than a dropped row.
            Assert.Equal("MENU_SCHEMA_INVALID", Code(() => NibMenuPaging.View(new { controls = new List<object> { row } }, "quick")));
        }

        [Fact]
        public void PageHoldsAtMostPageItemsControls()
        {
            // One control more than PageItems gives two pages, the second holding only "c" +
            // PageItems.
            var menu = Menu(NibMenuPaging.PageItems + 1);
            var second = NibMenuPaging.Page(menu, 1);
            Assert.Equal("c" + NibMenuPaging.PageItems, ((Dictionary<string, object>)Assert.Single((List<object>)second["controls"]))["id"]);
            Assert.Equal(2, second["pageCount"]);
            Assert.Equal(NibMenuPaging.PageItems + 1, second["totalControls"]);
            Assert.Equal("t", second["title"]);
            Assert.Equal(NibMenuPaging.PageItems, ((List<object>)NibMenuPaging.Page(menu, 0)["controls"]).Count);
        }

        [Fact]
        public void PageStaysWithinPageBytes()
        {
            // Each pad is a third of PageBytes, so three controls plus the page envelope exceed a
            // page while two fit: pages hold 2, then 1.
            var menu = Menu(3, NibMenuPaging.PageBytes / 3);
            var first = NibMenuPaging.Page(menu, 0);
            Assert.Equal(2, ((List<object>)first["controls"]).Count);
            Assert.Equal(2, first["pageCount"]);
            // MaxJsonLength is raised so the size check measures the page instead of hitting the
            // serializer's default limit.
            Assert.True(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(first).Length <= NibMenuPaging.PageBytes);
        }

        [Fact]
        public void PageRefusesAControlLargerThanAPage()
        {
            // With the page envelope, this one control cannot fit on any page, so it is refused
            // rather than paged alone.
            Assert.Equal("MENU_PAGE_TOO_LARGE", Code(() => NibMenuPaging.Page(Menu(1, NibMenuPaging.PageBytes - 50), 0)));
        }

        [Fact]
        public void PageRefusesAPageBeyondTheLast()
        {
            Assert.Equal("MENU_PAGE_INVALID", Code(() => NibMenuPaging.Page(Menu(1), 1)));
        }

        [Theory]
        [InlineData(0, "MENU_CONTROL_UNAVAILABLE")]
        [InlineData(1, null)]
        public void InvokeMustFindItsControlOnTheAskedPage(int page, string expected)
        {
            // Control "c" + PageItems lives on page 1, so an invoke naming page 0 cannot find it.
            var request = Request("invoke_menu", "{\"page\":" + page + ",\"control_id\":\"c" + NibMenuPaging.PageItems + "\"}");
            var menu = Menu(NibMenuPaging.PageItems + 1);
            if (expected == null) NibMenuPaging.ValidateSnapshotPage(menu, request);
            else Assert.Equal(expected, Code(() => NibMenuPaging.ValidateSnapshotPage(menu, request)));
        }

        [Fact]
        public void ResponseAnswersARefusedPageAsAFailure()
        {
            // Page 3 of a one-page menu turns a successful response into a failure that keeps the
            // request id.
            var response = NibMenuPaging.Response(Request("get_menu", "{\"page\":3}"), BridgeResponse.Ok("r", new { menu = Menu(1) }));
            Assert.False(response.success);
            Assert.Equal("MENU_PAGE_INVALID", response.error);
            Assert.Equal("r", response.id);
        }

        [Fact]
        public void DigestChangesWithTheControls()
        {
            var before = NibMenuPaging.DigestControls((List<object>)Menu(2)["controls"], "s");
            var changed = (List<object>)Menu(2)["controls"];
            ((Dictionary<string, object>)changed[1])["kind"] = "enum";
            // A freshly built identical list gives the same digest, so the digest depends on
            // content, not on object identity.
            Assert.Equal(before, NibMenuPaging.DigestControls((List<object>)Menu(2)["controls"], "s"));
            Assert.NotEqual(before, NibMenuPaging.DigestControls(changed, "s"));
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static TorlaTro.Tests.LegacyStandIns;

namespace TorlaTro.Tests
{
    // The control families the Legacy host dispatches to, each on a stand-in mod object.
    public class LegacyFamilyTests
    {
        private static string Refused(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }
        private static readonly Type[] S3 = { typeof(string), typeof(string), typeof(string) };

        // A menu of the Named schemas: one group ("title", "itens") of items (name, caption, value, obj).
        private static void DefineMenu(LegacyStandIns s, string type, string title, string groups)
        {
            s.Fields(type, typeof(string), title).Fields(type, typeof(IList), groups);
            s.Fields("G", typeof(string), "title").Fields("G", typeof(IList), "itens");
            s.Fields("I", typeof(string), "name", "caption", "value").Fields("I", typeof(object), "obj");
        }

        private static object MakeMenu(LegacyStandIns s, string type, string title, string groups, params object[] rows)
        {
            object menu = s.New(type), group = s.New("G");
            var items = new ArrayList();
            for (int i = 0; i < rows.Length; i += 4)
            {
                object item = s.New("I");
                Set(item, "name", rows[i]); Set(item, "caption", rows[i + 1]); Set(item, "value", rows[i + 2]); Set(item, "obj", rows[i + 3]);
                items.Add(item);
            }
            Set(group, "title", ""); Set(group, "itens", items);
            Set(menu, title, "Menu"); Set(menu, groups, new ArrayList { group });
            return menu;
        }

        private static List<Dictionary<string, object>> Rows(LegacyMenuSchema schema, object script, Func<LegacyMenuSchema.ItemContext, List<Dictionary<string, object>>> map)
        {
            var rows = new List<Dictionary<string, object>>();
            schema.InspectDetailed(script, item => { List<Dictionary<string, object>> found = map(item); if (found != null) rows.AddRange(found); return found; });
            return rows;
        }

        // Issue 4: the attached mod answers get_menu under "menu", which the bridge pages.
        [Fact]
        public void AttachedModAnswersGetMenuPagedUnderMenu()
        {
            using (var host = new GameHost())
            {
                SharkOMatic mod = host.Start<SharkOMatic>();
                LegacyModBinding binding = LegacyBindings.Reviewed.Single(b => b.ModId == "nib_sharkomatic_gun");
                Type attachedType = typeof(LegacyRuntimeHost).GetNestedType("LegacyAttached", BindingFlags.NonPublic);
                object attached = attachedType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { binding, mod, host.Folder });
                var server = new BridgeServer(0);
                BridgeResponse answer = null;
                var request = new BridgeRequest { id = "m1", cmd = "get_menu", payload = new Dictionary<string, object> { { "mod_id", binding.ModId } } };
                Assert.True(server.EnqueueRequest(request, response => answer = response));
                QueuedCommand queued;
                Assert.True(server.TryDequeueCommand(out queued));
                attachedType.GetMethod("Enqueue", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(attached, new object[] { queued, (Action)(() => { }) });
                host.Tick();
                Assert.True(answer.success, answer.error);
                var data = (Dictionary<string, object>)answer.data;
                var menu = (Dictionary<string, object>)data["menu"];
                Assert.Equal(host.Folder, data["mod_folder"]);
                Assert.Equal(binding.ModId, menu["mod_id"]);
                Assert.Equal(0, menu["page"]);
                Assert.Equal(1, menu["pageCount"]);
                Assert.Contains((IEnumerable<object>)menu["controls"], c => (string)((IDictionary<string, object>)c)["id"] == "gun.key.menu");
            }
        }

        [Fact]
        public void MenuSchemaListsItemsWithoutSensitiveOnesAndUpdatesOnlyTextValues()
        {
            var mod = new SharkOMatic();
            mod.mMenu.itens.Add(new TItem { name = "speed", caption = "Speed", value = "1.5" });
            mod.mMenu.itens.Add(new TItem { name = "pw", caption = "Patreon password", value = "x" });
            mod.mMenu.itens.Add(new TCount { name = "count", caption = "Count", value = 2 });
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_sharkomatic_gun");
            List<Dictionary<string, object>> rows = schema.Inspect(mod);
            Assert.Equal(new[] { "Speed", "Count" }, rows.Select(r => r["label"]));
            Assert.Equal("float", rows[0]["kind"]);
            Assert.Equal(1.5, rows[0]["value"]);
            schema.UpdateValue(mod, "speed", 2.5);
            Assert.Equal(2.5.ToString(), ((TItem)mod.mMenu.itens[0]).value);
            Assert.Equal("LEGACY_MENU_SCHEMA", Refused(() => schema.UpdateValue(mod, "count", 3)));
        }

        [Fact]
        public void HotkeyBindingWritesTheKeyAndRefusesAName()
        {
            var mod = new SharkOMatic();
            LegacyControlBinding menuKey = LegacyHotkeyBindings.For("nib_sharkomatic_gun").Single(b => b.Id == "gun.key.menu");
            LegacyMappedOptions.Invoke(mod, menuKey, "F6");
            Assert.Equal(Keys.F6, mod.hkShowMenu);
            Assert.Equal("F6", mod.iniFileScripts.ReadINI("hkShowMenu", "hotkeys", null));
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyMappedOptions.Invoke(mod, menuKey, "NoSuchKey")));
            Assert.Equal(Keys.F6, mod.hkShowMenu);
        }
    }
}

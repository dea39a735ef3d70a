using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
        /// <summary>
        /// A family refuses by throwing InvalidOperationException with the error code as its
        /// message.
        /// </summary>
        private static string Refused(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }
        /// <summary>
        /// The three-string signature shared by the ini read and write methods.
        /// </summary>
        private static readonly Type[] S3 = { typeof(string), typeof(string), typeof(string) };

        // A menu of the Named schemas: one group ("title", "itens") of items (name, caption, value, obj).
        private static void DefineMenu(LegacyStandIns s, string type, string title, string groups)
        {
            // Only the menu type's title and groups field names vary per mod. Group and item
            // always use the types "G" and "I".
            s.Fields(type, typeof(string), title).Fields(type, typeof(IList), groups);
            s.Fields("G", typeof(string), "title").Fields("G", typeof(IList), "itens");
            s.Fields("I", typeof(string), "name", "caption", "value").Fields("I", typeof(object), "obj");
        }

        private static object MakeMenu(LegacyStandIns s, string type, string title, string groups, params object[] rows)
        {
            object menu = s.New(type), group = s.New("G");
            var items = new ArrayList();
            // rows come in fours: name, caption, value, obj. A length that isn't a multiple of 4
            // indexes past the end.
            for (int i = 0; i < rows.Length; i += 4)
            {
                object item = s.New("I");
                Set(item, "name", rows[i]); Set(item, "caption", rows[i + 1]); Set(item, "value", rows[i + 2]); Set(item, "obj", rows[i + 3]);
                items.Add(item);
            }
            // Every menu gets exactly one group, with an empty title.
            Set(group, "title", ""); Set(group, "itens", items);
            Set(menu, title, "Menu"); Set(menu, groups, new ArrayList { group });
            return menu;
        }

        private static List<Dictionary<string, object>> Rows(LegacyMenuSchema schema, object script, Func<LegacyMenuSchema.ItemContext, List<Dictionary<string, object>>> map)
        {
            var rows = new List<Dictionary<string, object>>();
            // A family's map returns null for items it doesn't own, and those add no rows.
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
                // LegacyAttached is a non-public nested type, so it is found and constructed by
                // reflection.
                Type attachedType = typeof(LegacyRuntimeHost).GetNestedType("LegacyAttached", BindingFlags.NonPublic);
                object attached = attachedType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { binding, mod, host.Folder });
                var server = new BridgeServer(0);
                BridgeResponse answer = null;
                var request = new BridgeRequest { id = "m1", cmd = "get_menu", payload = new Dictionary<string, object> { { "mod_id", binding.ModId } } };
                // The request is passed in through EnqueueRequest and TryDequeueCommand directly,
                // with no socket involved.
                Assert.True(server.EnqueueRequest(request, response => answer = response));
                QueuedCommand queued;
                Assert.True(server.TryDequeueCommand(out queued));
                // The answer is checked only after the next tick.
                attachedType.GetMethod("Enqueue", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(attached, new object[] { queued, (Action)(() => { }) });
                host.Tick();
                Assert.True(answer.success, answer.error);
                var data = (Dictionary<string, object>)answer.data;
                var menu = (Dictionary<string, object>)data["menu"];
                Assert.Equal(host.Folder, data["mod_folder"]);
                Assert.Equal(binding.ModId, menu["mod_id"]);
                // This small menu fits on a single page, numbered from 0.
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
            // A row captioned as a password must be left out of the listing, as the label check
            // below shows.
            mod.mMenu.itens.Add(new TItem { name = "pw", caption = "Patreon password", value = "x" });
            // An int row is listed but is not a text value, so it can't be updated.
            mod.mMenu.itens.Add(new TCount { name = "count", caption = "Count", value = 2 });
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_sharkomatic_gun");
            List<Dictionary<string, object>> rows = schema.Inspect(mod);
            Assert.Equal(new[] { "Speed", "Count" }, rows.Select(r => r["label"]));
            Assert.Equal("float", rows[0]["kind"]);
            Assert.Equal(1.5, rows[0]["value"]);
            // 2.5 is written back as the text "2.5".
            schema.UpdateValue(mod, "speed", 2.5);
            Assert.Equal("2.5", ((TItem)mod.mMenu.itens[0]).value);
            // A decimal written under a comma culture reads back as the same number.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE, 0.75 would format as "0,75". Reading back 0.75 shows the write ignores
            // the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { schema.UpdateValue(mod, "speed", 0.75); } finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(0.75, schema.Inspect(mod)[0]["value"]);
            // Writing a non-text row is refused as LEGACY_MENU_SCHEMA.
            Assert.Equal("LEGACY_MENU_SCHEMA", Refused(() => schema.UpdateValue(mod, "count", 3)));
        }

        [Fact]
        public void HotkeyBindingWritesTheKeyAndRefusesAName()
        {
            var mod = new SharkOMatic();
            LegacyControlBinding menuKey = LegacyHotkeyBindings.For("nib_sharkomatic_gun").Single(b => b.Id == "gun.key.menu");
            // The key name is parsed to Keys, set on the field, and saved under
            // hotkeys/hkShowMenu.
            LegacyMappedOptions.Invoke(mod, menuKey, "F6");
            Assert.Equal(Keys.F6, mod.hkShowMenu);
            Assert.Equal("F6", mod.iniFileScripts.ReadINI("hkShowMenu", "hotkeys", null));
            // An unknown key name is refused before anything changes, so hkShowMenu stays F6.
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyMappedOptions.Invoke(mod, menuKey, "NoSuchKey")));
            Assert.Equal(Keys.F6, mod.hkShowMenu);
        }

        private static void WriteIni(string path, string key, string section, object value)
        {
            // Lines look like "section|key=value". Older lines for the same key are dropped, so
            // the latest write wins.
            var lines = File.Exists(path) ? File.ReadAllLines(path).Where(l => !l.StartsWith(section + "|" + key + "=")).ToList() : new List<string>();
            lines.Add(section + "|" + key + "=" + value);
            File.WriteAllLines(path, lines);
        }

        private static string ReadIni(string path, string key, string section, string absent)
        {
            string line = File.Exists(path) ? File.ReadAllLines(path).LastOrDefault(l => l.StartsWith(section + "|" + key + "=")) : null;
            // 2 skips the '|' and '='. For example, "Settings|OptionA=True" gives Substring(8 + 7
            // + 2 = 17), which is "True".
            return line == null ? absent : line.Substring(section.Length + key.Length + 2);
        }

        // CriminalsV: script ᙉ, saved cars ᙉ+ᝫᙉ, an ini reader ៅ, its constants in ᙈ.
        private static object Criminals(out LegacyStandIns s, string folder)
        {
            // Returned through out because callers build more instances of these types from the
            // same LegacyStandIns.
            s = new LegacyStandIns();
            // An out parameter can't be used inside a lambda, so the lambda captures this copy
            // instead.
            LegacyStandIns mod = s;
            DefineMenu(s, "ᠫ", "ᢇ", "ᡱ");
            s.Fields("ៅ", typeof(string), "\u176Dᙉ").Ctor("ៅ", new[] { typeof(string) }, (ini, a) => Set(ini, "\u176Dᙉ", a[0]))
             .Method("ៅ", "ះ", typeof(string), S3, (ini, a) => ReadIni((string)Get(ini, "\u176Dᙉ"), (string)a[0], (string)a[1], (string)a[2]))
             .Method("ៅ", "៳", typeof(void), new[] { typeof(string), typeof(string), typeof(bool) }, (ini, a) => { WriteIni((string)Get(ini, "\u176Dᙉ"), (string)a[0], (string)a[1], a[2]); return null; })
             .Method("ៅ", "ៗ", typeof(void), S3, (ini, a) => { WriteIni((string)Get(ini, "\u176Dᙉ"), (string)a[0], (string)a[1], a[2]); return null; });
            s.Fields("ᙉ+ᝫᙉ", typeof(object), "ᝥ").Fields("ᙉ+ᝫᙉ", typeof(int), "ឫ").Fields("ᙉ+ᝫᙉ", typeof(string), "ឳ", "ត")
             .Action("ᙉ+ᝫᙉ", "ឋ", car => File.Delete((string)Get(car, "ត")));
            s.Fields("ᙉ", typeof(bool), "\u180Fᙉ", "ᠮᙉ").Fields("ᙉ", typeof(IList), "\u181Dᙉ", "ᡈᙉ").Fields("ᙉ", typeof(string), "᠄ᙉ").Fields("ᙉ", typeof(double), "ᡚᙉ")
             .Fields("ᙉ", typeof(object), "\u181Eᙉ", "ᠩᙉ", "᠊ᙉ").Fields("ᙉ", s.Type("ᠫ"), "\u181Fᙉ", "ᙋ").Fields("Crime", typeof(string), "ᝅ")
             .Method("ᙉ", "ធᙉ", typeof(void), new[] { typeof(bool), typeof(bool) }, (script, a) => {
                 object car = Get(script, "\u181Eᙉ");
                 // A saved car's file is the folder, then "/Cars/", then the car's name, then
                 // ".ini".
                 string path = Get(script, "᠄ᙉ") + "/Cars/" + Get(car, "ឳ") + ".ini";
                 WriteIni(path, "Name", "Car", Get(car, "ឳ")); Set(car, "ត", path); return null; })
             .Action("ᙉ", "នᙉ", script => { var cars = (IList)Get(script, "\u181Dᙉ"); foreach (object car in cars.Cast<object>().ToList()) if (!File.Exists((string)Get(car, "ត"))) cars.Remove(car); })
             .Method("ᙉ", "មᙉ", typeof(void), new[] { typeof(string) }, (script, a) => { object crime = mod.New("Crime"); Set(crime, "ᝅ", a[0]); ((IList)Get(script, "ᡈᙉ")).Add(crime); return null; });
            s.Constants("ᥝ", "OptionA", "ᥟ", "Settings", "ᙏᙂ", "Multiplier", "ᙑᙂ", "Settings", "ឍᙂ", "<0>", "តᙂ", "<1>", "ទᙂ", "<2>", "នᙂ", "<3>", "ផᙂ", "<4>", "ភᙂ", "<5>", "ឳᙂ", "<6>", "លᙂ", "<7>", "ឝᙂ", "<8>",
                "សᙂ", "default", "ឡᙂ", "none", "\u17EBᙂ", "/Cars", "ឩᙂ", "/Cars/", "ឫᙂ", ".ini", "ឭᙂ", "Name", "ឯᙂ", "Car",
                "ᙟᙂ", "car:", "᥍", "car:", "᥏", "Delete ", "ᥑ", "?", "\u196F", "crime:", "ᢝ", "Robbery");
            object criminals = s.New("ᙉ");
            s.SetConstants();
            // Both lists start empty. The folder is where saved car files go.
            Set(criminals, "\u180Fᙉ", true); Set(criminals, "\u181Dᙉ", new ArrayList()); Set(criminals, "ᡈᙉ", new ArrayList()); Set(criminals, "᠄ᙉ", folder);
            return criminals;
        }

        [Fact]
        public void MappedOptionSavesACriminalsSwitchAndRefusesText()
        {
            string ini = Path.GetTempFileName();
            LegacyStandIns s;
            // folder is null because this test saves no cars.
            object script = Criminals(out s, null), config = s.New("ៅ");
            Set(config, "\u176Dᙉ", ini); Set(script, "᠊ᙉ", config);
            LegacyControlBinding option = LegacyMappedOptions.Criminals().Single(b => b.Id == "option.a");
            // The string "true" is refused. This switch takes only a bool.
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyMappedOptions.Invoke(script, option, "true")));
            LegacyMappedOptions.Invoke(script, option, true);
            Assert.Equal(true, Get(script, "ᠮᙉ"));
            // The bool is saved through ToString, so the file holds "True".
            Assert.Equal("True", ReadIni(ini, "OptionA", "Settings", null));
            // 0.1 + 0.2 is 0.30000000000000004. Exact equality shows the double reaches the field
            // unrounded.
            LegacyMappedOptions.Invoke(script, LegacyMappedOptions.Criminals().Single(b => b.Id == "option.multiplier"), 0.1 + 0.2);
            Assert.Equal(0.1 + 0.2, Get(script, "ᡚᙉ"));
            File.Delete(ini);
        }

        [Fact]
        public void CriminalGarageSavesTheCurrentCarAndRefusesTheStaleId()
        {
            using (var host = new GameHost())
            {
                LegacyStandIns s;
                // "scripts" is relative and resolves inside the host folder, which GameHost made
                // the working directory.
                object script = Criminals(out s, "scripts");
                Directory.CreateDirectory(Path.Combine(host.Folder, "scripts", "Cars"));
                // The spawned adder, set as the player's vehicle, is the current car the garage
                // offers to save.
                int car = SHVDN.GameWorld.Spawn(new GTA.Model("adder").Hash, GTA.Math.Vector3.Zero, 0f);
                SHVDN.GameWorld.Get(SHVDN.GameWorld.PlayerPed).Vehicle = car;
                string id = (string)LegacyCriminalGarage.Controls(script, "nib_criminalsv").Single()["id"];
                // The id holds the vehicle handle and "unsaved". After the save the same id no
                // longer applies, which is why the second call below is refused.
                Assert.Equal("crimegarage:" + car + ":unsaved:save", id);
                // The name is trimmed: " My Car " becomes "My Car", which names both the saved car
                // and its file.
                LegacyCriminalGarage.Invoke(script, "nib_criminalsv", id, " My Car ");
                object saved = ((IList)Get(script, "\u181Dᙉ")).Cast<object>().Single();
                Assert.Equal("My Car", Get(saved, "ឳ"));
                Assert.Equal(car, Get(saved, "ឫ"));
                Assert.True(File.Exists(Path.Combine(host.Folder, "scripts", "Cars", "My Car.ini")));
                Assert.Equal("MENU_CONTROL_UNAVAILABLE", Refused(() => LegacyCriminalGarage.Invoke(script, "nib_criminalsv", id, "Other")));
            }
        }

        [Fact]
        public void CriminalVehiclesDeletesASavedCarOnlyWhenConfirmed()
        {
            string folder = Path.Combine(Path.GetTempPath(), "torlatro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Cars"));
            LegacyStandIns s;
            object script = Criminals(out s, folder), car = s.New("ᙉ+ᝫᙉ");
            string file = Path.Combine(folder, "Cars", "Old.ini");
            File.WriteAllText(file, "Car|Name=Old");
            Set(car, "ត", file); Set(car, "ឳ", "Old"); ((IList)Get(script, "\u181Dᙉ")).Add(car);
            // The menu row carries the saved car object in obj.
            Set(script, "\u181Fᙉ", MakeMenu(s, "ᠫ", "ᢇ", "ᡱ", "car:1", "Old", "", car));
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_criminalsv");
            Dictionary<string, object> delete = Rows(schema, script, item => LegacyCriminalVehicles.Map(script, "nib_criminalsv", schema, item)).Single(r => ((string)r["id"]).Contains(":delete:"));
            Assert.Equal("Delete Old?", delete["confirmationText"]);
            // Without confirmation the delete is refused and the file stays.
            Assert.Equal("MENU_CONFIRMATION_REQUIRED", Refused(() => LegacyCriminalVehicles.Invoke(script, "nib_criminalsv", schema, (string)delete["id"], null, false)));
            Assert.True(File.Exists(file));
            LegacyCriminalVehicles.Invoke(script, "nib_criminalsv", schema, (string)delete["id"], null, true);
            Assert.False(File.Exists(file));
            // A confirmed delete removes both the file and the list entry.
            Assert.Empty((IList)Get(script, "\u181Dᙉ"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CriminalControlsStartTheCrimeOfAProfileOnlyWhenNoneRuns()
        {
            LegacyStandIns s;
            object script = Criminals(out s, null);
            // The row's obj is the crime name that gets started.
            Set(script, "ᙋ", MakeMenu(s, "ᠫ", "ᢇ", "ᡱ", "crime:rob", "Robbery", "", "Robbery"));
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_criminalsv");
            string id = (string)Rows(schema, script, item => LegacyCriminalControls.Map(script, "nib_criminalsv", schema, item)).Single()["id"];
            LegacyCriminalControls.Invoke(script, "nib_criminalsv", schema, id, null);
            Assert.Equal("Robbery", Get(((IList)Get(script, "ᡈᙉ"))[0], "ᝅ"));
            // While a crime is in the list, starting another is refused.
            Assert.Equal("MENU_CONTROL_UNAVAILABLE", Refused(() => LegacyCriminalControls.Invoke(script, "nib_criminalsv", schema, id, null)));
        }

        [Fact]
        public void InlineControlSavesQuantumBreaksSwitchAndRefusesANumber()
        {
            string ini = Path.GetTempFileName();
            var s = new LegacyStandIns();
            // The switch is written as "1" or "0" through WriteINIBool.
            s.Fields("QuantumBreak", typeof(bool), "45AAA", "31AA1").Fields("QuantumBreak", typeof(object), "71AA1").Fields("Ini", typeof(string), "ᙅ")
             .Method("Ini", "WriteINIBool", typeof(void), new[] { typeof(string), typeof(string), typeof(bool) }, (c, a) => { WriteIni(ini, (string)a[0], (string)a[1], (bool)a[2] ? "1" : "0"); return null; })
             .Method("Ini", "ReadINI", typeof(string), S3, (c, a) => ReadIni(ini, (string)a[0], (string)a[1], (string)a[2]));
            object script = s.New("QuantumBreak"), config = s.New("Ini");
            Set(config, "ᙅ", ini); Set(script, "71AA1", config);
            LegacyModBinding mod = LegacyBindings.Reviewed.Single(b => b.ModId == "nib_quantum_break");
            LegacyControlBinding enabled = mod.Controls.Single(c => c.Id == "mod.enabled");
            // The integer 1 is refused. Only a bool is accepted.
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyInlineControls.Invoke(script, mod, enabled, 1)));
            LegacyInlineControls.Invoke(script, mod, enabled, true);
            Assert.Equal(true, Get(script, "45AAA"));
            // Saved under general/bEnabled as "1".
            Assert.Equal("1", ReadIni(ini, "bEnabled", "general", null));
            File.Delete(ini);
        }

        [Fact]
        public void InlineControlSavesOblivionsDecimalAsAsked()
        {
            string ini = Path.GetTempFileName();
            var s = new LegacyStandIns();
            s.Fields("Oblivion", typeof(double), "5HAA1").Fields("Oblivion", typeof(object), "1HAA1").Fields("Ini", typeof(string), "ᙅ")
             .Method("Ini", "WriteINI", typeof(void), S3, (c, a) => { WriteIni(ini, (string)a[0], (string)a[1], a[2]); return null; })
             .Method("Ini", "ReadINI", typeof(string), S3, (c, a) => ReadIni(ini, (string)a[0], (string)a[1], (string)a[2]));
            object script = s.New("Oblivion"), config = s.New("Ini");
            Set(config, "ᙅ", ini); Set(script, "1HAA1", config);
            LegacyModBinding mod = LegacyBindings.Reviewed.Single(b => b.ModId == "nib_oblivion_drones");
            // 0.30000000000000004 reaches the field unrounded.
            LegacyInlineControls.Invoke(script, mod, mod.Controls.Single(c => c.Id == "drone.separation"), 0.1 + 0.2);
            Assert.Equal(0.1 + 0.2, Get(script, "5HAA1"));
            File.Delete(ini);
        }

        [Fact]
        public void ProfileControlAppliesAPedProfileAndTheModelGuardRefusesACar()
        {
            var s = new LegacyStandIns();
            DefineMenu(s, "\u191F", "ᥭ", "ᥥ");
            // "+" joins outer and nested type names, as in the FullName .NET gives a nested type.
            const string profileType = "ះᙂ+៑ᙂ";
            s.Fields(profileType, typeof(string), "᠕ᙂ");
            s.Fields("ᝯ", s.Type("\u191F"), "ᥞᙈ").Fields("ᝯ", typeof(bool), "ᥚᙈ").Fields("ᝯ", typeof(object), "ᥙᙈ", "ᙞᙉ").Fields("ᝯ", typeof(IList), "ᙝᙉ")
             .Method("ᝯ", "ᢋᙈ", typeof(void), new Type[] { s.Type(profileType) }, (script, a) => {
                 object controller = new object();
                 Set(script, "ᥙᙈ", a[0]); Set(script, "ᙞᙉ", controller); ((IList)Get(script, "ᙝᙉ")).Add(controller); return null; });
            object mod = s.New("ᝯ"), skater = s.New(profileType), car = s.New(profileType);
            // One ped model and one vehicle model, so the model guard meets both cases.
            Set(skater, "᠕ᙂ", "a_m_y_skater_01"); Set(car, "᠕ᙂ", "adder");
            Set(mod, "ᥚᙈ", true); Set(mod, "ᙝᙉ", new ArrayList());
            Set(mod, "ᥞᙈ", MakeMenu(s, "\u191F", "ᥭ", "ᥥ", "p1", "Skater", "", skater, "p2", "Car", "", car));
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_simple_custom_cam");
            List<Dictionary<string, object>> rows = Rows(schema, mod, item => LegacyProfileControls.Map(mod, "nib_simple_custom_cam", schema, item));
            Assert.Equal("a_m_y_skater_01", rows[0]["playerModel"]);
            // The vehicle profile is refused as MODEL_NOT_AVAILABLE.
            Assert.Equal("MODEL_NOT_AVAILABLE", Refused(() => LegacyProfileControls.Invoke(mod, "nib_simple_custom_cam", schema, (string)rows[1]["id"], null)));
            LegacyProfileControls.Invoke(mod, "nib_simple_custom_cam", schema, (string)rows[0]["id"], null);
            Assert.Same(skater, Get(mod, "ᥙᙈ"));
        }

        [Fact]
        public void EntryKeyRebindsACoffinDanceKeyAndRefusesANumber()
        {
            var s = new LegacyStandIns();
            // The entry type is nested in the manager type, and the manager holds both the ini and
            // the menu.
            const string menu = "́̌̇.́̌̆", manager = "́̐̃.́̐̂", entry = "́̐̃.́̐̂+̃̎̇+̃̔̉";
            var disk = new Dictionary<string, string>();
            s.Enum("EntryKind", "boolVar", "keyVar");
            s.Fields(menu, typeof(string), "́̎̄").Fields(menu, typeof(IList), "́̎̔")
             .Fields("Group", typeof(string), "̃̅̆").Fields("Group", typeof(IList), "̃̅̄")
             .Fields("Item", typeof(string), "̃̄̊", "̃̄̋", "̃̄̌").Fields("Item", typeof(object), "̃̄̏")
             .Fields("Ini", typeof(string), "́̆̉").Method("Ini", "́̆̄", typeof(string), S3, (c, a) => { string v; return disk.TryGetValue(a[1] + "/" + a[0], out v) ? v : a[2]; })
             .Fields(manager, typeof(object), "̗̃̎", "Menu").Method(manager, "̃̎̒", typeof(object), Type.EmptyTypes, (m, a) => Get(m, "Menu"))
             .Fields(entry, typeof(object), "̃̔̏", "̃̔̌").Fields(entry, s.Type("EntryKind"), "̃̔̑").Fields(entry, typeof(string), "̃̔̓", "̃̔̒")
             .Action(entry, "̃̔̋", e => disk[Get(e, "̃̔̒") + "/" + Get(e, "̃̔̓")] = Get(e, "̃̔̏").ToString())
             .Action(entry, "̃̔̊", e => Set(e, "̃̔̏", Enum.Parse(typeof(Keys), disk[Get(e, "̃̔̒") + "/" + Get(e, "̃̔̓")])))
             .Fields("Coffin", typeof(object), "̃̎");
            object script = s.New("Coffin"), owner = s.New(manager), config = s.New("Ini"), key = s.New(entry), view = s.New(menu), group = s.New("Group"), row = s.New("Item");
            Set(config, "́̆̉", "coffin.ini"); Set(owner, "̗̃̎", config); Set(script, "̃̎", owner);
            // Value 1 of EntryKind is keyVar, which marks this entry as a key.
            Set(key, "̃̔̏", Keys.F5); Set(key, "̃̔̌", owner); Set(key, "̃̔̑", Enum.ToObject(s.Built("EntryKind"), 1)); Set(key, "̃̔̓", "keyMenu"); Set(key, "̃̔̒", "keys");
            Set(row, "̃̄̊", "keyMenu"); Set(row, "̃̄̋", "Menu key"); Set(row, "̃̄̌", "F5"); Set(row, "̃̄̏", key);
            Set(group, "̃̅̆", ""); Set(group, "̃̅̄", new ArrayList { row });
            Set(view, "́̎̄", "Coffin Dance"); Set(view, "́̎̔", new ArrayList { group }); Set(owner, "Menu", view);
            LegacyMenuSchema schema = LegacyMenuSchema.For("nib_coffin_dance");
            Dictionary<string, object> control = Rows(schema, script, item => LegacyEntryKeys.Map(script, "nib_coffin_dance", schema, item)).Single();
            Assert.Equal("F5", control["value"]);
            // The number 6 is refused. Only key names are taken.
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyEntryKeys.Invoke(script, "nib_coffin_dance", schema, (string)control["id"], 6)));
            // A rebind must update the entry's key, the saved value on disk, and the row's shown
            // text.
            LegacyEntryKeys.Invoke(script, "nib_coffin_dance", schema, (string)control["id"], "F6");
            Assert.Equal(Keys.F6, Get(key, "̃̔̏"));
            Assert.Equal("F6", disk["keys/keyMenu"]);
            Assert.Equal("F6", Get(row, "̃̄̌"));
        }

        [Fact]
        public void WatchContextCyclesTheTargetsHackAndRefusesAValue()
        {
            var s = new LegacyStandIns();
            s.Enum("HackMode", "alarm", "blackout").Enum("TargetKind", "money", "car");
            s.Fields("ᣥ+ᝪᙋ", typeof(bool), "ᤩ").Fields("ᣥ+ᝪᙋ", s.Type("HackMode"), "᥇").Fields("ᣥ+ᝪᙋ", s.Type("TargetKind"), "ᥥ")
             .Fields("ᣥ", typeof(object), "ᡱᙋ").Fields("ᣥ", typeof(bool), "ᠱᙋ")
             .Method("ᣥ", "ឧᙋ", typeof(bool), Type.EmptyTypes, (w, a) => true)
             .Action("ᣥ", "ដᙋ", w => { object target = Get(w, "ᡱᙋ"); Set(target, "᥇", Enum.ToObject(target.GetType().GetField("᥇").FieldType, 1)); });
            object script = s.New("ᣥ"), hacked = s.New("ᣥ+ᝪᙋ");
            // A flagged target with the watch flag set gives the mode row and the cycle row.
            Set(hacked, "ᤩ", true); Set(script, "ᡱᙋ", hacked); Set(script, "ᠱᙋ", true);
            List<Dictionary<string, object>> rows = LegacyWatchContext.Controls(script, "nib_watchdogs_hacks");
            Assert.Equal("alarm", rows[0]["value"]);
            string cycle = (string)rows[1]["id"];
            // Cycling takes no value, so true is refused.
            Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyWatchContext.Invoke(script, "nib_watchdogs_hacks", cycle, true)));
            LegacyWatchContext.Invoke(script, "nib_watchdogs_hacks", cycle, null);
            Assert.Equal("blackout", Get(hacked, "᥇").ToString());
        }

        [Fact]
        public void WatchModelPutsOnTheSuitAndRefusesAValue()
        {
            using (new GameHost())
            {
                var s = new LegacyStandIns();
                DefineMenu(s, "ផ", "៥", "៝");
                Type[] ped = { typeof(GTA.Ped), typeof(int) };
                foreach (string name in new[] { "saveUserClothes", "saveUserWeapons", "restorePedWeapons" }) s.Method("THelper", name, typeof(void), ped, (n, a) => null, true);
                // Only Exists does real work here, which lets the created prop be checked after
                // the suit goes on.
                s.Method("THelper", "Exists", typeof(bool), new[] { typeof(GTA.Entity) }, (n, a) => a[0] != null && ((GTA.Entity)a[0]).Exists(), true)
                 .Method("THelper", "clearObjects", typeof(void), new[] { typeof(int), typeof(GTA.Math.Vector3), typeof(double), typeof(GTA.Entity) }, (n, a) => null, true)
                 .Method("THelper", "getCreationPos", typeof(GTA.Math.Vector3), new[] { typeof(double), typeof(double), typeof(bool) }, (n, a) => GTA.Math.Vector3.Zero, true)
                 .Method("THelper", "attachEntToEnt", typeof(void), new[] { typeof(GTA.Entity), typeof(GTA.Entity), typeof(int), typeof(int), typeof(GTA.Math.Vector3), typeof(GTA.Math.Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }, (n, a) => null, true);
                s.Fields("ᣥ", typeof(string), "ᠪᙋ").Fields("ᣥ", s.Type("ផ"), "Menu").Fields("ᣥ", typeof(GTA.Model), "ᡄᙋ", "ᡅᙋ", "ᠬᙋ").Fields("ᣥ", typeof(object), "ᡂᙋ", "ᡃᙋ")
                 .Action("ᣥ", "៚ᙋ", w => { })
                 .Constants("់ᙈ", "suit", "៍ᙈ", "prop_cs_beer_bot_01", "៏ᙈ", "prop_ld_jerrycan_01");
                object script = s.New("ᣥ");
                s.SetConstants();
                // Wearing the suit changes the player to this model.
                Set(script, "ᠪᙋ", "s_m_y_swat_01");
                Set(script, "Menu", MakeMenu(s, "ផ", "៥", "៝", "suit", "Wear the suit", "", null));
                LegacyMenuSchema schema = LegacyMenuSchema.For("nib_watchdogs_hacks");
                string id = (string)Rows(schema, script, item => LegacyWatchModel.Map(script, "nib_watchdogs_hacks", schema, item)).Single()["id"];
                Assert.Equal("OPTION_VALUE_INVALID", Refused(() => LegacyWatchModel.Invoke(script, "nib_watchdogs_hacks", schema, id, true)));
                LegacyWatchModel.Invoke(script, "nib_watchdogs_hacks", schema, id, null);
                Assert.Equal(new GTA.Model("s_m_y_swat_01").Hash, GTA.Game.Player.Character.Model.Hash);
                // Putting on the suit also creates a prop that must exist afterwards.
                Assert.True(((GTA.Prop)Get(script, "ᡂᙋ")).Exists());
            }
        }
    }
}

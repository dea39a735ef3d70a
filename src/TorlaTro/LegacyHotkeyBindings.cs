/*
 * Lists the keybind bindings of several legacy script mods, keyed by mod id. For() returns a fixed
 * array for a recognised id and an empty one otherwise. Two factories set how each binding is
 * stored: one for plain config keys in a "hotkeys" section, the other picking member names from a
 * short mod tag and taking the section from the caller.
 */
using System.IO;
using System.Web.Script.Serialization;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TorlaTro
{
    internal static class LegacyHotkeyBindings
    {
        /// <summary>
        /// Every binding from here uses its key literally in the "hotkeys" section. ConfigPath is
        /// "iniFile" when the config member is "iniFile" or "iniFileScripts", which covers both
        /// sharkomatic configs; any other config member gets the one fixed alternative.
        /// </summary>
        private static LegacyControlBinding Named(string id, string label, string field,
            string config, string key)
        {
            return new LegacyControlBinding(id, label, field, "keybind", null) {
                ConfigField = config, ConfigKey = key, ConfigSection = "hotkeys", TextWriter = "WriteINI", Reader = "settingsGetString",
                ConfigPath = config == "iniFile" || config == "iniFileScripts" ? "iniFile" : "ᙅ", RawReader = "ReadINI", LiteralConfigKey = true };
        }
        /// <summary>
        /// Writer, reader, path and raw reader names depend on the tag: "crime" and "watch" each
        /// get their own set, and any other tag, such as "cam", gets the third. The section comes
        /// from the caller, and LiteralConfigKey is not set here.
        /// </summary>
        private static LegacyControlBinding Obfuscated(string mod, string id, string label,
            string field, string config, string key, string section)
        {
            return new LegacyControlBinding(id, label, field, "keybind", null) {
                ConfigField = config, ConfigKey = key, ConfigSection = section,
                TextWriter = mod == "crime" ? "ៗ" : "ᙛ", Reader = mod == "crime" ? "៓" : "ᙗ",
                ConfigPath = mod == "crime" ? "\u176Dᙉ" : mod == "watch" ? "ᝫᙋ" : "ᡗᙈ",
                RawReader = mod == "crime" ? "ះ" : "ᙋ" };
        }
        /// <summary>
        /// Mod ids match exactly and case-sensitively; in each array the menu key comes first and
        /// its modifier second.
        /// </summary>
        internal static LegacyControlBinding[] For(string mod)
        {
            if (mod == "nib_simple_custom_cam") return new[] {
                Obfuscated("cam", "camera.key.menu", "Phím mở menu", "ᥔᙈ", "ᥒᙈ", "\u1975ᙇ", "\u1943ᙇ"),
                Obfuscated("cam", "camera.key.modifier", "Phím kết hợp mở menu", "ᥕᙈ", "ᥒᙈ", "᥅ᙇ", "᥇ᙇ"),
                Obfuscated("cam", "camera.key.lock", "Phím khóa camera", "ᥢᙈ", "ᥖᙈ", "\u175Dᙈ", "\u175Fᙈ") };
            if (mod == "nib_watchdogs_hacks") return new[] {
                Obfuscated("watch", "watch.key.menu", "Phím mở menu", "ᠡᙋ", "\u181Fᙋ", "ᢑᙇ", "ᢓᙇ"),
                Obfuscated("watch", "watch.key.modifier", "Phím kết hợp mở menu", "ᠢᙋ", "\u181Fᙋ", "ᢕᙇ", "ᢗᙇ"),
                Obfuscated("watch", "watch.key.hack", "Phím hack mục tiêu", "ᠣᙋ", "ᠦᙋ", "ᢧᙇ", "ᢩᙇ"),
                Obfuscated("watch", "watch.key.cycle", "Phím đổi hành động hack", "ᠤᙋ", "ᠦᙋ", "\u18ABᙇ", "\u18ADᙇ"),
                Obfuscated("watch", "watch.key.arrest", "Phím bắt giữ", "ᠥᙋ", "ᠦᙋ", "\u18AFᙇ", "ᢱᙇ") };
            if (mod == "nib_criminalsv") return new[] {
                Obfuscated("crime", "crime.key.menu", "Phím mở menu", "᠈ᙉ", "᠆ᙉ", "\u181B", "\u181D"),
                Obfuscated("crime", "crime.key.modifier", "Phím kết hợp mở menu", "᠉ᙉ", "᠆ᙉ", "\u181F", "ᠡ") };
            if (mod == "nib_oblivion_drones") return new[] {
                Named("drone.key.menu", "Phím mở menu", "CGAA1", "9GAA1", "hkShowMenu"),
                Named("drone.key.modifier", "Phím kết hợp mở menu", "0HAAA", "9GAA1", "hkShowMenuKeyTwo"),
                Named("drone.key.ally", "Phím gọi đồng minh", "CHAA1", "1HAA1", "hkSpawnAlly"),
                Named("drone.key.enemy", "Phím gọi đối thủ", "0A0AA", "1HAA1", "hkSpawnEnemy"),
                Named("drone.key.killer", "Phím gọi sát thủ", "1A0A1", "1HAA1", "hkSpawnKiller"),
                Named("drone.key.remove", "Phím xóa drone", "2A0AA", "1HAA1", "hkRemoveDrones") };
            if (mod == "nib_quantum_break") return new[] {
                Named("time.key.menu", "Phím mở menu", "51AA1", "81AAA", "hkShowMenu"),
                Named("time.key.modifier", "Phím kết hợp mở menu", "61AAA", "81AAA", "hkShowMenuKeyTwo"),
                Named("time.hotkey", "Phím dừng thời gian", "65AAA", "71AA1", "hkTriggerTimestop") };
            if (mod == "nib_sharkomatic_gun") return new[] {
                Named("gun.key.menu", "Phím mở menu", "hkShowMenu", "iniFileScripts", "hkShowMenu"),
                Named("gun.key.modifier", "Phím kết hợp mở menu", "hkShowMenuKeyTwo", "iniFileScripts", "hkShowMenuKeyTwo"),
                Named("gun.hotkey", "Phím bật Sharkomatic", "hkEnableGun", "iniFile", "hkEnableGun") };
            // An unknown id yields an empty array, not null.
            return new LegacyControlBinding[0];
        }
    }
}

/*
 * Holds a fixed table of mod descriptions. Each entry pairs a mod id with a file name, a
 * 64-hex-digit hash, a script type name, an optional menu field and a list of control bindings.
 * The static constructor builds the table once, then merges in each mod's hotkey bindings from
 * LegacyHotkeyBindings. A hotkey binding replaces any built-in control that has the same Id.
 * LegacyControlBinding carries per-control field names and flags, most of which are left null or
 * false unless an object initializer sets them.
 */
using System;
using System.Collections.Generic;

namespace TorlaTro
{
    /// <summary>
    /// Describes one control of a mod. The constructor fills only the five core strings; every
    /// other member keeps its default (null, 0 or false) unless an object initializer sets it, as
    /// the drone.control entry does with MenuKey and LiteralMenuKey.
    /// </summary>
    internal sealed class LegacyControlBinding
    {
        /// <summary>
        /// Dotted identifier such as "time.scale"; the static constructor matches hotkey overrides
        /// against it with ordinal string equality.
        /// </summary>
        internal string Id;
        /// <summary>
        /// Display text; the drone.control entry passes null here and supplies MenuKey instead.
        /// </summary>
        internal string Label;
        /// <summary>
        /// Name of the member on the mod's script that backs the control; null for every "action"
        /// entry in the table.
        /// </summary>
        internal string Field;
        /// <summary>
        /// Values used in the table are "bool", "float", "enum", "info" and "action".
        /// </summary>
        internal string Kind;
        /// <summary>
        /// Name of a second member paired with Field; null on most entries, and only the first
        /// control of a mod sets it in the shown table.
        /// </summary>
        internal string Toggle;
        internal string MenuKey;
        internal string ConfigField;
        internal string ConfigKey;
        internal string ConfigSection;
        internal string BoolWriter;
        internal string TextWriter;
        internal string Reader;
        internal string BoolReader;
        internal string Cleanup;
        internal string ConfigPath;
        internal string RawReader;
        /// <summary>
        /// Nullable, so a control can leave either bound unset independently of the other.
        /// </summary>
        internal double? Minimum;
        internal double? Maximum;
        internal string Decoder;
        internal string EntryGetter;
        internal string EntryValue;
        internal string EntrySave;
        internal string EntryLoad;
        internal string EntryConfig;
        internal string EntrySection;
        internal int KeyOffset;
        internal string Action;
        /// <summary>
        /// Set to true together with MenuKey on the drone.control entry; stays false when MenuKey
        /// is not given.
        /// </summary>
        internal bool LiteralMenuKey;
        internal bool LiteralConfigKey;
        /// <summary>
        /// Reference to another binding of the same type; null unless set by an initializer, and
        /// never set in this table.
        /// </summary>
        internal LegacyControlBinding Coupled;
        internal bool CoupleWhen;
        internal bool CoupleValue;

        /// <summary>
        /// Only the five values shared by every entry are taken here; none of them is checked, so
        /// null label, field or toggle are all accepted.
        /// </summary>
        internal LegacyControlBinding(string id, string label, string field, string kind, string toggle)
        {
            Id = id;
            Label = label;
            Field = field;
            Kind = kind;
            Toggle = toggle;
        }
    }

    /// <summary>
    /// Groups one mod's identity strings with its controls; fields are plain and public to the
    /// assembly, so the static constructor can replace Controls after the table is built.
    /// </summary>
    internal sealed class LegacyModBinding
    {
        internal string ModId;
        internal string FileName;
        internal string BinaryHash;
        internal string ScriptType;
        internal string MenuField;
        /// <summary>
        /// Rebuilt by the LegacyBindings static constructor once the hotkey overrides have been
        /// merged, so readers after type initialization see the merged array.
        /// </summary>
        internal LegacyControlBinding[] Controls;
    }

    /// <summary>
    /// Static lookup table of the mods described in this file; all of it is built on first access
    /// to the type.
    /// </summary>
    internal static class LegacyBindings
    {
        /// <summary>
        /// Two 64-character hex constants of the same shape as each entry's BinaryHash, exposed for
        /// code outside this type.
        /// </summary>
        internal const string ApiHash =
            "F94FB3B268E75A2806656F3CA747D1100EA8A5DF9EFE44A659C3EC8FD0BDE918";
        internal const string HostHash =
            "1B4942A09E743411DD53F5D7AFFFF356C3A298EE0DA8C3EB2DB46C149A14FE2E";

        /// <summary>
        /// Array is readonly but its entries are not: the static constructor mutates each entry's
        /// Controls after assigning the array.
        /// </summary>
        internal static readonly LegacyModBinding[] Reviewed;

        /// <summary>
        /// Runs once, before first use of LegacyBindings, in two steps: build the table, then
        /// overlay hotkey bindings per mod.
        /// </summary>
        static LegacyBindings()
        {
            // Some entries take their controls from LegacyMappedOptions factory methods; the
            // others list them inline with the five-argument constructor.
            Reviewed = new LegacyModBinding[]
            {
                new LegacyModBinding
                {
                    // Ids in this table are the keys used by LegacyHotkeyBindings.For below and by
                    // LegacyMenuSchema.For, so renaming one here breaks both lookups.
                    ModId = "nib_coffin_dance",
                    FileName = "dancaDuCaixao.ndll",
                    ScriptType = "́́.́̀",
                    BinaryHash = "936EC2B50967F4F9583F26BAF12A5AFA04FC7017ABE54A801F93A9DB145372A1",
                    Controls = LegacyMappedOptions.Coffin()
                },
                new LegacyModBinding
                {
                    ModId = "nib_simple_meter",
                    FileName = "SimpleMeter.ndll",
                    ScriptType = "́́.́̀",
                    BinaryHash = "7E5B38288867BA914285F913AC55A3D227E03EE2972F54A2647776DEB14B26EB",
                    Controls = LegacyMappedOptions.Meter()
                },
                new LegacyModBinding
                {
                    ModId = "nib_simple_custom_cam",
                    FileName = "SimpleCustomCam.net.ndll",
                    ScriptType = "ᝯ",
                    MenuField = "\u1771",
                    BinaryHash = "FA426FF0D99E930519B55C9C738E933129FBFF59EBAA08FCD52E8DD23E6083B3",
                    Controls = LegacyMappedOptions.Camera()
                },
                new LegacyModBinding
                {
                    ModId = "nib_criminalsv",
                    FileName = "CriminalsV.net.dll",
                    ScriptType = "ᙉ",
                    MenuField = "ᙋ",
                    BinaryHash = "BA595D2BBC7A32DCDA10B61607612EA2C92114C56E7CBC136A65876D54635754",
                    Controls = LegacyMappedOptions.Criminals()
                },
                new LegacyModBinding
                {
                    ModId = "nib_watchdogs_hacks",
                    FileName = "WatchDogsV.net.dll",
                    ScriptType = "ᣥ",
                    BinaryHash = "D7781BC96B4E7FC1D04DA8D84EE24798F99842F497CE75DFC254AA96FBE14703",
                    Controls = LegacyMappedOptions.Watchdogs()
                },
                new LegacyModBinding
                {
                    ModId = "nib_sharkomatic_gun",
                    FileName = "SharkOMatic.net.dll",
                    ScriptType = "SharkOMatic",
                    MenuField = "mMenu",
                    BinaryHash = "8BBA6A410F6280E9BCE2AD291480A5FA15B6250C0B26F5420D8192FDD97BD33F",
                    Controls = new[]
                    {
                        new LegacyControlBinding(
                            "gun.enabled",
                            "Bật sức mạnh",
                            "bGunEnabled",
                            "bool",
                            "toggleGunMode"),
                        new LegacyControlBinding(
                            "gun.hotkey",
                            "Phím tắt",
                            "hkEnableGun",
                            "info",
                            null)
                    }
                },
                new LegacyModBinding
                {
                    ModId = "nib_quantum_break",
                    FileName = "QuantumBreak.net.dll",
                    ScriptType = "QuantumBreak",
                    MenuField = "mMenu",
                    BinaryHash = "9010DD448F013918BE57A3ADC53DEB99C43721A7CB8D8585A1EC04E0AD654E1D",
                    Controls = new[]
                    {
                        new LegacyControlBinding(
                            "time.stopped",
                            "Dừng thời gian",
                            "31AA1",
                            "bool",
                            "70AA1"),
                        new LegacyControlBinding(
                            "mod.enabled",
                            "Bật sức mạnh",
                            "45AAA",
                            "bool",
                            null),
                        new LegacyControlBinding(
                            "time.scale",
                            "Tốc độ thời gian",
                            "55AA1",
                            "enum",
                            null),
                        new LegacyControlBinding(
                            "time.hotkey",
                            "Phím tắt",
                            "65AAA",
                            "info",
                            null)
                    }
                },
                new LegacyModBinding
                {
                    ModId = "nib_oblivion_drones",
                    FileName = "Oblivion.net.dll",
                    ScriptType = "Oblivion",
                    MenuField = "mMenu",
                    BinaryHash = "57FAC96FA27D7B616195CE4CDBF372E6D060819925331FC70A07FEAC9CF28576",
                    Controls = new[]
                    {
                        new LegacyControlBinding(
                            "mod.enabled",
                            "Bật sức mạnh",
                            "7GAA1",
                            "bool",
                            "B2AAA"),
                        new LegacyControlBinding(
                            "drone.invasion",
                            "Drone invasion",
                            "6A0AA",
                            "bool",
                            null),
                        new LegacyControlBinding(
                            "drone.mute",
                            "Disable Shoot Sound",
                            "620AA",
                            "bool",
                            null),
                        new LegacyControlBinding(
                            "drone.separation",
                            "Drone separation coef.",
                            "5HAA1",
                            "float",
                            null),
                        new LegacyControlBinding(
                            "drone.aiDamage",
                            "Drone AI damage cause coef.",
                            "6HAAA",
                            "float",
                            null),
                        new LegacyControlBinding(
                            "drone.aiResistance",
                            "Drone AI damage receive coef.",
                            "7HAA1",
                            "float",
                            null),
                        new LegacyControlBinding(
                            "drone.playerDamage",
                            "Player Drone damage cause coef.",
                            "8HAAA",
                            "float",
                            null),
                        new LegacyControlBinding(
                            "drone.playerResistance",
                            "Player Drone damage receive coef.",
                            "9HAA1",
                            "float",
                            null),
                        new LegacyControlBinding(
                            "drone.ally",
                            "Gọi đồng minh",
                            null,
                            "action",
                            null),
                        new LegacyControlBinding(
                            "drone.enemy",
                            "Gọi đối thủ",
                            null,
                            "action",
                            null),
                        new LegacyControlBinding(
                            "drone.killer",
                            "Gọi sát thủ",
                            null,
                            "action",
                            null),
                        new LegacyControlBinding(
                            "drone.removeAll",
                            "Remove all drones",
                            null,
                            "action",
                            null),
                        new LegacyControlBinding(
                            "drone.control",
                            null,
                            null,
                            "action",
                            null)
                        {
                            MenuKey = "controlDrone",
                            LiteralMenuKey = true
                        },
                        new LegacyControlBinding(
                            "drone.release",
                            "Thoát điều khiển drone",
                            null,
                            "action",
                            null)
                    }
                }
            };
            // The merge must follow the table build because it reads each entry's Controls and
            // ModId.
            foreach (var mod in Reviewed)
            {
                // Copies into a list so entries can be removed and appended; the original array is
                // not modified, only replaced afterwards.
                var merged =
                    new System.Collections.Generic.List<LegacyControlBinding>(mod.Controls);
                // Every binding returned for this mod id is treated as an override or addition.
                foreach (var hotkey in LegacyHotkeyBindings.For(mod.ModId))
                {
                    // Removes any existing control with the same Id, including one appended by an
                    // earlier hotkey, so a repeated Id leaves only the last one. Example: if For
                    // returns "gun.hotkey", the inline info control is dropped.
                    merged.RemoveAll(old => old.Id == hotkey.Id);
                    // Overrides go to the end, so a replaced control moves from its original
                    // position to after the built-in controls.
                    merged.Add(hotkey);
                }
                // Controls now holds built-in controls minus overridden Ids, followed by the
                // hotkey bindings in the order For returned them.
                mod.Controls = merged.ToArray();
            }
        }
    }
}

/*
 * Exposes three boolean options of another script's menu as live toggle controls, reached only
 * through reflection on its private fields and methods. Resolve walks from the script to its menu
 * and config object, builds an INI reader over the menu's file path, and pairs each Spec with the
 * single config entry whose key, section and path match. Controls reports each option's live
 * value, and enables it only when the INI holds a readable value. Invoke resolves again and hands
 * the match to Apply, which changes the menu, the config entry and the saved file together,
 * verifies all three, and undoes everything on any failure. Resolved records are rebuilt on every
 * call and never cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TorlaTro
{
    internal static class BatmanMenuTeam
    {
        /// <summary>
        /// Instance members only, so Read and the method lookups here never find static members.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// One option: the menu's getter and setter method names, plus mask and field pairs that
        /// BatmanMenuBindings.Decode turns into the key, label and section strings used to match a
        /// config entry.
        /// </summary>
        private sealed class Spec
        {
            internal string Getter, Setter;
            internal int KeyMask, LabelMask, SectionMask;
            internal string KeyField, LabelField, SectionField;

            internal Spec(string getter, string setter, int key, string keyField, int label, string labelField,
                int section, string sectionField)
            { Getter = getter; Setter = setter; KeyMask = key; KeyField = keyField; LabelMask = label;
                LabelField = labelField; SectionMask = section; SectionField = sectionField; }
        }

        /// <summary>
        /// The index of each entry becomes the control id "team:i" and also selects the same index
        /// in IniKeys, IniSections and their field arrays, so all five arrays must keep the same
        /// length and order.
        /// </summary>
        private static readonly Spec[] Entries =
        {
            new Spec("̊̈̒", "̊̈̓", 903943450, "m_87a5446fb9e64af6adee7180222cff0b",
                467802525, "m_0dc7b67c30b64589a548a4c78f983403", 603117221,
                "m_7ff4656d82f34584889c4a7eaab4b715"),
            new Spec("̊̈̔", "̊̈̕", 293029477, "m_1d0da492ee694e528dd1d8abc521d658",
                902176469, "m_b0e1eb8593214283aa91c8f7ae42ab5c", 1290234148,
                "m_79d80e95c93b43048463214d245eb99b"),
            new Spec("̖̊̈", "̗̊̈", 623042624, "m_c76c62245ea345d688ed6894db8207cb",
                351288087, "m_b47cfc64a0174263b9a3816e72f99060", 216655708,
                "m_6b798369122a41a092ae223f6bfa0c61"),
        };

        /// <summary>
        /// Decoded into Resolved.Section, the section used for INI reads and writes; this is
        /// separate from the Spec section used to find the config entry.
        /// </summary>
        private static readonly int[] IniSections =
        {
            562430229, 623042588, 1595504638
        };

        private static readonly int[] IniKeys =
        {
            1214737295, 603117221, 998322073
        };

        private static readonly string[] IniSectionFields =
        {
            "m_b12db1eada444a68b0fd0463ec186108",
            "m_c76c62245ea345d688ed6894db8207cb",
            "m_10dde182873d4cb28c3c0e72ed502d1f"
        };

        private static readonly string[] IniKeyFields =
        {
            "m_ed3bdeffcb14459db47d4ab97f255301",
            "m_7ff4656d82f34584889c4a7eaab4b715",
            "m_bbcf76fd0fb0406baf3be07e2de5eabb"
        };

        /// <summary>
        /// Everything one option needs to read, change, save and roll back, captured at resolve
        /// time.
        /// </summary>
        internal sealed class Resolved
        {
            internal string Id, Label, Key, Section, IniPath;
            internal object Owner, Config, Entry, Ini;
            internal MethodInfo Getter, Setter, Read, Write;
            internal FieldInfo OwnerPath, PathField;
        }

        /// <summary>
        /// Returns null for a null owner or a missing field instead of throwing, so callers detect
        /// schema changes by checking for null.
        /// </summary>
        private static object Read(object owner, string name)
        {
            var field = owner == null ? null : owner.GetType().GetField(name, Flags);
            return field == null ? null : field.GetValue(owner);
        }

        /// <summary>
        /// Returns an empty list when the script has no menu yet, but throws
        /// BATMAN_TEAM_SCHEMA_CHANGED when a menu exists and its type name, config, INI members or
        /// entry list do not match.
        /// </summary>
        private static List<Resolved> Resolve(object script)
        {
            var resolved = new List<Resolved>();
            var menu = Read(script, "̇̂");
            if (menu == null) return resolved;
            var config = Read(menu, "̊̊̃");
            // The menu's config must be the very instance the script holds, since != on object
            // compares references.
            if (menu.GetType().FullName != "̃̋̂.̃̋́+̊̈̇" || config == null ||
                config != Read(script, "̇̀"))
                throw new InvalidOperationException("BATMAN_TEAM_SCHEMA_CHANGED");

            var iniType = menu.GetType().Assembly.GetType(BatmanMenuPersistence.IniType, true);
            var path = Read(menu, "̊̉̄") as string;
            var constructor = iniType.GetConstructor(Flags, null,
                new[] { typeof(string), typeof(string), typeof(bool) }, null);
            var read = iniType.GetMethod("̂̒̆", Flags, null,
                new[] { typeof(string), typeof(string), typeof(string), typeof(string) }, null);
            var write = iniType.GetMethod("̂̒̈", Flags, null,
                new[] { typeof(string), typeof(string), typeof(bool), typeof(string) }, null);
            if (string.IsNullOrEmpty(path) || constructor == null || read == null || write == null)
                throw new InvalidOperationException("BATMAN_TEAM_SCHEMA_CHANGED");
            var ini = constructor.Invoke(new object[] { path, "", false });
            if (!(Read(config, "̘̊̇") is IList entries))
                throw new InvalidOperationException("BATMAN_TEAM_SCHEMA_CHANGED");
            for (var i = 0; i < Entries.Length; i++)
            {
                var spec = Entries[i];
                var iniKey = BatmanMenuBindings.Decode(script, spec.KeyMask, spec.KeyField);
                var iniSection = BatmanMenuBindings.Decode(script, spec.SectionMask, spec.SectionField);
                object binding = null;
                // Scans every candidate instead of stopping at the first, so two matching entries
                // raise OPTION_KEY_AMBIGUOUS; all three comparisons ignore case.
                foreach (var candidate in entries)
                {
                    if (string.Equals(Read(candidate, "̗̌̇") as string, iniKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Read(candidate, "̗̌̆") as string, iniSection, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Read(candidate, "̘̌̃") as string, path, StringComparison.OrdinalIgnoreCase))
                    {
                        if (binding != null) throw new InvalidOperationException("OPTION_KEY_AMBIGUOUS");
                        binding = candidate;
                    }
                }
                // An option with no matching entry is dropped, and the others keep their index, so
                // the list can hold "team:0" and "team:2" without "team:1".
                if (binding == null) continue;
                var getter = menu.GetType().GetMethod(spec.Getter, Flags, null, Type.EmptyTypes, null);
                var setter = menu.GetType().GetMethod(spec.Setter, Flags, null,
                    new[] { typeof(object) }, null);
                // Both the getter's result and the entry's stored field must be bool, because
                // Apply writes a bool into each and compares against it.
                if (getter == null || setter == null || !(getter.Invoke(menu, null) is bool) ||
                    !(Read(binding, "̗̌́") is bool))
                    throw new InvalidOperationException("BATMAN_TEAM_SCHEMA_CHANGED");
                resolved.Add(new Resolved
                {
                    Id = "team:" + i,
                    Label = BatmanMenuBindings.Decode(script, spec.LabelMask, spec.LabelField),
                    Owner = menu, Config = config, Entry = binding,
                    Getter = getter, Setter = setter,
                    Ini = ini, IniPath = path, Read = read, Write = write,
                    OwnerPath = menu.GetType().GetField("̊̉̄", Flags),
                    PathField = iniType.GetField("̂̒̋", Flags),
                    Key = BatmanMenuBindings.Decode(script, IniKeys[i], IniKeyFields[i]),
                    Section = BatmanMenuBindings.Decode(script, IniSections[i], IniSectionFields[i])
                });
            }
            return resolved;
        }

        /// <summary>
        /// True only while the INI object's path and the menu's path both still equal the path
        /// captured in Resolve, so reads and writes never reach a different file.
        /// </summary>
        private static bool PathValid(Resolved r)
        {
            return !string.IsNullOrEmpty(r.IniPath) && r.PathField != null && r.OwnerPath != null &&
                object.Equals(r.PathField.GetValue(r.Ini), r.IniPath) &&
                object.Equals(r.OwnerPath.GetValue(r.Owner), r.IniPath);
        }

        /// <summary>
        /// Reads with a sentinel default and parses the trimmed text: " 1 " or "TRUE" gives true,
        /// "0" or "false" gives false, while "yes", the sentinel and a changed path all give null.
        /// </summary>
        internal static bool? Persisted(Resolved r)
        {
            if (!PathValid(r)) return null;
            var raw = r.Read.Invoke(r.Ini, new object[] { r.Section, r.Key, "__LANLEFEN_MISSING__", r.IniPath }) as string;
            // Checked again after the read, so a path that changed during the call is not trusted.
            if (!PathValid(r)) return null;
            if (raw == null) return null;
            raw = raw.Trim();
            if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        /// <summary>
        /// The value comes from the menu's live getter, not from the file; the file only decides
        /// whether the control is enabled.
        /// </summary>
        internal static List<object> Controls(object script)
        {
            var controls = new List<object>();
            foreach (var r in Resolve(script))
            {
                controls.Add(new Dictionary<string, object>
                {
                    { "id", r.Id }, { "label", r.Label },
                    { "path", new[] { "Đồng minh" } }, { "kind", "bool" },
                    { "enabled", Persisted(r) != null }, { "valueKnown", true },
                    { "value", r.Getter.Invoke(r.Owner, null) }, { "applyMode", "live" }
                });
            }
            return controls;
        }

        internal static object Invoke(object script, string id, object value)
        {
            // Resolving afresh means an id from an earlier Controls call maps to whatever option
            // now holds that index.
            var r = Resolve(script).Find(e => e.Id == id);
            if (r == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            return Apply(r, value);
        }

        internal static object Apply(Resolved r, object value)
        {
            if (!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            var stored = r.Entry.GetType().GetField("̗̌́", Flags);
            var save = r.Config.GetType().GetMethod("save", Flags, null, Type.EmptyTypes, null);
            if (stored == null || save == null) throw new InvalidOperationException("BATMAN_TEAM_SCHEMA_CHANGED");
            // Snapshots all three layers first; the persisted value must be known, since rollback
            // writes it back to the file.
            var before = r.Getter.Invoke(r.Owner, null);
            var storedBefore = stored.GetValue(r.Entry);
            var persistedBefore = Persisted(r);
            if (persistedBefore == null) throw new InvalidOperationException("OPTION_STATE_UNKNOWN");
            try
            {
                r.Setter.Invoke(r.Owner, new[] { value });
                stored.SetValue(r.Entry, value);
                save.Invoke(r.Config, null);
                // Success needs the getter, the stored field and a fresh INI read to all agree
                // with the new value.
                if (!object.Equals(r.Getter.Invoke(r.Owner, null), value) ||
                    !object.Equals(stored.GetValue(r.Entry), value) ||
                    Persisted(r) != (bool)value) throw new InvalidOperationException("BATMAN_TEAM_UNVERIFIED");
                return new { ok = true, previous = before, current = value };
            }
            catch
            {
                // Every undo step runs even if an earlier one throws; any failure replaces the
                // original error with OPTION_ROLLBACK_FAILED.
                bool rollbackFailed = false;
                foreach (Action undo in new Action[]
                {
                    delegate { r.Setter.Invoke(r.Owner, new[] { before }); },
                    delegate { stored.SetValue(r.Entry, storedBefore); },
                    delegate { save.Invoke(r.Config, null); },
                    delegate
                    {
                        if (!PathValid(r)) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                        // Writes the old value straight to the INI, because the earlier save may
                        // already have stored the new one.
                        r.Write.Invoke(r.Ini, new object[] { r.Section, r.Key, persistedBefore.Value, r.IniPath });
                    },
                    delegate
                    {
                        // Final check that menu, entry and file all match their snapshots again.
                        if (Persisted(r) != persistedBefore ||
                            !object.Equals(r.Getter.Invoke(r.Owner, null), before) ||
                            !object.Equals(stored.GetValue(r.Entry), storedBefore))
                            throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                    }
                })
                {
                    try { undo(); } catch { rollbackFailed = true; }
                }
                if (rollbackFailed) throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");
                // Rethrows the original exception when rollback fully succeeded.
                throw;
            }
        }
    }
}

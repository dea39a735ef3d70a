/*
 * Exposes a legacy script's save-vehicle and upgrade actions as menu controls by reading and
 * calling its private members through reflection. Controls and Map build control dictionaries
 * whose ids start with a prefix made from the current vehicle's handle and a SHA-256 of its saved
 * file. Invoke rebuilds that prefix, rejects ids that no longer match it, and dispatches to Save
 * or to the upgrade path. Game access goes through the replaceable Operations object. After each
 * change the code re-reads game, money, profile and on-disk ini state, throwing RESULT_UNVERIFIED
 * on any mismatch; missing members raise LEGACY_SCHEMA.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TorlaTro {
    internal static class LegacyCriminalGarage {
        /// <summary>
        /// One purchasable upgrade. Key is compared with menu item keys after
        /// LegacyMappedOptions.Constant resolves it. Field names the profile field set to true on
        /// purchase; a null Field means a repair, which Map leaves enabled after purchase. IniKey
        /// and IniSection locate the value VerifyDisk checks, and Equipment makes Invoke call the
        /// profile's "ស" method.
        /// </summary>
        internal sealed class Upgrade {
            internal string Key, Field, IniKey, IniSection, Sound;
            internal int Cost;
            internal bool Equipment;
            internal Upgrade(string key, string field, int cost, string iniKey, string section, string sound, bool equipment) {
                Key=key;
                Field=field;
                Cost=cost;
                IniKey=iniKey;
                IniSection=section;
                Sound=sound;
                Equipment=equipment;
            }
        }
        /// <summary>
        /// Game calls Invoke depends on, gathered so that Operations can hold another
        /// implementation; vehicles travel as object, and NativeOperations casts them to
        /// GTA.Vehicle.
        /// </summary>
        internal interface IOperations {
            object Current();
            int Handle(object vehicle);
            int Money { get; set; }
            void Apply(object script, object vehicle, Upgrade upgrade);
            bool Verify(object vehicle, Upgrade upgrade);
            void Sound(object script, object vehicle, string sound);
        }
        private sealed class NativeOperations : IOperations {
            public object Current() {
                var vehicle=GTA.Game.Player.Character.CurrentVehicle;
                // A vehicle that no longer exists is reported as null too, so callers need only a
                // null check.
                return vehicle!=null && vehicle.Exists() ? vehicle : null;
            }
            public int Handle(object vehicle) {
                return ((GTA.Vehicle)vehicle).Handle;
            }
            public int Money {
                get {
                    return GTA.Game.Player.Money;
                }
                set {
                    GTA.Game.Player.Money=value;
                }
            }
            public void Apply(object script, object vehicle, Upgrade upgrade) {
                var car=(GTA.Vehicle)vehicle;
                if(upgrade.Field==null) {
                    car.Repair();
                    return;
                }
                // Only "ច" and "ឍ" have a game-side effect here; other fields return with the car
                // untouched, leaving just the profile flag Invoke set.
                if(upgrade.Field!="ច" && upgrade.Field!="ឍ") return;
                if(upgrade.Field=="ច") car.CanTiresBurst=false;
                // The lookup needs this exact nine-parameter signature in the script's own
                // assembly; any mismatch yields null and LEGACY_SCHEMA.
                var method=script.GetType().Assembly.GetType("THelper", true).GetMethod("setEntityProofs", Flags, null, new[] { typeof(GTA.Entity), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }, null);
                if(method==null) throw new InvalidOperationException("LEGACY_SCHEMA");
                // Each proof flag is ORed with the car's current state so one purchase keeps
                // protections already present; e.g. buying "ឍ" on a bullet-proof car passes
                // bullet=true and explosive=true, while fire, collision and melee pass through
                // unchanged.
                bool bullet=upgrade.Field=="ច" || car.IsBulletProof;
                bool explosive=upgrade.Field=="ឍ" || car.IsExplosionProof;
                method.Invoke(null, new object[] { car, bullet, car.IsFireProof, explosive, car.IsCollisionProof, car.IsMeleeProof, false, false, false });
            }
            /// <summary>
            /// Mirrors Apply: "ច" needs bullet-proofing and tyres that cannot burst, "ឍ" needs
            /// explosion-proofing, other fields pass, and a repair passes only with engine and body
            /// health both at least 999.
            /// </summary>
            public bool Verify(object vehicle, Upgrade upgrade) {
                var car=(GTA.Vehicle)vehicle;
                if(!car.Exists()) return false;
                if(upgrade.Field!=null) {
                    if(upgrade.Field=="ច") return car.IsBulletProof && !car.CanTiresBurst;
                    return upgrade.Field=="ឍ"?car.IsExplosionProof:true;
                }
                return car.EngineHealth>=999f && car.BodyHealth>=999f;
            }
            public void Sound(object script, object vehicle, string sound) {
                var method=script.GetType().Assembly.GetType("THelper", true).GetMethod("playSoundFromEntity", Flags, null, new[] { typeof(int), typeof(string), typeof(GTA.Entity), typeof(string) }, null);
                if(method==null) throw new InvalidOperationException("LEGACY_SCHEMA");
                // The sound name is resolved through LegacyMappedOptions.Constant before the call.
                method.Invoke(null, new object[] { -1, LegacyMappedOptions.Constant(script, sound), vehicle, "" });
            }
        }
        /// <summary>
        /// Not readonly, so another IOperations can be assigned; Controls, Map and Invoke return or
        /// throw early when it is null.
        /// </summary>
        internal static IOperations Operations=new NativeOperations();
        /// <summary>
        /// The array index becomes the "upgrade:N" suffix of control ids, so reordering entries
        /// would retarget ids already issued; only index 0 has a null Field.
        /// </summary>
        internal static readonly Upgrade[] Reviewed=new[] { new Upgrade("ᙣᙂ", null, 1000, null, null, "ᙧᙂ", false), new Upgrade("ᙫᙂ", "ច", 3000, "៏ᙂ", "៑ᙂ", "ᙱᙂ", false), new Upgrade("ᝃᙂ", "ឍ", 3000, "៓ᙂ", "៕ᙂ", "ᝉᙂ", false), new Upgrade("ᝍᙂ", "ឧ", 1000, "ៗᙂ", "៳ᙂ", "ᝓᙂ", false), new Upgrade("\u1757ᙂ", "ផ", 10000, "\u17DFᙂ", "១ᙂ", "\u175Dᙂ", true), new Upgrade("ᝡᙂ", "ន", 3000, "៛ᙂ", "៝ᙂ", "ᝧᙂ", true), new Upgrade("ᝫᙂ", "ល", 5000, "៣ᙂ", "៥ᙂ", "\u1771ᙂ", false) };
        /// <summary>
        /// Covers public and non-public, static and instance members, so the script's private
        /// fields and methods are reachable.
        /// </summary>
        private const BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static;
        /// <summary>
        /// Throws LEGACY_SCHEMA for a missing field, so a null result means the field itself holds
        /// null.
        /// </summary>
        private static object Read(object owner, string name) {
            var field=owner.GetType().GetField(name, Flags);
            if(field==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return field.GetValue(owner);
        }
        private static void Set(object owner, string name, object value) {
            var field=owner.GetType().GetField(name, Flags);
            if(field==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            field.SetValue(owner, value);
        }
        /// <summary>
        /// Save appends new profiles to this same list object, so Profile sees them immediately.
        /// </summary>
        private static IList Profiles(object script) {
            var list=Read(script, "\u181Dᙉ") as IList;
            if(list==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return list;
        }
        /// <summary>
        /// Linear scan comparing handles rather than references, so a stored wrapper matches the
        /// current vehicle even if it is a different object; entries whose "ᝥ" field is null are
        /// skipped.
        /// </summary>
        private static object Profile(object script, object vehicle) {
            if(vehicle==null) return null;
            foreach(var item in Profiles(script)) {
                var saved=Read(item, "ᝥ");
                if(saved!=null && Operations.Handle(saved)==Operations.Handle(vehicle)) return item;
            }
            return null;
        }
        internal static bool Recognizes(string id) {
            return id!=null && id.StartsWith("crimegarage:", StringComparison.Ordinal);
        }
        /// <summary>
        /// With no profile, handle 1234 gives "crimegarage:1234:unsaved:"; with one, the hex hash
        /// of its saved file replaces "unsaved". Because rewriting that file changes the hash, ids
        /// issued before a save or upgrade stop matching in Invoke. Path or read failures leave
        /// "unsaved" instead of throwing.
        /// </summary>
        private static string Prefix(object script, object vehicle, object profile) {
            string fingerprint="unsaved";
            if(profile!=null) {
                try {
                    using(var sha=SHA256.Create())
                    using(var stream=File.OpenRead(LegacyCriminalVehicles.SavedPath(script, profile))) fingerprint=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
                catch(InvalidOperationException) { }
                catch(IOException) { }
                catch(UnauthorizedAccessException) { }
            }
            return "crimegarage:" + Operations.Handle(vehicle).ToString(CultureInfo.InvariantCulture) + ":" + fingerprint + ":";
        }
        internal static List<Dictionary<string, object>> Controls(object script, string mod) {
            var result=new List<Dictionary<string, object>>();
            if(mod!="nib_criminalsv" || Operations==null) return result;
            var vehicle=Operations.Current();
            if(vehicle==null) return result;
            var profile=Profile(script, vehicle);
            result.Add(new Dictionary<string, object> { { "id", Prefix(script, vehicle, profile)+"save" }, { "label", "Lưu xe hiện tại" }, { "path", new[] { "Xe hiện tại" } }, { "kind", "text" }, { "enabled", Equals(Read(script, "\u180Fᙉ"), true) }, { "readOnly", false }, { "valueKnown", true }, { "value", profile==null?"":Read(profile, "ឳ") as string??"" }, { "applyMode", "live" } });
            return result;
        }
        internal static List<Dictionary<string, object>> Map(object script, string mod, LegacyMenuSchema.ItemContext item) {
            // Items outside this mod or root get null rather than a list.
            if(mod!="nib_criminalsv" || item.Root!="᠀ᙉ" || Operations==null) return null;
            // The first Reviewed entry whose resolved key equals the item key is used.
            for(int i=0; i<Reviewed.Length; i++) if(item.Key==LegacyMappedOptions.Constant(script, Reviewed[i].Key)) {
                    var vehicle=Operations.Current();
                    if(vehicle==null) return null;
                    var profile=Profile(script, vehicle);
                    // The action needs the script flag, a saved profile, and an upgrade not
                    // already owned; repairs stay enabled after purchase.
                    bool enabled=Equals(Read(script, "\u180Fᙉ"), true) && profile!=null && (Reviewed[i].Field==null || !Equals(Read(profile, Reviewed[i].Field), true));
                    var action=new Dictionary<string, object> { { "id", Prefix(script, vehicle, profile)+"upgrade:"+i }, { "label", item.Label }, { "path", new[] { "Xe hiện tại" } }, { "kind", "action" }, { "enabled", enabled }, { "readOnly", !enabled }, { "valueKnown", false }, { "applyMode", "live" } };
                    if(profile==null) action["reason"]="Lưu xe hiện tại trước khi nâng cấp";
                    return new List<Dictionary<string, object>> { action };
                }
            return null;
        }
        internal static void Invoke(object script, string mod, string id, object value) {
            // Every check through the prefix match runs before any state changes.
            if(mod!="nib_criminalsv" || Operations==null || !Equals(Read(script, "\u180Fᙉ"), true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            var vehicle=Operations.Current();
            if(vehicle==null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            var profile=Profile(script, vehicle);
            string prefix=Prefix(script, vehicle, profile);
            if(!id.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            string local=id.Substring(prefix.Length);
            if(local=="save") {
                Save(script, vehicle, profile, value);
                return;
            }
            // Upgrade actions take no value; only "save" uses one.
            if(value!=null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            int index;
            // Substring(8) skips "upgrade:"; "upgrade:3" gives 3, while "upgrade:-1" or
            // "upgrade:7" fail the range check against the seven Reviewed entries.
            if(!local.StartsWith("upgrade:", StringComparison.Ordinal) || !int.TryParse(local.Substring(8), out index) || index<0 || index>=Reviewed.Length || profile==null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            var upgrade=Reviewed[index];
            if(upgrade.Field!=null && Equals(Read(profile, upgrade.Field), true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            int startMoney=Operations.Money;
            if(startMoney<upgrade.Cost) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            var saveMethod=script.GetType().GetMethod("ទᙉ", Flags, null, Type.EmptyTypes, null);
            if(saveMethod==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            Set(script, "ᠩᙉ", null);
            if(saveMethod.Invoke(script, null)!=profile || Read(script, "\u181Eᙉ")!=profile || !SameVehicle(vehicle) || Operations.Money!=startMoney) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            // The flag is set before CallSave below, so the saved file includes it.
            if(upgrade.Field!=null) Set(profile, upgrade.Field, true);
            Operations.Apply(script, vehicle, upgrade);
            // Computed from startMoney, not the current balance; 5000 with a 3000 cost leaves
            // 2000.
            Operations.Money=startMoney-upgrade.Cost;
            if(upgrade.Equipment) CallProfile(profile, "ស");
            // Only field upgrades are saved and checked on disk; repairs are not persisted here.
            if(upgrade.Field!=null) {
                CallSave(script);
                VerifyDisk(script, profile, upgrade.IniKey, upgrade.IniSection, true);
            }
            Operations.Sound(script, vehicle, upgrade.Sound);
            // A failure here throws after money, profile and game state have already changed.
            if(!SameVehicle(vehicle) || Operations.Money!=startMoney-upgrade.Cost || !Operations.Verify(vehicle, upgrade) || (upgrade.Field!=null && !Equals(Read(profile, upgrade.Field), true))) throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
        /// <summary>
        /// False when the player has no current vehicle; otherwise compares handles.
        /// </summary>
        private static bool SameVehicle(object vehicle) {
            var current=Operations.Current();
            return current!=null && Operations.Handle(current)==Operations.Handle(vehicle);
        }
        private static void CallProfile(object profile, string name) {
            var method=profile.GetType().GetMethod(name, Flags, null, Type.EmptyTypes, null);
            // Requires a parameterless method returning void.
            if(method==null || method.ReturnType!=typeof(void)) throw new InvalidOperationException("LEGACY_SCHEMA");
            method.Invoke(profile, null);
        }
        private static void CallSave(object script) {
            // Requires a void method taking two bools and passes false for both.
            var method=script.GetType().GetMethod("ធᙉ", Flags, null, new[] { typeof(bool), typeof(bool) }, null);
            if(method==null || method.ReturnType!=typeof(void)) throw new InvalidOperationException("LEGACY_SCHEMA");
            method.Invoke(script, new object[] { false, false });
        }
        /// <summary>
        /// Normalises root plus constants plus name, then requires the file's parent directory to
        /// equal the expected one, ignoring case, so names with separators or ".." that leave it
        /// are rejected.
        /// </summary>
        private static string OutputPath(object script, string name) {
            string root=Read(script, "᠄ᙉ") as string;
            if(string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("LEGACY_SCHEMA");
            string directory=Path.GetFullPath(root+LegacyMappedOptions.Constant(script, "\u17EBᙂ")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full=Path.GetFullPath(root+LegacyMappedOptions.Constant(script, "ឩᙂ")+name+LegacyMappedOptions.Constant(script, "ឫᙂ"));
            if(!string.Equals(Path.GetDirectoryName(full), directory, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            // Walks from that directory up to its root, refusing any existing reparse point, then
            // refuses the target file if it is one.
            for(var item=new DirectoryInfo(directory); item!=null; item=item.Parent) if(item.Exists && (item.Attributes & FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            if(File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            return full;
        }
        private static void Save(object script, object vehicle, object profile, object value) {
            string name=value as string;
            // Length is checked before trimming, so the raw value may have at most 30 characters.
            if(name==null || name.Length>30) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            name=name.Trim();
            foreach(char c in name) if(char.IsControl(c)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            // Each resolved piece must be non-empty because string.Replace throws on an empty
            // search string; this turns that case into LEGACY_SCHEMA.
            foreach(string key in new[] { "ឍᙂ", "តᙂ", "ទᙂ", "នᙂ", "ផᙂ", "ភᙂ", "ឳᙂ", "លᙂ", "ឝᙂ" }) {
                string part=LegacyMappedOptions.Constant(script, key);
                if(string.IsNullOrEmpty(part)) throw new InvalidOperationException("LEGACY_SCHEMA");
                name=name.Replace(part, "");
            }
            // Trimmed again because removals can expose leading or trailing spaces.
            name=name.Trim();
            if(name.Length==0 || name==LegacyMappedOptions.Constant(script, "សᙂ") || name==LegacyMappedOptions.Constant(script, "ឡᙂ") || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            string path=OutputPath(script, name);
            // An existing file is accepted only if it is this profile's own "ត" path, so renaming
            // onto another vehicle's file raises NAME_ALREADY_EXISTS.
            if(File.Exists(path) && (profile==null || !(Read(profile, "ត") is string stored && string.Equals(Path.GetFullPath(stored), path, StringComparison.OrdinalIgnoreCase)))) throw new InvalidOperationException("NAME_ALREADY_EXISTS");
            if(!SameVehicle(vehicle)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            // A new profile is built with its non-public constructor, given the vehicle and its
            // handle, and added to the script's list.
            if(profile==null) {
                var type=script.GetType().GetNestedType("ᝫᙉ", Flags);
                if(type==null) throw new InvalidOperationException("LEGACY_SCHEMA");
                profile=Activator.CreateInstance(type, true);
                Set(profile, "ᝥ", vehicle);
                Set(profile, "ឫ", Operations.Handle(vehicle));
                Profiles(script).Add(profile);
            }
            Set(profile, "ឳ", name);
            // Set before CallSave so the script holds this profile when it writes.
            Set(script, "\u181Eᙉ", profile);
            CallSave(script);
            if(!SameVehicle(vehicle) || !File.Exists(path)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            // A string expected value makes VerifyDisk require an exact match with the stored
            // name.
            VerifyDisk(script, profile, "ឭᙂ", "ឯᙂ", name);
            bool found=false;
            // Needs a profile whose "ត" path, "ឳ" name and "ឫ" handle all match; more than one
            // match still counts as found.
            foreach(var item in Profiles(script)) if(Read(item, "ត") is string listed && string.Equals(Path.GetFullPath(listed), path, StringComparison.OrdinalIgnoreCase) && Equals(Read(item, "ឳ"), name) && Convert.ToInt32(Read(item, "ឫ"))==Operations.Handle(vehicle)) found=true;
            if(!found) throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
        /// <summary>
        /// Reopens the profile's file through type "ៅ", checks that its path matches, and reads the
        /// key with a fixed marker as third argument. A bool expected value accepts "true" in any
        /// case or "1"; any other expected value needs exact equality.
        /// </summary>
        private static void VerifyDisk(object script, object profile, string key, string section, object expected) {
            string path=OutputPath(script, (string)Read(profile, "ឳ"));
            var type=script.GetType().Assembly.GetType("ៅ", true);
            object ini=Activator.CreateInstance(type, Flags, null, new object[] { path }, CultureInfo.InvariantCulture);
            if(!string.Equals(LegacyMappedOptions.RequireIniPath(ini, "\u176Dᙉ"), path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("LEGACY_SCHEMA");
            var read=type.GetMethod("ះ", Flags, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
            if(read==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            string actual=read.Invoke(ini, new object[] { LegacyMappedOptions.Constant(script, key), LegacyMappedOptions.Constant(script, section), "__LANLEFEN_ABSENT__" }) as string;
            bool matches=expected is bool?(string.Equals(actual, "true", StringComparison.OrdinalIgnoreCase) || actual=="1"):Equals(actual, expected);
            if(!matches) throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
    }
}

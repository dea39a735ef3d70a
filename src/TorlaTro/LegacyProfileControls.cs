/*
 * Builds menu action entries for profiles of three listed scripts and carries them out by
 * reflection on the script instance. Map turns one inspected menu item into null, one entry or
 * three entries, using the Binding that For picks by mod name and field names picked by per-mod
 * lookups. Invoke runs Map again over every item through the schema's InspectDetailed to find the
 * one item whose generated id matches. It then calls the script's apply or spawn method and reads
 * fields afterwards to confirm the effect. Clear splits the script's actor list by an ally flag,
 * calls a clear method and checks which actors remain. Every mismatch throws
 * InvalidOperationException with a short code string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    static internal class LegacyProfileControls
    {
        /// <summary>
        /// Covers instance and static, public and non-public members, so name lookups also find
        /// private fields and methods of the script.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static |
                                   BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Per-mod member names that Map, Invoke and Clear look up by reflection. ProfileType names
        /// a nested type, and the part before the '+' is its outer type. The reset item's key comes
        /// either from ResetConstant or from Decoder together with ResetOffset.
        /// </summary>
        internal sealed class Binding { internal string Mod, ProfileRoot, ActorRoot,
            ProfileType, Apply, Friend, Enemy, Ally, CurrentProfile, Controller,
            Controllers, Actors, ActorOk, ResetConstant, Decoder; internal int ResetOffset; }

        /// <summary>
        /// The only mods that For resolves. For any other name, Map returns null and Invoke and
        /// Clear throw MENU_CONTROL_UNAVAILABLE.
        /// </summary>
        internal static readonly Binding[] Reviewed = {
            new Binding {
                // This entry sets ResetConstant, so ResetKey reads a named constant. The two
                // entries below leave it null and use Decoder with ResetOffset instead.
                Mod = "nib_simple_custom_cam", ProfileRoot = "ᥞᙈ", ActorRoot = "ᥟᙈ",
                ProfileType = "ះᙂ+៑ᙂ", Apply = "ᢋᙈ", Friend = "ᢘᙈ", Enemy = "ᢍᙈ", Ally = "ᢎᙈ",
                CurrentProfile = "ᥙᙈ", Controller = "ᙞᙉ", Controllers = "ᙝᙉ", Actors = "ᙟᙉ",
                ActorOk = "\u180D", ResetConstant = "ឩᙈ" },
            new Binding {
                Mod = "nib_simple_meter", ProfileRoot = "̃̄", ActorRoot = "̃̅",
                ProfileType = "̘́̍.̗́̍+̃̂̀", Apply = "́̌", Friend = "́̍", Enemy = "́̎", Ally = "́̏",
                CurrentProfile = "̃̂", Controller = "̄̋", Controllers = "̄̊", Actors = "̄̌",
                ActorOk = "̗́̊", Decoder = "̗̄́", ResetOffset = 1324 },
            new Binding {
                Mod = "nib_coffin_dance", ProfileRoot = "̃̊", ActorRoot = "̃̋",
                ProfileType = "́̏̐.́̏̏+̃̅̊", Apply = "́̎", Friend = "́̏", Enemy = "́̐", Ally = "́̑",
                CurrentProfile = "̃̈", Controller = "̆̃", Controllers = "̆̂", Actors = "̆̄",
                ActorOk = "̖̂́", Decoder = "̄̆̃", ResetOffset = 1820 }
        };

        /// <summary>
        /// Exact, case-sensitive match on the mod name; returns null when no entry matches.
        /// </summary>
        internal static Binding For(string mod)
        {
            foreach (Binding b in Reviewed) if (b.Mod == mod) return b;
            return null;
        }

        /// <summary>
        /// Like the other per-mod lookups below, any mod other than the first two gets the third's
        /// name, so callers resolve a Binding through For first.
        /// </summary>
        internal static string ModelField(string mod) {
            return mod == "nib_simple_custom_cam" ? "᠕ᙂ" : mod == "nib_simple_meter" ? "̃̂̕" : "̃̆̆"; }
        internal static string ActorFallbackField(string mod) {
            return mod == "nib_simple_custom_cam" ? "ᙠᙉ" : mod == "nib_simple_meter" ? "̄̍" : "̆̅"; }
        internal static string SavedModelField(string mod) {
            return mod == "nib_simple_custom_cam" ? "ᡖᙈ" : mod == "nib_simple_meter" ? "́̎̅" : "̖́̏"; }
        internal static string ResetMethod(string mod) {
            return mod == "nib_simple_custom_cam" ? "\u180Bᙂ" : mod == "nib_simple_meter" ? "̃̂̉" : "̃̅̓"; }

        /// <summary>
        /// Resolves the outer type named before the '+' in ProfileType from the script's assembly,
        /// throwing if it is absent. SavedModelField must be a static Model field, and the model
        /// stored in it is validated. Used before apply when some profile is already active.
        /// </summary>
        static void ValidateSavedModel(object script, Binding binding)
        {
            FieldInfo model = script.GetType().Assembly.GetType(
                binding.ProfileType.Split('+')[0], true).GetField(SavedModelField(binding.Mod), Flags);
            if (model == null || !model.IsStatic || model.FieldType != typeof(global::GTA.Model))
                throw new InvalidOperationException("LEGACY_SCHEMA");
            LegacyModelGuard.Validate((global::GTA.Model)model.GetValue(null));
        }

        /// <summary>
        /// A null profile gives null, which LegacyModelGuard treats as the player's current model.
        /// Otherwise the field must be a string of at most 160 characters with no control
        /// characters, and it may be empty.
        /// </summary>
        static string ModelName(object profile, string mod)
        {
            if (profile == null) return null;
            string name = Read(profile, ModelField(mod)) as string;
            if (name == null || name.Length > 160) throw new InvalidOperationException("LEGACY_SCHEMA");
            foreach (char ch in name)
                if (char.IsControl(ch)) throw new InvalidOperationException("LEGACY_SCHEMA");
            return name;
        }

        /// <summary>
        /// Falls back to the script-level field when the profile gives an empty name. Unlike
        /// ModelName, it throws rather than return an empty name.
        /// </summary>
        static string ActorModel(object script, object profile, string mod)
        {
            string name = ModelName(profile, mod);
            if (string.IsNullOrEmpty(name)) {
                name = Read(script, ActorFallbackField(mod)) as string;
            }
            if (string.IsNullOrEmpty(name) || name.Length > 160)
                throw new InvalidOperationException("LEGACY_SCHEMA");
            foreach (char ch in name)
                if (char.IsControl(ch)) throw new InvalidOperationException("LEGACY_SCHEMA");
            return name;
        }

        /// <summary>
        /// Picks the clear method for allies or non-allies by mod. Clear looks it up with a single
        /// bool parameter.
        /// </summary>
        internal static string ClearMethod(string mod, bool allies)
        {
            return mod == "nib_simple_custom_cam" ? (allies ? "ᢗᙈ" : "ᢖᙈ") :
                   mod == "nib_simple_meter" ? (allies ? "̗́" : "̖́") :
                   (allies ? "̂̅" : "̂̄");
        }
        /// <summary>
        /// Name of the per-actor field whose object Clear inspects.
        /// </summary>
        internal static string ActorController(string mod)
        {
            return mod == "nib_simple_custom_cam" ? "᠑" :
                   mod == "nib_simple_meter" ? "̗́̉" :
                   "̂́̕";
        }
        /// <summary>
        /// Name of the bool field on that object that Clear compares with the allies flag.
        /// </summary>
        internal static string ActorAlly(string mod)
        {
            return mod == "nib_simple_custom_cam" ? "ន" :
                   mod == "nib_simple_meter" ? "́̒̆" :
                   "́̑̕";
        }

        /// <summary>
        /// Looks on the runtime type of the given object and throws LEGACY_SCHEMA instead of
        /// returning null, so callers can rely on the member existing.
        /// </summary>
        static FieldInfo Field(object script, string name)
        {
            FieldInfo field = script.GetType().GetField(name, Flags);
            if (field == null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return field;
        }
        static object Read(object script, string name) { return Field(script, name).GetValue(script); }

        /// <summary>
        /// Key a null-profile item must carry to be offered as the reset entry. Mods without
        /// ResetConstant decode it through LegacyMappedOptions.Key using the stored offset, for
        /// example 1324 for the second entry.
        /// </summary>
        static string ResetKey(object script, Binding binding)
        {
            if (binding.ResetConstant != null)
                return LegacyMappedOptions.Constant(script, binding.ResetConstant);
            return LegacyMappedOptions.Key(script, new LegacyControlBinding(null, null, null, null, null) {
                Decoder = binding.Decoder, KeyOffset = binding.ResetOffset });
        }

        /// <summary>
        /// Gives profile:&lt;item id minus its first five characters&gt;:&lt;profile identity hash
        /// in hex, or reset&gt;:&lt;action&gt;. The identity hash ties the id to that profile
        /// object rather than to its contents. Substring(5) needs an item id of at least five
        /// characters.
        /// </summary>
        static string Id(LegacyMenuSchema.ItemContext item, object profile, string action)
        {
            return "profile:" + item.Id.Substring(5) + ":" +
                   (profile == null ? "reset" : RuntimeHelpers.GetHashCode(profile).ToString("x")) +
                   ":" + action;
        }

        /// <summary>
        /// Shared shape of a live action control. Apply entries go in quick group power, and spawn
        /// entries go in npc.
        /// </summary>
        static Dictionary<string, object> Data(LegacyMenuSchema.ItemContext item, object profile,
                                               string action, string label, string[] path)
        {
            return new Dictionary<string, object> {
                { "id", Id(item, profile, action) }, { "label", label }, { "path", path },
                { "kind", "action" }, { "enabled", true }, { "readOnly", false },
                { "valueKnown", false }, { "applyMode", "live" },
                { "quickGroup", action == "apply" ? "power" : "npc" }
            };
        }

        /// <summary>
        /// Returns null when the item is under neither of this mod's roots, when the script's
        /// enable field is not true, or when the profile's type is not ProfileType.
        /// </summary>
        internal static List<Dictionary<string, object>> Map(object script, string mod,
            LegacyMenuSchema schema, LegacyMenuSchema.ItemContext item)
        {
            Binding binding = For(mod);
            if (binding == null || (item.Root != binding.ProfileRoot &&
                                    item.Root != binding.ActorRoot)) return null;
            // Per-mod enable field on the script. Any value other than a boxed true hides every
            // control.
            string enable = mod == "nib_simple_custom_cam" ? "ᥚᙈ" :
                            mod == "nib_simple_meter" ? "̃̀" : "̃̆";
            if (!object.Equals(Read(script, enable), true)) return null;
            object profile = schema.Profile(item);
            // A null profile yields a reset entry, but only under the profile root and only when
            // the item key equals ResetKey. Invoke later passes null to the Apply method for it.
            if (profile == null) {
                if (item.Root != binding.ProfileRoot || item.Key != ResetKey(script, binding))
                    return null;
                Dictionary<string, object> reset = Data(item, null, "apply", item.Label, item.Path);
                reset.Add("requiresPowersOff", true);
                return new List<Dictionary<string, object>> { reset };
            }
            // Exact FullName comparison, which uses '+' between nested type names, as ProfileType
            // does.
            if (profile.GetType().FullName != binding.ProfileType) return null;
            string model = ModelName(profile, mod);
            // The profile root gets one apply entry. For a profile that is not the active one,
            // playerModel carries its model name, or playerModelHash carries the current player
            // model's hash when that name is empty. Applying the active profile adds neither key.
            if (item.Root == binding.ProfileRoot) {
                Dictionary<string, object> apply = Data(item, profile, "apply", item.Label, item.Path);
                apply.Add("requiresPowersOff", true);
                object current = Read(script, binding.CurrentProfile);
                if (current != profile && !string.IsNullOrEmpty(model))
                    apply.Add("playerModel", model);
                else if (current != profile) apply.Add("playerModelHash",
                    LegacyModelGuard.CurrentHash());
                return new List<Dictionary<string, object>> { apply };
            }
            var result = new List<Dictionary<string, object>>();
            // Actor roots use ActorModel, so an empty profile name falls back to the script field.
            model = ActorModel(script, profile, mod);
            string[] actions = { "friend", "enemy", "ally" };
            string[] labels = { "Gọi nhân vật", "Gọi đối thủ", "Gọi đồng minh" };
            // Three spawn entries. Each extends the item path with its own label, so they show as
            // separate items beneath the profile.
            for (int i = 0; i < actions.Length; i++) {
                var path = new List<string>(item.Path);
                path.Add(labels[i]);
                Dictionary<string, object> spawn = Data(item, profile, actions[i], item.Label, path.ToArray());
                if (!string.IsNullOrEmpty(model)) spawn.Add("playerModel", model);
                result.Add(spawn);
            }
            return result;
        }

        /// <summary>
        /// Action controls take no value, so any non-null value is rejected.
        /// </summary>
        internal static void Invoke(object script, string mod,
            LegacyMenuSchema schema, string id, object value)
        {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            Binding binding = For(mod);
            if (binding == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            LegacyMenuSchema.ItemContext selected = null;
            string action = null;
            // Map's result is handed back to InspectDetailed for each item. A second item
            // producing the same id throws LEGACY_SCHEMA, so an ambiguous id is never acted on.
            schema.InspectDetailed(script, item => {
                List<Dictionary<string, object>> controls = Map(script, mod, schema, item);
                if (controls != null) foreach (Dictionary<string, object> c in controls)
                    if ((string)c["id"] == id) {
                        if (selected != null) throw new InvalidOperationException("LEGACY_SCHEMA");
                        // The action is the text after the last colon, for example
                        // profile:a1:3f2e:enemy gives enemy.
                        selected = item; action = id.Substring(id.LastIndexOf(':') + 1);
                    }
                return controls;
            });
            if (selected == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            object profile = schema.Profile(selected);
            // Passing true makes a missing type throw. The method is then matched by that exact
            // parameter type and must return void.
            Type type = script.GetType().Assembly.GetType(binding.ProfileType, true);
            // Apply, Friend and Enemy are chosen by name, and anything else uses Ally.
            string member = action == "apply" ? binding.Apply : action == "friend" ? binding.Friend :
                            action == "enemy" ? binding.Enemy : binding.Ally;
            MethodInfo method = script.GetType().GetMethod(member, Flags, null, new[] { type }, null);
            if (method == null || method.ReturnType != typeof(void))
                throw new InvalidOperationException("LEGACY_SCHEMA");
            // Applying the active profile clears it: desired becomes null, and ModelName(null)
            // makes the guard check the player's current model. Otherwise the new profile's model
            // is checked.
            if (action == "apply") {
                object current = Read(script, binding.CurrentProfile);
                object desired = current == profile ? null : profile;
                // When any profile is active, its saved model must also pass the guard.
                if (current != null) ValidateSavedModel(script, binding);
                LegacyModelGuard.Validate(ModelName(desired, mod));
                method.Invoke(script, new[] { profile });
                object controller = Read(script, binding.Controller);
                IList controllers = Read(script, binding.Controllers) as IList;
                // Afterwards the active profile must equal desired. A set profile needs a non-null
                // controller found in the controllers list. A cleared profile needs a null
                // controller.
                if (Read(script, binding.CurrentProfile) != desired || controllers == null ||
                    (desired != null && (controller == null || !controllers.Contains(controller))) ||
                    (desired == null && controller != null))
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else {
                // The list is copied before the call. A list holding 1024 or more actors is
                // treated as a schema error.
                IList actors = Read(script, binding.Actors) as IList;
                if (actors == null || actors.Count >= 1024) throw new InvalidOperationException("LEGACY_SCHEMA");
                ArrayList originals = new ArrayList(actors);
                LegacyModelGuard.Validate(ActorModel(script, profile, mod));
                method.Invoke(script, new[] { profile });
                object spawned = null;
                // Compares the live list with the copy. Exactly one new actor must appear, the
                // count must grow by exactly one, and that actor's ActorOk field must be true.
                foreach (object actor in actors) if (!originals.Contains(actor)) {
                    if (spawned != null) throw new InvalidOperationException("RESULT_UNVERIFIED");
                    spawned = actor;
                }
                if (actors.Count != originals.Count + 1 || spawned == null ||
                    !object.Equals(Read(spawned, binding.ActorOk), true))
                    throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
        }

        /// <summary>
        /// Removes actors whose ally flag equals allies and checks the live list afterwards.
        /// </summary>
        internal static void Clear(object script, string mod, bool allies, object value)
        {
            if (value != null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            Binding binding = For(mod);
            if (binding == null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            IList actors = Read(script, binding.Actors) as IList;
            if (actors == null || actors.Count > 1024) throw new InvalidOperationException("LEGACY_SCHEMA");
            ArrayList kept = new ArrayList(), removed = new ArrayList();
            // Each actor must expose a controller object with a bool ally field, otherwise
            // LEGACY_SCHEMA is thrown. Actors whose flag equals allies are expected to go, and the
            // rest to stay.
            foreach (object actor in actors) {
                object ai = Read(actor, ActorController(mod));
                if (ai == null || !(Read(ai, ActorAlly(mod)) is bool))
                    throw new InvalidOperationException("LEGACY_SCHEMA");
                if (object.Equals(Read(ai, ActorAlly(mod)), allies)) removed.Add(actor);
                else kept.Add(actor);
            }
            MethodInfo method = script.GetType().GetMethod(ClearMethod(mod, allies), Flags,
                null, new[] { typeof(bool) }, null);
            if (method == null || method.ReturnType != typeof(void))
                throw new InvalidOperationException("LEGACY_SCHEMA");
            // The clear method is always passed false.
            method.Invoke(script, new object[] { false });
            // Membership is checked by reference in the same list object read before the call.
            foreach (object actor in removed) if (actors.Contains(actor))
                throw new InvalidOperationException("RESULT_UNVERIFIED");
            foreach (object actor in kept) if (!actors.Contains(actor))
                throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
    }
}

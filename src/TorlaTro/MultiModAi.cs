/*
 * Drives another script's ally, enemy and killer NPC features through reflection, using the type,
 * field and method names held in a MultiModBinding. Controls and UtilityControls build menu rows
 * as string-keyed dictionaries, and ApplySuitChoices and ApplySuitModelMetadata enable or disable
 * those rows depending on whether each suit's ped model resolves to an installed ped. Invoke and
 * InvokeUtility call a bound factory, then compare Owned snapshots taken before and after the call
 * to confirm a new controller with a live ped appeared while the player's ped handle and model
 * hash stayed the same. Clear counts role members with CountRole, calls the bound clear method and
 * requires the count to reach zero. Failures surface as InvalidOperationException whose message is
 * a status code placed into rows or results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;
using System.IO;

namespace TorlaTro
{
    static class MultiModAi
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so binding names resolve
        /// whatever the visibility of the target member.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Picks one of three display labels; "ally" and "enemy" get their own label and any other
        /// role, including "killer", gets the third.
        /// </summary>
        static string SpawnLabel(string role)
        {
            return role == "ally" ? "Tạo đồng minh" : role == "enemy" ? "Tạo đối thủ" : "Tạo sát thủ";
        }

        /// <summary>
        /// Looks the field up with Flags on the runtime type and returns its value. If the name is
        /// not found, GetField returns null and the GetValue call throws a NullReferenceException
        /// rather than a status code.
        /// </summary>
        static object Read(object owner, string field)
        {
            return owner.GetType().GetField(field, Flags).GetValue(owner);
        }

        /// <summary>
        /// Hash 0 is rejected first and, because || short-circuits, the three natives are not
        /// called for it. A nonzero hash must then be in the CD image, be a valid model and be a
        /// ped model, or PED_NOT_INSTALLED is thrown.
        /// </summary>
        internal static void RequireInstalledPed(int hash)
        {
            if (hash == 0 || !Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, hash) ||
                !Function.Call<bool>(Hash.IS_MODEL_VALID, hash) ||
                !Function.Call<bool>(Hash.IS_MODEL_A_PED, hash))
            {
                throw new InvalidOperationException("PED_NOT_INSTALLED");
            }
        }

        /// <summary>
        /// Resolves a suit's ped model hash in one of two ways. With no AiModelName in the binding,
        /// it reads the model key from the suit's file; otherwise it reads typed fields on the suit
        /// object. modelName is set only when the hash comes from a model name, and stays null for
        /// "player" and numeric values.
        /// </summary>
        static int SuitModel(object suit, MultiModBinding binding, out string modelName)
        {
            // The suit's exact type full name must match the binding before any field is read.
            if (suit == null || suit.GetType().FullName != binding.SuitType) throw new InvalidOperationException("AI_BINDING_MISMATCH");
            modelName = null;
            if (string.IsNullOrEmpty(binding.AiModelName))
            {
                // A missing path field is handled the same way as a blank path or a file that does
                // not exist.
                FieldInfo pathField = suit.GetType().GetField(binding.SuitPath, Flags);
                string suitPath = pathField == null ? null : pathField.GetValue(suit) as string;
                if (string.IsNullOrWhiteSpace(suitPath) || !File.Exists(suitPath))
                {
                    throw new InvalidOperationException("SUIT_MODEL_INVALID");
                }
                string rawModel = null;
                bool general = false;
                // Reads the file as INI-style text. Lines before any header are ignored, because
                // general starts false.
                foreach (string raw in File.ReadLines(suitPath))
                {
                    string line = raw.Trim();
                    // Every line that starts with "[" switches sections, and only a header equal
                    // to "[general]" (case-insensitive) turns key matching on. Any other header
                    // turns it off again.
                    if (line.StartsWith("["))
                    {
                        general = line.Equals("[general]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    // assignment > 0 requires a non-empty text before '='. A line without '='
                    // gives -1 and is skipped. For example, "  Model = player " inside [general]
                    // yields rawModel "player".
                    int assignment = line.IndexOf('=');
                    if (general && assignment > 0 &&
                        line.Substring(0, assignment).Trim().Equals("model", StringComparison.OrdinalIgnoreCase))
                    {
                        // A second model key in [general] makes the suit ambiguous, so it is
                        // rejected instead of the last key winning.
                        if (rawModel != null) throw new InvalidOperationException("SUIT_MODEL_INVALID");
                        rawModel = line.Substring(assignment + 1).Trim();
                    }
                }
                if (string.IsNullOrWhiteSpace(rawModel))
                {
                    throw new InvalidOperationException("SUIT_MODEL_INVALID");
                }
                int numeric;
                // The word "player" in any case resolves to the current player ped's model hash.
                if (rawModel.Equals("player", StringComparison.OrdinalIgnoreCase))
                {
                    return Game.Player.Character.Model.Hash;
                }
                // A signed integer is used directly as the hash, so "-1234" returns -1234. The
                // invariant culture makes parsing independent of the game's locale.
                if (int.TryParse(rawModel, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
                {
                    return numeric;
                }
                // Any other text is treated as a model name. The name is returned as well, so the
                // metadata can show it.
                Model namedModel = new Model(rawModel);
                modelName = rawModel;
                return namedModel.Hash;
            }
            // Field-binding path: all three fields must exist with exact types. The name field
            // must be typed object when AiModelNameIsObject is set, and string otherwise.
            Type type = suit.GetType();
            FieldInfo nameField = type.GetField(binding.AiModelName, Flags);
            FieldInfo modelField = type.GetField(binding.AiModelField, Flags);
            FieldInfo playerField = type.GetField(binding.AiUsesPlayerModel, Flags);
            if (nameField == null || nameField.FieldType != (binding.AiModelNameIsObject ? typeof(object) : typeof(string)) ||
                modelField == null || modelField.FieldType != typeof(Model) ||
                playerField == null || playerField.FieldType != typeof(bool))
            {
                throw new InvalidOperationException("AI_BINDING_MISMATCH");
            }
            // The uses-player flag takes precedence over whatever name is stored.
            if ((bool)playerField.GetValue(suit))
            {
                return Game.Player.Character.Model.Hash;
            }
            string name = (string)nameField.GetValue(suit);
            // In this path, a blank name is reported as PED_NOT_INSTALLED rather than
            // SUIT_MODEL_INVALID.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("PED_NOT_INSTALLED");
            }
            int configured;
            // Same numeric rule as the file path, e.g. "42" gives hash 42.
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out configured))
            {
                return configured;
            }
            Model selected = new Model(name);
            modelName = name;
            return selected.Hash;
        }

        /// <summary>
        /// Requires the resolved model to be installed. In the field-binding path, when the player
        /// model is not used, it also checks the separate Model field. A zero hash there means
        /// nothing is set, and that check is skipped.
        /// </summary>
        internal static void ValidateSuitModel(object suit, MultiModBinding binding)
        {
            string modelName;
            RequireInstalledPed(SuitModel(suit, binding, out modelName));
            if (!string.IsNullOrEmpty(binding.AiModelName) &&
                !(bool)Read(suit, binding.AiUsesPlayerModel))
            {
                int configured = ((Model)Read(suit, binding.AiModelField)).Hash;
                if (configured != 0) RequireInstalledPed(configured);
            }
        }

        /// <summary>
        /// Writes playerModel only for a non-blank name, and always writes the hash and
        /// modelAvailable. An uninstalled model disables the row with a reason. An installed model
        /// leaves the row's existing enabled value as it is.
        /// </summary>
        static void ModelMetadata(Dictionary<string, object> row, string name, int hash)
        {
            if (!string.IsNullOrWhiteSpace(name)) row["playerModel"] = name;
            row["playerModelHash"] = hash;
            bool installed = true;
            try
            {
                RequireInstalledPed(hash);
            }
            catch (InvalidOperationException)
            {
                installed = false;
            }
            row["modelAvailable"] = installed;
            if (!installed)
            {
                row["enabled"] = false;
                row["reason"] = "PED_NOT_INSTALLED";
            }
        }

        /// <summary>
        /// Any InvalidOperationException, including one from the full validation after metadata was
        /// already written, overwrites the row as disabled and unavailable, with the exception
        /// message as the reason. A hash that was already recorded is kept; otherwise the hash is
        /// set to 0.
        /// </summary>
        static void SuitMetadata(Dictionary<string,object> row, object suit, MultiModBinding binding)
        {
            try
            {
                string modelName;
                int hash = SuitModel(suit, binding, out modelName);
                ModelMetadata(row, modelName, hash);
                ValidateSuitModel(suit, binding);
            }
            catch (InvalidOperationException failure)
            {
                row["enabled"] = false;
                row["modelAvailable"] = false;
                if (!row.ContainsKey("playerModelHash")) row["playerModelHash"] = 0;
                row["reason"] = failure.Message;
            }
        }

        /// <summary>
        /// Only the three spawn rows receive suit metadata. Items that are not dictionaries are
        /// skipped.
        /// </summary>
        internal static void ApplySuitModelMetadata(List<object> rows, object suit,
            MultiModBinding binding)
        {
            foreach (object raw in rows)
            {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) continue;
                string id = row["id"] as string;
                if (id == "ai:ally" || id == "ai:enemy" || id == "ai:killer")
                    SuitMetadata(row, suit, binding);
            }
        }

        /// <summary>
        /// Rejects blank keys, keys longer than 160 characters, either path separator and any
        /// control character. For example, "suit.ini" passes and "a/suit.ini" fails.
        /// </summary>
        internal static bool ValidChoiceKey(string file)
        {
            if (string.IsNullOrWhiteSpace(file) || file.Length > 160 ||
                file.IndexOfAny(new []{'/','\\'}) >= 0) return false;
            foreach (char value in file) if (char.IsControl(value)) return false;
            return true;
        }

        /// <summary>
        /// Builds one choice list from the suits and attaches the same list instance to every spawn
        /// row. Each choice starts enabled, and SuitMetadata may then disable it.
        /// </summary>
        internal static void ApplySuitChoices(List<object> rows, MultiModBinding binding,
            IList suits, FieldInfo path, bool opaqueKeys)
        {
            List<object> choices = new List<object>();
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            if (suits != null)
            {
                // The size limit is checked before any entry is examined, so a list of 257 suits
                // fails even if every suit is valid.
                if (suits.Count > 256) throw new InvalidOperationException("NIB_AI_CATALOG_TOO_LARGE");
                for (int i = 0; i < suits.Count; i++)
                {
                    object suit = suits[i];
                    if (suit == null || suit.GetType().FullName != binding.SuitType)
                        throw new InvalidOperationException("AI_BINDING_MISMATCH");
                    string suitPath = (string)path.GetValue(suit);
                    // Suits with a blank path are skipped silently and get no choice.
                    if (string.IsNullOrWhiteSpace(suitPath)) continue;
                    string name = Path.GetFileName(suitPath);
                    // Without opaque keys, two suits with the same file name in different folders
                    // collide, and the duplicate check below throws SUIT_AMBIGUOUS.
                    string key = opaqueKeys ? UtilitySuitKey(suit, i, name) : name;
                    if (!ValidChoiceKey(key)) throw new InvalidOperationException("SUIT_INVALID");
                    if (!keys.Add(key)) throw new InvalidOperationException("SUIT_AMBIGUOUS");
                    Dictionary<string,object> choice = new Dictionary<string,object>{
                        {"file", key}, {"label", name.Length > 240 ? name.Substring(0,240) : name}, {"enabled", true}};
                    SuitMetadata(choice, suit, binding);
                    choices.Add(choice);
                }
            }
            foreach (object raw in rows)
            {
                Dictionary<string,object> row = raw as Dictionary<string,object>;
                if (row == null) continue;
                string id = row["id"] as string;
                if (id != "ai:ally" && id != "ai:enemy" && id != "ai:killer") continue;
                row["suitChoices"] = choices;
                // With no choices, the row reads NIB_AI_NOT_READY. When choices exist but none is
                // enabled, it reads PED_NOT_INSTALLED. Otherwise the row's enabled value is left
                // untouched.
                if (choices.Count == 0) { row["enabled"] = false; row["reason"] = "NIB_AI_NOT_READY"; }
                else if (!choices.Exists(delegate(object choice){ return (bool)((Dictionary<string,object>)choice)["enabled"]; })) { row["enabled"] = false; row["reason"] = "PED_NOT_INSTALLED"; }
            }
        }

        /// <summary>
        /// Gathers controllers from every list named in AiLists into a set that compares by
        /// reference identity, so before/after snapshots compare instances even if Equals is
        /// overridden. Null items are skipped. When a wrapper controller field is bound, the
        /// controller is read from each wrapper item.
        /// </summary>
        static HashSet<object> Owned(object script, MultiModBinding binding)
        {
            HashSet<object> owned = new HashSet<object>(new ReferenceComparer());
            foreach (string name in binding.AiLists)
            {
                IList list = Read(script, name) as IList;
                // A list field whose value is null or not an IList means the other script is not
                // ready.
                if (list == null) throw new InvalidOperationException("NIB_AI_NOT_READY");
                foreach (object item in list)
                {
                    if (item == null) continue;
                    object controller = string.IsNullOrEmpty(binding.AiOwnedWrapperController) ?
                        item : Read(item, binding.AiOwnedWrapperController);
                    if (controller != null) owned.Add(controller);
                }
            }
            return owned;
        }

        /// <summary>
        /// Returns false when the binding has neither a wrapper list nor a direct target. Otherwise
        /// a trial count of allies and enemies must succeed, and any exception during it yields
        /// false. Killers are not probed.
        /// </summary>
        internal static bool ClearReady(object script, MultiModBinding binding)
        {
            if (string.IsNullOrEmpty(binding.AiWrapperList) && string.IsNullOrEmpty(binding.AiDirectTarget)) return false;
            try { CountRole(script, binding, "clear_allies"); CountRole(script, binding, "clear_enemies"); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Combines the file name, the list index and the suit's identity hash as 8 hex digits. For
        /// example, "a.ini", index 2 and hash 0x1f give "a.ini#2-0000001f". Duplicate file names
        /// therefore still get distinct keys.
        /// </summary>
        internal static string UtilitySuitKey(object suit, int index, string name)
        {
            return name + "#" + index.ToString(CultureInfo.InvariantCulture) + "-" +
                RuntimeHelpers.GetHashCode(suit).ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds one row per AiActionIds entry. AiActionLabels and, when present,
        /// AiActionModelFields are indexed in parallel with the same position. Each action's Model
        /// field must be typed Model, and ModelMetadata disables the row if that model is not
        /// installed.
        /// </summary>
        internal static List<object> UtilityControls(object script, MultiModBinding binding,
            bool ready, IList suits, FieldInfo path)
        {
            List<object> rows = new List<object>();
            if (binding.AiActionIds != null)
            {
                for (int i = 0; i < binding.AiActionIds.Length; i++)
                {
                    Dictionary<string,object> row = new Dictionary<string,object>{
                        {"id","action:" + binding.AiActionIds[i]}, {"label",binding.AiActionLabels[i]},
                        {"path",new[]{"Đồng minh và đối thủ"}}, {"kind","action"}, {"quickGroup","npc"},
                        {"enabled",ready}, {"valueKnown",false}, {"applyMode","live"}};
                    if (binding.AiActionModelFields != null)
                    {
                        FieldInfo modelField = script.GetType().GetField(
                            binding.AiActionModelFields[i], Flags);
                        if (modelField == null || modelField.FieldType != typeof(Model))
                            throw new InvalidOperationException("AI_BINDING_MISMATCH");
                        ModelMetadata(row, null, ((Model)modelField.GetValue(script)).Hash);
                    }
                    rows.Add(row);
                }
            }
            if (!string.IsNullOrEmpty(binding.AiFactory))
            {
                // Spawn rows use the shared row format. clearReady is passed as false because the
                // clear rows are removed on the next line.
                rows.AddRange(Controls(binding, ready, false, true, false));
                // Action rows have ids starting with "action:", so only the ai:clear_ rows match
                // here.
                rows.RemoveAll(delegate(object item){ return ((string)((Dictionary<string,object>)item)["id"]).StartsWith("ai:clear_", StringComparison.Ordinal); });
                // Opaque keys are used so that duplicate suit file names do not throw
                // SUIT_AMBIGUOUS.
                ApplySuitChoices(rows, binding, suits, path, true);
            }
            return rows;
        }

        /// <summary>
        /// Looks id up directly in AiActionIds, so it expects the id without the "action:" prefix
        /// that UtilityControls adds. The bound method must take no parameters and return the
        /// controller type.
        /// </summary>
        internal static object InvokeUtility(object script, MultiModBinding binding, string id)
        {
            int actionIndex = binding.AiActionIds == null ? -1 :
                Array.IndexOf(binding.AiActionIds, id);
            if (actionIndex < 0) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            MethodInfo method = script.GetType().GetMethod(
                binding.AiActionMethods[actionIndex], Flags, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType.FullName != binding.ControllerType)
                throw new InvalidOperationException("AI_BINDING_MISMATCH");
            if (binding.AiActionModelFields != null)
            {
                // This length check between model fields and methods happens only on invocation.
                if (binding.AiActionModelFields.Length != binding.AiActionMethods.Length)
                    throw new InvalidOperationException("AI_BINDING_MISMATCH");
                FieldInfo modelField = script.GetType().GetField(
                    binding.AiActionModelFields[actionIndex], Flags);
                if (modelField == null || modelField.FieldType != typeof(Model))
                    throw new InvalidOperationException("AI_BINDING_MISMATCH");
                RequireInstalledPed(((Model)modelField.GetValue(script)).Hash);
            }
            // The player's ped handle and model are captured before the call, so an action that
            // swaps or replaces the player can be detected.
            int playerHandle = Game.Player.Character.Handle;
            int modelHash = Game.Player.Character.Model.Hash;
            HashSet<object> baseline = Owned(script, binding);
            object created = method.Invoke(script, null);
            HashSet<object> final = Owned(script, binding);
            // Both snapshots exist at this point. A null result means the script declined to
            // create an NPC.
            if (created == null) throw new InvalidOperationException("NIB_AI_REFUSED");
            Ped npc = created.GetType().FullName == binding.ControllerType ?
                Read(created, binding.ControllerPed) as Ped : null;
            // The controller must be absent from the baseline and present afterwards. Its ped must
            // exist and must not be the player's ped, and the player ped must be unchanged.
            if (npc == null || !npc.Exists() || npc.Handle == playerHandle ||
                !final.Contains(created) || baseline.Contains(created) ||
                Game.Player.Character.Handle != playerHandle ||
                Game.Player.Character.Model.Hash != modelHash)
                throw new InvalidOperationException("NIB_AI_UNVERIFIED");
            return new { accepted = true, changed = true, handle = npc.Handle };
        }

        /// <summary>
        /// Row order is ally, enemy, killer (when includeSpawn is set and a factory is bound),
        /// followed by one row per bound clear method. Clear rows follow clearReady and spawn rows
        /// follow ready.
        /// </summary>
        internal static List<object> Controls(MultiModBinding binding, bool ready,
            bool clearReady, bool includeSpawn = true, bool suitRequired = false)
        {
            var rows = new List<object>();
            var ids = new List<string>();
            if (includeSpawn && !string.IsNullOrEmpty(binding.AiFactory)) ids.AddRange(new[] { "ally", "enemy", "killer" });
            if (!string.IsNullOrEmpty(binding.AiClearAllies)) ids.Add("clear_allies");
            if (!string.IsNullOrEmpty(binding.AiClearEnemies)) ids.Add("clear_enemies");
            if (!string.IsNullOrEmpty(binding.AiClearKillers)) ids.Add("clear_killers");
            foreach (string id in ids)
            {
                bool ok = id.StartsWith("clear_", StringComparison.Ordinal) ? clearReady : ready;
                Dictionary<string, object> row = new Dictionary<string, object> {
                    { "id", "ai:" + id }, { "label", id == "clear_allies" ? "Xóa đồng minh" : id == "clear_enemies" ? "Xóa đối thủ" : id == "clear_killers" ? "Xóa killer" : SpawnLabel(id) },
                    { "path", new[] { "Đồng minh và đối thủ" } }, { "kind", "action" }, { "enabled", ok }, { "valueKnown", false }, { "applyMode", "live" } };
                // Only disabled rows get a reason. Clear rows read NIB_AI_NOT_READY; spawn rows
                // read SUIT_REQUIRED or NIB_POWERS_NOT_ACTIVE, depending on suitRequired.
                if (!ok) row.Add("reason", id.StartsWith("clear_", StringComparison.Ordinal) ? "NIB_AI_NOT_READY" : suitRequired ? "SUIT_REQUIRED" : "NIB_POWERS_NOT_ACTIVE");
                rows.Add(row);
            }
            return rows;
        }

        internal static object Invoke(object script, MultiModBinding binding, object suit, string id)
        {
            // Substring(3) strips "ai:", so Clear receives role names such as "clear_enemies".
            if (id == "ai:clear_allies" || id == "ai:clear_enemies" || id == "ai:clear_killers") return Clear(script, binding, id.Substring(3));
            if (suit == null) throw new InvalidOperationException("NIB_POWERS_NOT_ACTIVE");
            if (string.IsNullOrEmpty(binding.AiFactory) || !(id == "ai:ally" || id == "ai:enemy" || id == "ai:killer")) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            ValidateSuitModel(suit, binding);
            // Passing true means a missing enum type throws a type-load error, not a status code.
            Type roleType = string.IsNullOrEmpty(binding.AiEnumType) ? null : script.GetType().Assembly.GetType(binding.AiEnumType, true);
            // The bound enum must map ally=1, enemy=2 and killer=3, the same numbers CountRole
            // uses. Enum.Parse throws if any of these names is missing.
            if (roleType != null && (!roleType.IsEnum || Convert.ToInt32(Enum.Parse(roleType, "ally")) != 1 || Convert.ToInt32(Enum.Parse(roleType, "enemy")) != 2 || Convert.ToInt32(Enum.Parse(roleType, "killer")) != 3)) throw new InvalidOperationException("AI_BINDING_MISMATCH");
            // Without an enum, the factory takes (suit, isEnemy, isKiller) plus an optional
            // trailing bool. With an enum, it takes either (role, ref suit) or (suit, role).
            Type[] argumentTypes = roleType == null ? (binding.AiExtraBoolean ? new[] { suit.GetType(), typeof(bool), typeof(bool), typeof(bool) } : new[] { suit.GetType(), typeof(bool), typeof(bool) }) :
                (binding.AiEnumFirstRefSuit ? new[] { roleType, suit.GetType().MakeByRefType() } : new[] { suit.GetType(), roleType });
            MethodInfo method = script.GetType().GetMethod(binding.AiFactory, Flags, null, argumentTypes, null);
            if (method == null || (binding.AiReturnsVoid ? method.ReturnType != typeof(void) : method.ReturnType.FullName != binding.ControllerType)) throw new InvalidOperationException("AI_BINDING_MISMATCH");
            object role = roleType == null ? null : Enum.Parse(roleType, id.Substring(3));
            // For example, "ai:enemy" with no enum and no extra bool passes {suit, true, false},
            // and "ai:ally" passes {suit, false, false}.
            object[] args = roleType == null ? (binding.AiExtraBoolean ? new object[] { suit, id == "ai:enemy", id == "ai:killer", false } : new object[] { suit, id == "ai:enemy", id == "ai:killer" }) :
                (binding.AiEnumFirstRefSuit ? new object[] { role, suit } : new object[] { suit, role });
            HashSet<object> baseline = Owned(script, binding);
            int playerHandle = Game.Player.Character.Handle;
            int modelHash = Game.Player.Character.Model.Hash;
            object created = method.Invoke(script, args);
            HashSet<object> final = Owned(script, binding);
            // A void factory returns null, so the created controller is found as the one entry in
            // the final snapshot that is missing from the baseline. A second new entry throws
            // NIB_AI_AMBIGUOUS.
            if (binding.AiReturnsVoid) foreach (object controller in final) { if (!baseline.Contains(controller)) { if (created != null) throw new InvalidOperationException("NIB_AI_AMBIGUOUS"); created = controller; } }
            if (created == null) throw new InvalidOperationException("NIB_AI_REFUSED");
            if (created.GetType().FullName != binding.ControllerType) throw new InvalidOperationException("NIB_AI_UNVERIFIED");
            Ped npc = Read(created, binding.ControllerPed) as Ped;
            // The suit reference is read from the controller itself or from its nested config
            // object. It must be the same suit instance, because != on object compares references,
            // unless the binding says controllers hold no suit reference.
            object config = string.IsNullOrEmpty(binding.ControllerConfig) ? created : Read(created, binding.ControllerConfig);
            if (npc == null || !npc.Exists() || npc.Handle == Game.Player.Character.Handle || (!binding.ControllerHasNoSuitReference && (config == null || Read(config, binding.ControllerSuit) != suit))) throw new InvalidOperationException("NIB_AI_UNVERIFIED");
            if (!final.Contains(created) || baseline.Contains(created) || Game.Player.Character.Handle != playerHandle || Game.Player.Character.Model.Hash != modelHash) throw new InvalidOperationException("NIB_AI_UNVERIFIED");
            // created carries the bare role name, e.g. "enemy".
            return new { accepted = true, changed = true, created = id.Substring(3), handle = npc.Handle };
        }

        /// <summary>
        /// Counts live role members in one of two modes. With a direct-target field, it classifies
        /// Owned controllers by whom they target. Otherwise it walks the wrapper list and reads a
        /// bound role marker.
        /// </summary>
        static int CountRole(object script, MultiModBinding binding, string role)
        {
            if (!string.IsNullOrEmpty(binding.AiDirectTarget))
            {
                int count = 0;
                foreach (object controller in Owned(script, binding))
                {
                    if (controller.GetType().FullName != binding.ControllerType)
                        throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                    FieldInfo playerFlag = controller.GetType().GetField(binding.AiDirectPlayerFlag, Flags);
                    FieldInfo targetField = controller.GetType().GetField(binding.AiDirectTarget, Flags);
                    if (playerFlag == null || playerFlag.FieldType != typeof(bool) || targetField == null)
                        throw new InvalidOperationException("AI_BINDING_MISMATCH");
                    bool playerTarget = (bool)playerFlag.GetValue(controller);
                    Ped ped = Read(controller, binding.ControllerPed) as Ped;
                    // A controller driving the player's own ped is tolerated only when its player
                    // flag is set, and it is then skipped.
                    if (ped != null && ped.Handle == Game.Player.Character.Handle && !playerTarget)
                        throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                    if (playerTarget || ped == null || !ped.Exists()) continue;
                    Ped target = targetField.GetValue(controller) as Ped;
                    bool selfTarget = target != null && target.Exists() &&
                        target.Handle == Game.Player.Character.Handle;
                    // A controller targeting the player's ped counts for clear_allies. Any other
                    // role counts controllers that do not target the player, so clear_enemies and
                    // clear_killers give the same number in this mode.
                    if (selfTarget == (role == "clear_allies")) ++count;
                }
                return count;
            }
            IList wrappers = Read(script, binding.AiWrapperList) as IList;
            if (wrappers == null) throw new InvalidOperationException("NIB_AI_NOT_READY");
            int total = 0;
            foreach (object wrapper in wrappers)
            {
                object controller = string.IsNullOrEmpty(binding.AiWrapperController) ? wrapper : Read(wrapper, binding.AiWrapperController);
                if (controller == null || controller.GetType().FullName != binding.ControllerType)
                    throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                Ped ped = Read(controller, binding.ControllerPed) as Ped;
                // In wrapper mode, any controller holding the player's ped fails the whole count.
                if (ped != null && ped.Handle == Game.Player.Character.Handle)
                    throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                // Missing, non-existent and dead peds are not counted; the direct-target mode
                // skips only missing or non-existent ones.
                if (ped == null || !ped.Exists() || ped.IsDead) continue;
                bool inRole;
                // The role source is the first one bound, in this order: an enum on a config
                // object, a bool ally flag on the wrapper, then either a role integer on the
                // wrapper or a bool ally flag on the controller.
                if (!string.IsNullOrEmpty(binding.AiRoleConfig))
                {
                    object config = Read(controller, binding.AiRoleConfig);
                    if (config == null || config.GetType().FullName != binding.AiRoleConfigType)
                        throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                    FieldInfo roleField = config.GetType().GetField(binding.AiRoleConfigField, Flags);
                    if (roleField == null || !roleField.FieldType.IsEnum || roleField.FieldType.FullName != binding.AiEnumType)
                        throw new InvalidOperationException("AI_BINDING_MISMATCH");
                    int value = Convert.ToInt32(roleField.GetValue(config));
                    // Enum values outside 1..3 fail the count instead of being treated as some
                    // role.
                    if (value < 1 || value > 3) throw new InvalidOperationException("NIB_AI_UNVERIFIED");
                    inRole = value == (role == "clear_allies" ? 1 : role == "clear_enemies" ? 2 : 3);
                }
                else if (!string.IsNullOrEmpty(binding.AiWrapperAllyFlag))
                {
                    FieldInfo allyField = wrapper.GetType().GetField(
                        binding.AiWrapperAllyFlag, Flags);
                    if (allyField == null || allyField.FieldType != typeof(bool))
                        throw new InvalidOperationException("AI_BINDING_MISMATCH");
                    inRole = (bool)allyField.GetValue(wrapper) == (role == "clear_allies");
                }
                else
                {
                    // With a role integer, 1, 2 and 3 mean allies, enemies and killers. With the
                    // controller flag, true means ally and false matches any other role.
                    inRole = string.IsNullOrEmpty(binding.AiWrapperRole) ?
                        (bool)Read(controller, binding.AiAllyFlag) == (role == "clear_allies") :
                        Convert.ToInt32(Read(wrapper, binding.AiWrapperRole)) == (role == "clear_allies" ? 1 : role == "clear_enemies" ? 2 : 3);
                }
                if (inRole) ++total;
            }
            return total;
        }

        static object Clear(object script, MultiModBinding binding, string role)
        {
            // Any role other than allies or enemies selects the killers method.
            string methodName = role == "clear_allies" ? binding.AiClearAllies : role == "clear_enemies" ? binding.AiClearEnemies : binding.AiClearKillers;
            if (string.IsNullOrEmpty(methodName)) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            // The count is taken before the method lookup, so a count failure is reported ahead of
            // a binding mismatch. The count becomes "removed" in the result.
            int before = CountRole(script, binding, role);
            MethodInfo clear = script.GetType().GetMethod(methodName, Flags, null, binding.AiClearNoArguments ? Type.EmptyTypes : new[] { typeof(bool) }, null);
            if (clear == null || clear.ReturnType != typeof(void)) throw new InvalidOperationException("AI_BINDING_MISMATCH");
            int playerHandle = Game.Player.Character.Handle;
            int modelHash = Game.Player.Character.Model.Hash;
            // The bool variant is always passed false.
            clear.Invoke(script, binding.AiClearNoArguments ? null : new object[] { false });
            // The clear is confirmed only when a fresh count of the same role reaches zero.
            if (CountRole(script, binding, role) != 0) throw new InvalidOperationException("NIB_AI_CLEAR_UNVERIFIED");
            if (Game.Player.Character.Handle != playerHandle || Game.Player.Character.Model.Hash != modelHash) throw new InvalidOperationException("NIB_PRESERVE_UNVERIFIED");
            // Substring(6) strips "clear_", so the result reports e.g. "allies".
            return new { accepted = true, removed = before, cleared = role.Substring(6) };
        }

        /// <summary>
        /// Equality by reference and hash by RuntimeHelpers.GetHashCode, both ignoring any
        /// overrides on the controller types. The new modifier hides the static
        /// object.Equals(object, object).
        /// </summary>
        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object value) { return RuntimeHelpers.GetHashCode(value); }
        }
    }
}

/*
 * Receives bridge requests that carry a command name and an optional payload dictionary, and turns
 * each one into a success or failure response. ExecuteCommand normalizes the command, lets only a
 * fixed set of commands through, and sends each to a private handler, turning any exception a
 * handler throws into a failure response. The handlers use three sources: game natives for the
 * player and for model checks, NibReflectionHelper and NibModCatalog to find and match the mod
 * scripts that are loaded, and one NibAiManager that tracks the peds it spawns. The suit and
 * power-removal handlers use reflection to find controller types and methods inside the loaded mod
 * assemblies, and they work with whatever types those assemblies define.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    public class NibController
    {
        /// <summary>
        /// One manager is created per controller and kept for its lifetime, so the spawn, clear,
        /// status and remove handlers all read and change the same set of tracked peds.
        /// </summary>
        private readonly NibAiManager _aiManager;

        /// <summary>
        /// Never read by this class except to echo it back as the "game" field of the probe and
        /// status responses; a caller must set it for those fields to be non-null.
        /// </summary>
        public string GameFolder { get; set; }
        /// <summary>
        /// Exposes the same instance the handlers use, so outside code sees the same counts and
        /// tracked peds.
        /// </summary>
        public NibAiManager AiManager => _aiManager; 

        public NibController()
        {
            _aiManager = new NibAiManager();
        }

        /// <summary>
        /// Routes a bridge command to its handler.
        /// </summary>
        public BridgeResponse ExecuteCommand(BridgeRequest req)
        {
            // The id is the literal "null" here because there is no request to take an id from.
            if (req == null) return BridgeResponse.Fail("null", "Empty request.");

            // A missing cmd becomes an empty string, and casing and outer spaces are dropped, so "
            // PING " and "ping" route the same way.
            string cmd = (req.cmd ?? "").Trim().ToLowerInvariant();

            // Verification Status Gate
            bool isVerified =
                cmd == "ping" ||
                cmd == "get_status" || cmd == "status" ||
                cmd == "list_mods" || cmd == "probe_models";

            // Only ping, get_status/status, list_mods and probe_models pass this check. Every
            // other name, including those with cases below and unknown names, gets
            // ADAPTER_UNVERIFIED here and never reaches the switch.
            if (!isVerified)
            {
                return BridgeResponse.Fail(req.id, "ADAPTER_UNVERIFIED");
            }

            // Handlers are not required to catch their own errors; anything they throw, including
            // reflection or native-call errors, comes back as a Fail that carries the original cmd
            // text and the exception message.
            try
            {
                switch (cmd)
                {
                    case "probe_models":
                        return HandleProbeModels(req);

                    case "ping":
                        return BridgeResponse.Ok(req.id, new { running = true, time = DateTime.UtcNow });

                    case "get_status":
                    case "status":
                        return HandleGetStatus(req.id);

                    // Three aliases share one handler, so a client can send any of them.
                    case "remove_power":
                    case "remove":
                    case "reset":
                        return HandleRemovePower(req);

                    case "set_suit":
                    case "change_suit":
                        return HandleSetSuit(req);

                    case "spawn_enemy":
                        return HandleSpawnEnemy(req);

                    case "spawn_killer":
                        return HandleSpawnKiller(req);

                    case "spawn_ally":
                        return HandleSpawnAlly(req);

                    case "clear_enemies":
                        return HandleClearEnemies(req.id);

                    case "clear_killers":
                        return HandleClearKillers(req.id);

                    case "set_ai_flags":
                        return HandleSetAiFlags(req);

                    case "list_mods":
                        return HandleListMods(req.id);

                    default:
                        return BridgeResponse.Fail(req.id, "Unknown command: " + req.cmd);
                }
            }
            catch (Exception ex)
            {
                return BridgeResponse.Fail(req.id, "Exception executing '" + req.cmd + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Checks each requested model name against the game and reports it, then adds a snapshot
        /// of the player ped.
        /// </summary>
        private BridgeResponse HandleProbeModels(BridgeRequest req)
        {
            object modelsObj;
            System.Collections.IList modelsList = null;
            // A payload without a "models" key is not an error: the list becomes empty, no models
            // are checked, and the player snapshot is still returned.
            if (req.payload == null || !req.payload.TryGetValue("models", out modelsObj))
            {
                modelsList = new string[0];
            }
            else
            {
                modelsList = modelsObj as System.Collections.IList;
            }

            // The value must be a list; a JSON object or a scalar fails the "as IList" cast and is
            // rejected. More than 256 entries is also rejected before any native is called.
            if (modelsList == null || modelsList.Count > 256)
            {
                return BridgeResponse.Fail(req.id, "MODELS_INVALID");
            }

            var results = new List<object>();
            foreach (var item in modelsList)
            {
                string modelName = item as string;
                // One bad entry fails the whole request, even after earlier entries were checked.
                // An entry fails if it is not a string, is blank, or is longer than 128
                // characters.
                if (string.IsNullOrWhiteSpace(modelName) || modelName.Length > 128)
                {
                    return BridgeResponse.Fail(req.id, "MODELS_INVALID");
                }

                // The Model built from the name supplies the hash, which is both what the two
                // natives are asked about and what the result echoes back, so a client can see
                // which hash each name produced.
                GTA.Model model = new GTA.Model(modelName);
                bool isValid = Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, model.Hash);
                bool isPed = Function.Call<bool>(Hash.IS_MODEL_A_PED, model.Hash);
                results.Add(new { request = modelName, hash = model.Hash, is_valid = isValid, is_ped = isPed });
            }

            Ped player = GTA.Game.Player.Character;
            var drawableVariations = new List<int>();
            // Queries drawable variation counts for component indices 0 through 11, giving a list
            // of exactly 12 counts in index order.
            for (int i = 0; i < 12; i++)
            {
                drawableVariations.Add(Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, player.Handle, i));
            }

            return BridgeResponse.Ok(req.id, new { 
                game = GameFolder, 
                models = results, 
                player = new { 
                    handle = player.Handle, 
                    model = player.Model.Hash, 
                    is_playerped = Function.Call<bool>(Hash.IS_PED_A_PLAYER, player.Handle), 
                    ped_type = Function.Call<int>(Hash.GET_PED_TYPE, player.Handle), 
                    drawable_variations = drawableVariations 
                } 
            });
        }

        private BridgeResponse HandleGetStatus(string reqId)
        {
            // Dead handles are dropped before the manager's counts are read, so the counts do not
            // include peds that no longer exist.
            _aiManager.CleanDeadHandles();

            var status = new ActiveModStatus();

            // Player info
            Ped player = GTA.Game.Player.Character;
            // Health, armor and model are filled only when the player ped exists; otherwise the
            // status fields keep their defaults.
            if (player != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, player.Handle))
            {
                status.player_health = player.Health;
                status.player_armor = player.Armor;
                status.player_model = player.Model.Hash.ToString("X");
            }

            status.enemies_count = _aiManager.EnemiesCount;
            status.killers_count = _aiManager.KillersCount;
            status.allies_count = _aiManager.AlliesCount;

            // Retrieve active mod scripts in AppDomain
            var activeScripts = NibReflectionHelper.GetRunningNibScripts();
            // Loaded assemblies are listed by the assembly name of each running script, so two
            // scripts from one assembly add that name twice.
            foreach (var script in activeScripts)
            {
                string assemblyName = script.GetType().Assembly.GetName().Name;
                status.loaded_nib_assemblies.Add(assemblyName);
            }

            // remove_ready, remove_slot and both slot lists are fixed values; only the assembly
            // list and the player health and armor come from the status gathered above.
            return BridgeResponse.Ok(reqId, new {
                bridge_version = 2,
                game = GameFolder,
                remove_ready = false,
                remove_slot = (bool?)null,
                nonremovable_slots = new string[] { },
                removable_slots = new string[] { },
                loaded_nib_assemblies = status.loaded_nib_assemblies,
                player_health = status.player_health,
                player_armor = status.player_armor
            });
        }

        /// <summary>
        /// Asks each matching running mod to remove its active power, resets the player's state,
        /// and clears all tracked enemies and killers.
        /// </summary>
        private BridgeResponse HandleRemovePower(BridgeRequest req)
        {
            // An empty mod_id means no filter, so every running mod is processed.
            string targetMod = req.GetPayloadValue<string>("mod_id", "");
            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            int resetCount = 0;
            var resetModIds = new List<string>();

            foreach (var script in runningNibs)
            {
                string assemblyName = script.GetType().Assembly.GetName().Name;

                // Filter by target mod if requested
                if (!string.IsNullOrEmpty(targetMod))
                {
                    var def = NibModCatalog.Find(assemblyName);
                    // A script matches when its assembly name or its catalog ModId equals mod_id,
                    // ignoring case. Scripts whose assembly has no catalog entry can match only by
                    // assembly name.
                    if (!assemblyName.Equals(targetMod, StringComparison.OrdinalIgnoreCase) &&
                        (def == null || !def.ModId.Equals(targetMod, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue; // Skip non-matching mods
                    }
                }

                // Invoke active power controller removal method via reflection
                MethodInfo removeMethod;
                // The helper returns both the controller object and the method to call on it; both
                // must be non-null before anything is invoked.
                object controller = NibReflectionHelper.FindActivePowerController(script, out removeMethod);
                if (controller != null && removeMethod != null)
                {
                    try
                    {
                        // Any parameters the remove method has are filled with their declared
                        // default values, so callers never have to supply arguments for them.
                        var parameters = removeMethod.GetParameters();
                        if (parameters.Length == 0)
                        {
                            removeMethod.Invoke(controller, null);
                        }
                        else
                        {
                            object[] args = new object[parameters.Length];
                            for (int i = 0; i < parameters.Length; i++)
                                args[i] = parameters[i].DefaultValue;
                            removeMethod.Invoke(controller, args);
                        }
                        // A mod is counted and its assembly name listed only if Invoke returned
                        // without throwing.
                        resetCount++;
                        resetModIds.Add(assemblyName);
                    }
                    catch (Exception)
                    {
                        // Ignore failures so the remaining mods are still processed
                    }
                }
            }

            Ped player = GTA.Game.Player.Character;
            // This player reset runs whether or not any mod matched or was reset.
            if (player != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, player.Handle))
            {
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player.Handle);
                // Called by raw hash value with the player handle and two true flags.
                Function.Call(unchecked((Hash)(-7630569688679760035L)), player.Handle, true, true);
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, false);
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, player.Handle, true);
            }

            // Reset AI pawns
            int clearedEnemies = _aiManager.ClearAllEnemies();
            int clearedKillers = _aiManager.ClearAllKillers();

            return BridgeResponse.Ok(req.id, new {
                success = resetCount > 0,
                removed_count = resetCount,
                removed_mod_ids = resetModIds,
                cleared_enemies = clearedEnemies,
                cleared_killers = clearedKillers
            });
        }

        /// <summary>
        /// Finds the target mod script, resolves a suit ini path, and rebuilds that script's suit
        /// controller from the ini through reflection.
        /// </summary>
        private BridgeResponse HandleSetSuit(BridgeRequest req)
        {
            // The three payload keys all default to empty, and empty counts as "not given" in
            // every check below.
            string suitName = req.GetPayloadValue<string>("suit_name", "");
            string iniPath = req.GetPayloadValue<string>("ini_path", "");
            string targetMod = req.GetPayloadValue<string>("mod_id", "");

            // Validate either suit_name or ini_path is provided
            if (string.IsNullOrEmpty(suitName) && string.IsNullOrEmpty(iniPath))
            {
                return BridgeResponse.Fail(req.id, "Neither 'suit_name' nor 'ini_path' was provided.");
            }

            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            string failReason;
            // Target resolution runs before the path is built, because the default Suits folder
            // depends on which assembly was chosen.
            GTA.Script targetScript = ResolveTargetScript(targetMod, iniPath, suitName, runningNibs, out failReason);

            if (targetScript == null)
            {
                return BridgeResponse.Fail(req.id, failReason ?? "Failed to determine target mod script.");
            }

            string assemblyName = targetScript.GetType().Assembly.GetName().Name;

            // If custom suit name provided with no ini path, try resolving path under the target mod's Suits folder
            if (string.IsNullOrEmpty(iniPath) && !string.IsNullOrEmpty(suitName))
            {
                var def = NibModCatalog.Find(assemblyName);
                string filesFolder = def != null ? def.FilesFolder : (assemblyName + " Files");
                string candidatePath = System.IO.Path.Combine("scripts", filesFolder, "Suits", suitName + ".ini");
                if (System.IO.File.Exists(candidatePath))
                {
                    iniPath = candidatePath;
                }
                else
                {
                    return BridgeResponse.Fail(req.id, "Suit file '" + suitName + ".ini' not found in: " + System.IO.Path.Combine("scripts", filesFolder, "Suits"));
                }
            }

            // This check also covers an explicit ini_path, which is otherwise used exactly as
            // given.
            if (!File.Exists(iniPath))
            {
                return BridgeResponse.Fail(req.id, "Suit ini configuration file does not exist: " + iniPath);
            }

            // Trigger suit transformation using SuitController constructor pattern
            string triggerError;
            if (TryTriggerSuitTransformation(targetScript, iniPath, out triggerError))
            {
                // suit_name is echoed as sent and is an empty string when only ini_path was given;
                // mod_id is the assembly name, not the catalog id.
                return BridgeResponse.Ok(req.id, new {
                    success = true,
                    suit_name = suitName,
                    ini_path = iniPath,
                    mod_id = assemblyName
                });
            }

            return BridgeResponse.Fail(req.id, "Suit transformation failed: " + (triggerError ?? "Unknown reflection error"));
        }

        /// <summary>
        /// Picks one running script through ordered strategies and returns the first that succeeds,
        /// or null with a reason in error.
        /// </summary>
        private GTA.Script ResolveTargetScript(string modId, string iniPath, string suitName, List<GTA.Script> runningNibs, out string error)
        {
            error = null;
            if (runningNibs == null || runningNibs.Count == 0)
            {
                error = "No NIB mod scripts are currently running in memory.";
                return null;
            }

            // An explicit modId is final: if nothing matches, the method fails here and does not
            // try the ini path, the suit file or the single-mod fallback.
            if (!string.IsNullOrEmpty(modId))
            {
                foreach (var script in runningNibs)
                {
                    string asmName = script.GetType().Assembly.GetName().Name;
                    var def = NibModCatalog.Find(asmName);
                    // A match is an equal assembly name, catalog ModId or DisplayName, or any
                    // assembly name that contains modId, all ignoring case. Because of the
                    // substring test and the early return, a short modId picks the first running
                    // script whose assembly name contains it.
                    if (asmName.Equals(modId, StringComparison.OrdinalIgnoreCase) ||
                        (def != null && (def.ModId.Equals(modId, StringComparison.OrdinalIgnoreCase) ||
                                         def.DisplayName.Equals(modId, StringComparison.OrdinalIgnoreCase))) ||
                        asmName.IndexOf(modId, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return script;
                    }
                }
                error = "Target mod '" + modId + "' is not currently running in memory.";
                return null;
            }

            // Try to determine by Ini path Files folder
            if (!string.IsNullOrEmpty(iniPath))
            {
                // Catalog order decides ties: the first catalog entry whose FilesFolder or
                // DisplayName appears anywhere in the path, and whose assembly is running, wins. A
                // match whose assembly is not running does not stop the search.
                foreach (var def in NibModCatalog.GetAll())
                {
                    if (iniPath.IndexOf(def.FilesFolder, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        iniPath.IndexOf(def.DisplayName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (var script in runningNibs)
                        {
                            if (script.GetType().Assembly.GetName().Name.Equals(def.AssemblyName, StringComparison.OrdinalIgnoreCase))
                            {
                                return script;
                            }
                        }
                    }
                }
            }

            // Do mods contain the suit file in files folder?
            if (!string.IsNullOrEmpty(suitName))
            {
                var containingMods = new List<GTA.Script>();
                foreach (var script in runningNibs)
                {
                    string asmName = script.GetType().Assembly.GetName().Name;
                    var def = NibModCatalog.Find(asmName);
                    string files = def != null ? def.FilesFolder : (asmName + " Files");
                    string path = System.IO.Path.Combine("scripts", files, "Suits", suitName + ".ini");
                    if (System.IO.File.Exists(path))
                    {
                        containingMods.Add(script);
                    }
                }

                if (containingMods.Count == 1)
                {
                    return containingMods[0];
                }
                else if (containingMods.Count > 1)
                {
                    error = "Suit '" + suitName + "' exists in multiple running mods. Please specify 'mod_id' explicitly.";
                    return null;
                }
            }

            // Default fallback: If only 1 mod running, return it
            if (runningNibs.Count == 1)
            {
                return runningNibs[0];
            }

            error = "Multiple NIB mods are running (" + runningNibs.Count + "). Cannot safely determine target mod. Please provide 'mod_id'.";
            return null;
        }

        /// <summary>
        /// Finds a suit controller type in the script's assembly, builds its ini argument, removes
        /// the script's current suit, constructs a new one for the player and stores it back.
        /// </summary>
        private bool TryTriggerSuitTransformation(GTA.Script script, string iniPath, out string failReason)
        {
            failReason = null;
            if (script == null)
            {
                failReason = "Script instance is null.";
                return false;
            }

            try
            {
                Type scriptType = script.GetType();
                Assembly asm = scriptType.Assembly;

                // Find Suit Controller class in assembly (has constructor with Ped + IniFile)
                Type suitControllerType = null;
                ConstructorInfo suitConstructor = null;

                // Type order in the assembly decides the pick. The first type that has a remove
                // method and a constructor whose first parameter is Ped and that takes at least
                // two parameters wins, and the inner break keeps the first such constructor.
                foreach (var t in asm.GetTypes())
                {
                    var removeMethod = NibReflectionHelper.FindRemoveMethod(t);
                    if (removeMethod == null) continue;

                    var ctors = t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (var ctor in ctors)
                    {
                        var ps = ctor.GetParameters();
                        if (ps.Length >= 2 && ps[0].ParameterType == typeof(Ped))
                        {
                            suitControllerType = t;
                            suitConstructor = ctor;
                            break;
                        }
                    }
                    if (suitControllerType != null) break;
                }

                if (suitControllerType == null || suitConstructor == null)
                {
                    failReason = "Could not find a valid Suit Controller class (with Ped + IniFile constructor and remove method) in assembly " + asm.GetName().Name;
                    return false;
                }

                // The constructor's second parameter type decides how the ini argument is built: a
                // plain string is passed as is; otherwise a constructor that takes a string is
                // used; otherwise a parameterless constructor is used.
                Type iniFileType = suitConstructor.GetParameters()[1].ParameterType;
                object iniFileInstance = null;

                if (iniFileType == typeof(string))
                {
                    iniFileInstance = iniPath;
                }
                else
                {
                    var stringCtor = iniFileType.GetConstructor(new Type[] { typeof(string) });
                    if (stringCtor != null)
                    {
                        iniFileInstance = stringCtor.Invoke(new object[] { iniPath });
                    }
                    else
                    {
                        var defaultCtor = iniFileType.GetConstructor(Type.EmptyTypes);
                        if (defaultCtor != null)
                        {
                            iniFileInstance = defaultCtor.Invoke(null);
                            // With the parameterless constructor, the path is handed to the first
                            // instance method that takes one string and does not throw; methods
                            // that throw are skipped and the next one is tried.
                            foreach (var m in iniFileType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                            {
                                var pms = m.GetParameters();
                                if (pms.Length == 1 && pms[0].ParameterType == typeof(string))
                                {
                                    try
                                    {
                                        m.Invoke(iniFileInstance, new object[] { iniPath });
                                        break;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }

                // If none of the three ways produced an object, no constructor was usable and the
                // suit is not changed.
                if (iniFileInstance == null)
                {
                    failReason = "Failed to construct IniFile instance for type: " + iniFileType.FullName;
                    return false;
                }

                // Find existing suit controller field in script to cleanly dispose old suit before transforming
                FieldInfo suitField = null;
                // The first instance field whose declared type is exactly the controller type is
                // used; a field typed as a base class or interface is not found.
                foreach (var field in scriptType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.FieldType == suitControllerType)
                    {
                        suitField = field;
                        break;
                    }
                }

                // The old suit's remove method is called before the new controller is constructed,
                // so the two are never active together. A failing remove is ignored and the switch
                // goes ahead.
                if (suitField != null)
                {
                    object oldSuit = suitField.GetValue(script);
                    if (oldSuit != null)
                    {
                        var removeMethod = NibReflectionHelper.FindRemoveMethod(oldSuit.GetType());
                        if (removeMethod != null)
                        {
                            try
                            {
                                removeMethod.Invoke(oldSuit, null);
                            }
                            catch { }
                        }
                    }
                }

                // Construct and transform new suit
                object newSuit = suitConstructor.Invoke(new object[] { GTA.Game.Player.Character, iniFileInstance });

                if (newSuit == null)
                {
                    failReason = "Constructor invocation of " + suitControllerType.FullName + " returned null.";
                    return false;
                }

                // Save updated suit controller field back on the very script instance
                if (suitField != null)
                {
                    suitField.SetValue(script, newSuit);
                }

                return true;
            }
            catch (Exception ex)
            {
                failReason = "Exception during suit transformation: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The defaults apply to each payload key that is missing, so an empty payload spawns the
        /// default model with the default weapon at distance 15.
        /// </summary>
        private BridgeResponse HandleSpawnEnemy(BridgeRequest req)
        {
            string model = req.GetPayloadValue<string>("model", "s_m_y_blackops_01");
            string weapon = req.GetPayloadValue<string>("weapon", "WEAPON_CARBINERIFLE");
            int health = req.GetPayloadValue<int>("health", 250);
            int armor = req.GetPayloadValue<int>("armor", 50);
            float dist = req.GetPayloadValue<float>("dist", 15.0f);

            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            // The first running mod script, or null if none is running, is handed to the manager
            // as host.
            GTA.Script host = (runningNibs.Count > 0) ? runningNibs[0] : null; 

            // A null return covers any spawn failure, but the failure message always names the
            // model as the likely cause.
            Ped spawned = _aiManager.SpawnEnemy(host, model, weapon, health, armor, dist);
            if (spawned == null)
            {
                return BridgeResponse.Fail(req.id, "Failed to spawn enemy ped. Model might be invalid: " + model);
            }

            return BridgeResponse.Ok(req.id, new { 
                success = true, 
                type = "enemy",
                handle = spawned.Handle,
                model = model,
                weapon = weapon,
                total_enemies = _aiManager.EnemiesCount
            });
        }

        /// <summary>
        /// Works the same way as HandleSpawnEnemy, with heavier defaults (health 600, armor 100,
        /// distance 25) and a separate killer count.
        /// </summary>
        private BridgeResponse HandleSpawnKiller(BridgeRequest req)
        {
            string model = req.GetPayloadValue<string>("model", "ig_claypain");
            string weapon = req.GetPayloadValue<string>("weapon", "WEAPON_COMBATMG");
            int health = req.GetPayloadValue<int>("health", 600);
            int armor = req.GetPayloadValue<int>("armor", 100);
            float dist = req.GetPayloadValue<float>("dist", 25.0f);

            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            GTA.Script host = (runningNibs.Count > 0) ? runningNibs[0] : null;

            Ped spawned = _aiManager.SpawnKiller(host, model, weapon, health, armor, dist);
            if (spawned == null)
            {
                return BridgeResponse.Fail(req.id, "Failed to spawn killer ped: " + model);
            }

            return BridgeResponse.Ok(req.id, new { 
                success = true, 
                type = "killer",
                handle = spawned.Handle,
                model = model,
                weapon = weapon,
                total_killers = _aiManager.KillersCount
            });
        }

        /// <summary>
        /// Unlike the other spawn handlers, the distance cannot be set from the payload; it is
        /// always 3.0.
        /// </summary>
        private BridgeResponse HandleSpawnAlly(BridgeRequest req)
        {
            string model = req.GetPayloadValue<string>("model", "s_m_y_sheriff_01");
            string weapon = req.GetPayloadValue<string>("weapon", "WEAPON_PISTOL");
            int health = req.GetPayloadValue<int>("health", 300);
            int armor = req.GetPayloadValue<int>("armor", 100);

            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            GTA.Script host = (runningNibs.Count > 0) ? runningNibs[0] : null;

            Ped spawned = _aiManager.SpawnAlly(host, model, weapon, health, armor, 3.0f);
            if (spawned == null)
            {
                return BridgeResponse.Fail(req.id, "Failed to spawn ally ped: " + model);
            }

            return BridgeResponse.Ok(req.id, new { 
                success = true, 
                type = "ally",
                handle = spawned.Handle,
                model = model,
                total_allies = _aiManager.AlliesCount
            });
        }

        /// <summary>
        /// Returns how many peds the manager reports it cleared, or 0 when none were tracked.
        /// </summary>
        private BridgeResponse HandleClearEnemies(string reqId)
        {
            int cleared = _aiManager.ClearAllEnemies();
            return BridgeResponse.Ok(reqId, new { cleared_count = cleared });
        }

        private BridgeResponse HandleClearKillers(string reqId)
        {
            int cleared = _aiManager.ClearAllKillers();
            return BridgeResponse.Ok(reqId, new { cleared_count = cleared });
        }

        /// <summary>
        /// A key that is absent becomes null rather than false, and the response echoes null for
        /// it, so a client can tell "not sent" apart from false.
        /// </summary>
        private BridgeResponse HandleSetAiFlags(BridgeRequest req)
        {
            bool? enemyIgnoresPlayer = req.payload.ContainsKey("enemy_ignores_player") ? req.GetPayloadValue<bool>("enemy_ignores_player", false) : (bool?)null;
            bool? killerIgnoresPlayer = req.payload.ContainsKey("killer_ignores_player") ? req.GetPayloadValue<bool>("killer_ignores_player", false) : (bool?)null;

            var runningNibs = NibReflectionHelper.GetRunningNibScripts();
            GTA.Script host = (runningNibs.Count > 0) ? runningNibs[0] : null;

            // success comes from the manager's result and is returned inside an Ok response; a
            // false result does not turn the response into a Fail.
            bool success = _aiManager.SetAiFlags(host, enemyIgnoresPlayer, killerIgnoresPlayer);

            return BridgeResponse.Ok(req.id, new {
                success = success,
                enemy_ignores_player = enemyIgnoresPlayer,
                killer_ignores_player = killerIgnoresPlayer
            });
        }

        /// <summary>
        /// Lists every catalog entry whether or not its mod is running; use get_status to see which
        /// assemblies are loaded.
        /// </summary>
        private BridgeResponse HandleListMods(string reqId)
        {
            var modsList = new List<object>();
            foreach (var def in NibModCatalog.GetAll())
            {
                modsList.Add(new {
                    id = def.ModId,
                    name = def.DisplayName,
                    assembly_name = def.AssemblyName,
                    has_suits_feature = def.HasSuits,
                    has_ai_enemies_feature = def.HasAiEnemies
                });
            }

            return BridgeResponse.Ok(reqId, new { mods = modsList });
        }
    }
}

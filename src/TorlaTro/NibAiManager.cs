/*
 * Spawns peds in front of the player character with native calls, keeps their handles in three
 * lists by role, and hands each new ped to another script's AI manager, which it finds by
 * reflection. Each Spawn method creates the ped through CreatePedNearPlayer, records its handle,
 * and registers it with role number 1, 2 or 3. It then either gives the ped a combat task against
 * the player or adds it to the player's group. CreatePedNearPlayer yields the script while the
 * model loads, so spawning has to run inside a script's execution. SetAiFlags writes two named
 * flags on the same manager by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TorlaTro
{
    public class NibAiManager
    {
        /// <summary>
        /// Raw native handles, one list per role. Entries leave only through the Clear methods or
        /// CleanDeadHandles, so the counts below can include dead or deleted peds until a cleanup
        /// runs.
        /// </summary>
        private readonly List<int> _spawnedEnemyHandles = new List<int>();
        private readonly List<int> _spawnedKillerHandles = new List<int>();
        private readonly List<int> _spawnedAllyHandles = new List<int>();

        public int EnemiesCount => _spawnedEnemyHandles.Count;
        public int KillersCount => _spawnedKillerHandles.Count;
        public int AlliesCount => _spawnedAllyHandles.Count;

        /// <summary>
        /// Returns null and records nothing if the model does not load within two seconds or ped
        /// creation fails. Otherwise the ped stands 15 units ahead by default.
        /// </summary>
        public Ped SpawnEnemy(Script modScript, string modelName, string weaponName = "WEAPON_PISTOL", int health = 200, int armor = 50, float distForward = 15f)
        {
            Ped p = CreatePedNearPlayer(modelName, distForward, weaponName, health, armor);
            if (p == null) return null;
            _spawnedEnemyHandles.Add(p.Handle);
            RegisterPedIntoModAi(modScript, p, 1); // role 1 = enemy
            // The combat task is given after registration and targets the player character at
            // once.
            Function.Call(Hash.TASK_COMBAT_PED, p.Handle, Game.Player.Character.Handle, 0, 16);
            return p;
        }

        /// <summary>
        /// Differs from SpawnEnemy in its stronger defaults and 25-unit spawn distance, and in
        /// setting combat ability and attribute values before the same combat task.
        /// </summary>
        public Ped SpawnKiller(Script modScript, string modelName, string weaponName = "WEAPON_CARBINERIFLE", int health = 500, int armor = 100, float distForward = 25f)
        {
            Ped p = CreatePedNearPlayer(modelName, distForward, weaponName, health, armor);
            if (p == null) return null;
            _spawnedKillerHandles.Add(p.Handle);
            RegisterPedIntoModAi(modScript, p, 2); // role 2 = killer
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, p.Handle, 2);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, 5, true);
            Function.Call(Hash.TASK_COMBAT_PED, p.Handle, Game.Player.Character.Handle, 0, 16);
            return p;
        }

        /// <summary>
        /// Spawns 3 units ahead and, instead of getting a combat task, joins the player's group.
        /// </summary>
        public Ped SpawnAlly(Script modScript, string modelName, string weaponName = "WEAPON_PISTOL", int health = 300, int armor = 100, float distForward = 3f)
        {
            Ped p = CreatePedNearPlayer(modelName, distForward, weaponName, health, armor);
            if (p == null) return null;
            _spawnedAllyHandles.Add(p.Handle);
            RegisterPedIntoModAi(modScript, p, 3); // role 3 = ally
            Ped player = Game.Player.Character;
            int playerGroup = Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle);
            Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, p.Handle, playerGroup);
            return p;
        }

        /// <summary>
        /// Deletes each tracked enemy that still exists and counts only those. It then empties the
        /// list anyway, so handles of peds that are already gone are dropped too. Example: three
        /// handles, one already despawned, returns 2 and leaves the list empty.
        /// </summary>
        public int ClearAllEnemies()
        {
            int count = 0;
            for (int i = _spawnedEnemyHandles.Count - 1; i >= 0; i--)
            {
                int h = _spawnedEnemyHandles[i];
                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h))
                {
                    Function.Call(Hash.DELETE_PED, h);
                    count++;
                }
            }
            _spawnedEnemyHandles.Clear();
            return count;
        }

        /// <summary>
        /// Same procedure as ClearAllEnemies, applied to the killer list.
        /// </summary>
        public int ClearAllKillers()
        {
            int count = 0;
            for (int i = _spawnedKillerHandles.Count - 1; i >= 0; i--)
            {
                int h = _spawnedKillerHandles[i];
                if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h))
                {
                    Function.Call(Hash.DELETE_PED, h);
                    count++;
                }
            }
            _spawnedKillerHandles.Clear();
            return count;
        }

        /// <summary>
        /// A null argument leaves that flag untouched. The result is true only if at least one
        /// write succeeded. Example: (true, null) writes bEnemyIgnoresPlayer alone.
        /// </summary>
        public bool SetAiFlags(Script modScript, bool? enemyIgnoresPlayer, bool? killerIgnoresPlayer)
        {
            if (modScript == null) return false;
            Type aiMgrType;
            object aiMgr = NibReflectionHelper.FindAiManager(modScript, out aiMgrType);
            if (aiMgr == null && aiMgrType == null) return false;
            // If the lookup returns only a type, the write pairs modScript with that type. A
            // static member ignores the target object, so that case still works for statics.
            object target = aiMgr ?? modScript;
            Type t = aiMgrType ?? modScript.GetType();
            bool anyChanged = false;
            if (enemyIgnoresPlayer.HasValue) anyChanged |= SetPropertyOrField(target, t, "bEnemyIgnoresPlayer", enemyIgnoresPlayer.Value);
            if (killerIgnoresPlayer.HasValue) anyChanged |= SetPropertyOrField(target, t, "bKillerIgnoresPlayer", killerIgnoresPlayer.Value);
            return anyChanged;
        }

        public void CleanDeadHandles()
        {
            CleanHandleList(_spawnedEnemyHandles);
            CleanHandleList(_spawnedKillerHandles);
            CleanHandleList(_spawnedAllyHandles);
        }

        private void CleanHandleList(List<int> handles)
        {
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet. IS_ENTITY_DEAD is only queried for handles that still exist.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                int h = handles[i];
                bool exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h);
                bool isDead = !exists || Function.Call<bool>(Hash.IS_ENTITY_DEAD, h);
                if (isDead) handles.RemoveAt(i);
            }
        }

        private Ped CreatePedNearPlayer(string modelName, float distance, string weaponName, int health, int armor)
        {
            Ped player = Game.Player.Character;
            // Takes a point straight ahead of the player and snaps its height to the ground.
            // Example: player at (0,0,z) facing +Y with distance 15 gives (0,15,ground height).
            Vector3 spawnPos = player.Position + (player.ForwardVector * distance);
            spawnPos.Z = World.GetGroundHeight(spawnPos);

            int modelHash = Function.Call<int>(Hash.GET_HASH_KEY, modelName);
            Function.Call(Hash.REQUEST_MODEL, modelHash);

            // Waits at most two seconds of wall-clock time and yields each pass so the game keeps
            // running while the model streams in. The check after the loop catches a deadline that
            // ran out.
            DateTime end = DateTime.Now.AddSeconds(2);
            while (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash) && DateTime.Now < end)
            {
                Script.Yield();
            }

            if (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash)) return null;

            // Adds 180 degrees to the player's heading so the new ped faces back toward the
            // player.
            int handle = Function.Call<int>(Hash.CREATE_PED, 26, modelHash,
                spawnPos.X, spawnPos.Y, spawnPos.Z, player.Heading + 180f, true, true);

            // Releases the model request once creation has been attempted, whether it succeeded or
            // not.
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, modelHash);

            // A handle of 0 or a missing entity counts as failed creation, and the caller gets
            // null.
            if (handle == 0 || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle)) return null;

            // Sets max health and current health to the same value, so the ped starts at full
            // health.
            Function.Call(Hash.SET_ENTITY_MAX_HEALTH, handle, health);
            Function.Call(Hash.SET_ENTITY_HEALTH, handle, health);
            Function.Call(Hash.SET_PED_ARMOUR, handle, armor);

            // A null or empty weapon name leaves the ped unarmed. Otherwise it gets 999 rounds and
            // the weapon is equipped.
            if (!string.IsNullOrEmpty(weaponName))
            {
                int wHash = Function.Call<int>(Hash.GET_HASH_KEY, weaponName);
                Function.Call(Hash.GIVE_WEAPON_TO_PED, handle, wHash, 999, true, true);
            }
            return new Ped(handle);
        }

        // Registers a ped into the mod's AI manager and its target lists.
        private void RegisterPedIntoModAi(Script modScript, Ped ped, int role)
        {
            // Null inputs are ignored. Any exception from reflection or invocation is swallowed by
            // the empty catch, so a failed registration is silent.
            if (modScript == null || ped == null) return;
            try
            {
                Type aiMgrType;
                object aiMgr = NibReflectionHelper.FindAiManager(modScript, out aiMgrType);
                if (aiMgr == null) return;
                Type mgrType = aiMgr.GetType();

                // 1. Try the single-ped registration methods, one per role.
                MethodInfo[] methods = mgrType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Collects every method that takes exactly one Ped, in the order reflection
                // returns them. The role then picks index role-1; for example, role 2 uses the
                // second such method.
                List<MethodInfo> pedRegMethods = new List<MethodInfo>();
                foreach (var m in methods)
                {
                    var pars = m.GetParameters();
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(Ped))
                        pedRegMethods.Add(m);
                }
                
                // With fewer than three such methods, or a role outside the list, registration
                // falls through to the field route below.
                if (pedRegMethods.Count >= 3)
                {
                    int idx = role - 1;
                    if (idx >= 0 && idx < pedRegMethods.Count)
                    {
                        // Returns right after invoking, so the handle is not also pushed into a
                        // list field.
                        pedRegMethods[idx].Invoke(aiMgr, new object[] { ped });
                        return;
                    }
                }

                // 2. Fallback: force the handle directly into the target list fields
                FieldInfo[] allFields = mgrType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Every List<int> field becomes a candidate, again chosen by index role-1.
                List<FieldInfo> listFields = new List<FieldInfo>();
                foreach (var f in allFields)
                    if (f.FieldType == typeof(List<int>)) listFields.Add(f);
                
                if (listFields.Count >= 3)
                {
                    int idx = role - 1;
                    List<int> targetList = listFields[idx].GetValue(aiMgr) as List<int>;
                    // The Contains check keeps a handle from being added twice if registration is
                    // repeated.
                    if (targetList != null && !targetList.Contains(ped.Handle))
                        targetList.Add(ped.Handle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers a writable property and falls back to a field of the same name. The value is
        /// converted to the member's type with Convert.ChangeType. A missing member or any
        /// exception, such as a failed conversion or a mismatched target, returns false.
        /// </summary>
        private bool SetPropertyOrField(object target, Type type, string name, object value)
        {
            try
            {
                PropertyInfo prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(target, Convert.ChangeType(value, prop.PropertyType), null);
                    return true;
                }
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (field != null)
                {
                    field.SetValue(target, Convert.ChangeType(value, field.FieldType));
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}

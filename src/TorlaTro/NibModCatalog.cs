/*
 * Keeps a static registry of known mod definitions and looks them up case-insensitively by mod id,
 * assembly name or display name. The static constructor registers each definition under two keys,
 * its ModId and its AssemblyName. Because of this, GetAll removes duplicates before returning.
 * ActiveModStatus is a separate data holder for the current mod, the player state and the counts
 * of NPCs in each role. Its list of loaded assembly names starts out empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace TorlaTro
{
    /// <summary>
    /// Describes one mod: its id, display name, assembly name, files folder, suits subfolder, and
    /// whether it has suits and AI enemies.
    /// </summary>
    public class NibModDefinition
    {
        public string ModId { get; set; }
        public string DisplayName { get; set; }
        public string AssemblyName { get; set; }
        public string FilesFolder { get; set; }
        public string SuitsSubfolder { get; set; }
        public bool HasSuits { get; set; }
        public bool HasAiEnemies { get; set; }

        public NibModDefinition(string modId, string displayName, string assemblyName, string filesFolder = null, string suitsSubfolder = "Suits", bool hasSuits = true, bool hasAiEnemies = true)
        {
            ModId = modId;
            DisplayName = displayName;
            AssemblyName = assemblyName;
            // A null folder falls back to the display name plus " Files", so "Hulk" would become
            // "Hulk Files". Every registration below passes a folder explicitly.
            FilesFolder = filesFolder ?? (displayName + " Files");
            SuitsSubfolder = suitsSubfolder;
            HasSuits = hasSuits;
            HasAiEnemies = hasAiEnemies;
        }
    }

    public static class NibModCatalog
    {
        /// <summary>
        /// Keys compare without regard to case, and each definition is stored under two keys.
        /// </summary>
        private static readonly Dictionary<string, NibModDefinition> Catalog = new Dictionary<string, NibModDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registration order matters, because a later Register writes over any key already
        /// present. Where the id and the assembly name differ only in case, such as "batman" and
        /// "Batman", both writes go to the same key.
        /// </summary>
        static NibModCatalog()
        {
            Register(new NibModDefinition("batman", "Batman", "Batman", "Batman Files", "Suits", true, true));
            Register(new NibModDefinition("superman_v2", "Superman V2", "Superman V2", "Superman V2 Files", "Suits", true, true));
            Register(new NibModDefinition("ironman_endgame", "Ironman Endgame", "IronmanV3EG", "Ironman Files", "Suits", true, true));
            Register(new NibModDefinition("the_flash", "The Flash", "TFlash", "The Flash FIles", "Suits", true, true));
            Register(new NibModDefinition("hulk", "Hulk", "HULKv3", "Hulk Files", "Suits", true, true));
            Register(new NibModDefinition("spiderman", "Spider-Man", "SpiderMan", "Spider-Man Files", "Suits", true, true));
            Register(new NibModDefinition("green_goblin", "Green Goblin", "GreenGoblin", "Green Goblin Files", "Suits", true, true));
            Register(new NibModDefinition("magneto", "Magneto", "Magneto", "Magneto Files", "Suits", true, true));
            Register(new NibModDefinition("ghost_rider", "Ghost Rider", "GhostRider", "Ghost Rider Files", "Suits", true, true));
            Register(new NibModDefinition("thanos_endgame", "Thanos Endgame", "Thanos", "Thanos Files", "Suits", true, true));
            Register(new NibModDefinition("thor", "Thor", "Thor", "Thor Files", "Suits", true, true));
            Register(new NibModDefinition("god_of_war", "God of War", "GodOfWar", "God of War Files", "Suits", true, true));
            // The entries that pass false for hasSuits are godzilla, king_kong, watchdogs_hacks,
            // maneater and zombies. Every entry passes true for hasAiEnemies.
            Register(new NibModDefinition("godzilla", "Godzilla", "Godzilla", "Godzilla Files", "Suits", false, true));
            Register(new NibModDefinition("king_kong", "King Kong", "KingKong", "King Kong Files", "Suits", false, true));
            Register(new NibModDefinition("dragonball_z", "Dragon Ball Z", "DragonBallZ", "Dragon Ball Z Files", "Suits", true, true));
            Register(new NibModDefinition("crysis_nanosuit", "Crysis Nanosuit", "CrysisNanosuit", "Crysis Nanosuit Files", "Suits", true, true));
            Register(new NibModDefinition("predator", "Predator", "Predator", "Predator Files", "Suits", true, true));
            Register(new NibModDefinition("peacemaker", "Peacemaker", "Peacemaker", "Peacemaker Files", "Suits", true, true));
            Register(new NibModDefinition("venom", "Venom", "Venom", "Venom Files", "Suits", true, true));
            Register(new NibModDefinition("chainsaw_man", "Chainsaw Man", "ChainsawMan", "Chainsaw Man Files", "Suits", true, true));
            Register(new NibModDefinition("quantum_break", "Quantum Break", "QuantumBreak", "Quantum Break Files", "Suits", true, true));
            Register(new NibModDefinition("watchdogs_hacks", "Watch Dogs Hacks", "WatchDogs", "Watch Dogs Files", "Suits", false, true));
            Register(new NibModDefinition("just_cause_3", "Just Cause 3", "JustCause3", "Just Cause 3 Files", "Suits", true, true));
            Register(new NibModDefinition("maneater", "Maneater", "Maneater", "Maneater Files", "Suits", false, true));
            Register(new NibModDefinition("vampire", "Vampire", "Vampire", "Vampire Files", "Suits", true, true));
            Register(new NibModDefinition("zombies", "Zombies", "Zombies", "Zombies Files", "Suits", false, true));
        }

        private static void Register(NibModDefinition def)
        {
            Catalog[def.ModId] = def;
            Catalog[def.AssemblyName] = def; // Allow lookup by assembly name as well
        }

        /// <summary>
        /// Null or empty input returns null. A direct key hit covers ids and assembly names. The
        /// scan that follows adds matches by display name, so Find("spider-man") returns the
        /// spiderman definition. The scan is linear, and it sees each definition twice.
        /// </summary>
        public static NibModDefinition Find(string idOrName)
        {
            if (string.IsNullOrEmpty(idOrName)) return null;
            NibModDefinition found;
            if (Catalog.TryGetValue(idOrName, out found)) return found;

            foreach (var kvp in Catalog)
            {
                if (kvp.Value.DisplayName.Equals(idOrName, StringComparison.OrdinalIgnoreCase) || 
                    kvp.Value.AssemblyName.Equals(idOrName, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// NibModDefinition does not override equality, so the set removes duplicates by reference.
        /// The result holds each of the 26 registered definitions once, in no guaranteed order.
        /// </summary>
        public static IEnumerable<NibModDefinition> GetAll()
        {
            var set = new HashSet<NibModDefinition>();
            foreach (var def in Catalog.Values)
            {
                set.Add(def);
            }
            return set;
        }
    }

    /// <summary>
    /// Data holder for the active mod, the current suit, the player's health, armor and model, and
    /// the counts of enemies, killers and allies.
    /// </summary>
    public class ActiveModStatus
    {
        public bool is_mod_active { get; set; }
        public string active_mod_id { get; set; }
        public string active_mod_name { get; set; }
        public string current_suit_name { get; set; }
        public int enemies_count { get; set; }
        public int killers_count { get; set; }
        public int allies_count { get; set; }
        public bool enemy_ignores_player { get; set; }
        public bool killer_ignores_player { get; set; }
        public int player_health { get; set; }
        public int player_armor { get; set; }
        public string player_model { get; set; }
        public List<string> loaded_nib_assemblies { get; set; }

        public ActiveModStatus()
        {
            // Starts the list empty so that callers can add names without a null check.
            loaded_nib_assemblies = new List<string>();
        }
    }
}

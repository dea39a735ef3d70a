using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace TorlaTro
{
    /// <summary>
    /// Skill-tree presentation: rows whose id marks them as a skill are tagged
    /// with their slot and folded under the tree:
    ///
    ///   Kỹ năng → <slot> → <skill>
    /// </summary>
    internal static class NibSkillTree
    {
        internal const string Root = "Kỹ năng";
        internal const string PowerSlot = "Sức mạnh";

        internal static bool IsSkill(string id)
        {
            return id != null && (id.StartsWith("wheel:", StringComparison.Ordinal)
                || id.StartsWith("wskill:", StringComparison.Ordinal)
                || id.StartsWith("wpower:", StringComparison.Ordinal)
                || id == "skill:special");
        }

        /// <summary>
        /// Labels skill rows with their slot and normalizes display paths to
        /// Root/Slot.
        /// </summary>
        internal static void Annotate(List<object> rows)
        {
            if (rows == null)
                return;
            foreach (object o in rows)
            {
                Dictionary<string, object> e = o as Dictionary<string, object>;
                if (e == null)
                    continue;
                string id = e.ContainsKey("id") ? e["id"] as string : null;
                if (!IsSkill(id))
                    continue;
                string[] path = e.ContainsKey("path") ? e["path"] as string[] : null;
                // Special rows only get the root as their slot; their path and selection are left
                // as they are.
                if (id == "skill:special")
                {
                    e["slot"] = Root;
                    continue;
                }

                // A row is selected only when its value is known and true.
                bool known = e.ContainsKey("valueKnown") && e["valueKnown"] is bool && (bool)e["valueKnown"];
                // Non-bool values count as false, and the key is always overwritten, even if a
                // value was already set.
                e["selected"] = known && e.ContainsKey("value") && (e["value"] is bool) && (bool)e["value"];

                // The slot is the second path segment: {"Kỹ năng", "X"} gives "X", while a
                // one-segment path gives no slot.
                string slot = (path != null && path.Length > 1) ? path[1] : null;
                // Power rows with a longer path keep their own second segment; only rootless or
                // root-only ones are folded under PowerSlot.
                if (id.StartsWith("wpower:", StringComparison.Ordinal)
                    && (path == null || path.Length == 1))
                {
                    slot = PowerSlot;
                    e["path"] = new string[] { Root, slot };
                }
                // Only wheel rows get skillPath, and only when a slot is known.
                if (id.StartsWith("wheel:", StringComparison.Ordinal) && slot != null)
                    e["skillPath"] = new string[] { Root, slot };
                if (slot != null)
                    e["slot"] = slot;
            }
        }
    }
}

/*
 * Rejects a ped model unless it is in the CD image, valid and a ped, throwing MODEL_NOT_AVAILABLE.
 * A null or empty name falls back to the player character's current model.
 */
using System;
using GTA;

namespace TorlaTro
{
    static internal class LegacyModelGuard
    {
        internal static void Validate(string name)
        {
            Validate(string.IsNullOrEmpty(name) ? Game.Player.Character.Model : new Model(name));
        }
        internal static void Validate(Model model)
        {
            if (!model.IsInCdImage || !model.IsValid || !model.IsPed)
                throw new System.InvalidOperationException("MODEL_NOT_AVAILABLE");
        }
        internal static int CurrentHash() { return Game.Player.Character.Model.Hash; }
    }
}

namespace TorlaTro
{
    internal static partial class NibConfigBindings
    {
        internal static readonly Profile Enhanced_nib_thor = new Profile(
            "Enhanced_nib_thor",
            "A_Nibs_Menu_Configurations|Enhanced_nib_thor",
            "NIBSHookHelpers.WriteString(ownerID, \"Enhanced_nib_thor\", configName)");

        internal static readonly Profile Enhanced_nib_ironman_endgame = new Profile(
            "Enhanced_nib_ironman_endgame",
            "A_Nibs_Menu_Configurations|Enhanced_nib_ironman_endgame",
            "NIBSHookHelpers.WriteString(ownerID, \"Enhanced_nib_ironman_endgame\", configName)");

        internal static readonly Profile[] Reviewed = new Profile[]
        {
            Enhanced_nib_thor,
            Enhanced_nib_ironman_endgame
        };

        internal static Profile Find(string modId)
        {
            return EnhancedMenuProfiles.Config(modId);
        }
    }
}

namespace TorlaTro
{
    internal static partial class NibConfigBindings
    {
        /// <summary>
        /// A profile whose configs array is empty makes Resolve walk no schemas, so this mod gets
        /// no option rows from the catalog.
        /// </summary>
        internal static readonly Profile Enhanced_nib_thor = new Profile {
            modId = EnhancedMenuProfiles.ThorModId, hash = EnhancedMenuProfiles.ThorHash,
            scriptType = "́̎.́̍", configs = new Config[0] };

        internal static readonly Profile Enhanced_nib_ironman_endgame = new Profile {
            modId = EnhancedMenuProfiles.IronmanModId, hash = EnhancedMenuProfiles.IronmanHash,
            scriptType = "́̎.́̍", configs = new Config[0] };

        internal static readonly Profile[] Reviewed = new Profile[]
        {
            Enhanced_nib_thor,
            Enhanced_nib_ironman_endgame
        };

        /// <summary>
        /// A null result means no catalog profile, which Resolve and Supports treat as unsupported
        /// rather than as a schema error.
        /// </summary>
        internal static Profile Find(string modId)
        {
            return EnhancedMenuProfiles.Config(modId);
        }
    }
}

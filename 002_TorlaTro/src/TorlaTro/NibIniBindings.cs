using System.Web.Script.Serialization;

namespace TorlaTro {
    internal static partial class NibIniBindings {
        internal static readonly Profile Enhanced_nib_ironman_endgame;
        internal static readonly Profile Enhanced_nib_hulk;
        internal static readonly Profile[] Reviewed;
        internal static Profile Find(string modId) { return EnhancedMenuProfiles.Ini(modId); }
    }
}

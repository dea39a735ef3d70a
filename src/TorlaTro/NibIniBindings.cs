/*
 * Declares read-only Profile slots and a lookup that passes a mod id to EnhancedMenuProfiles.Ini;
 * each Profile ties a mod id, hash and script type to Entry records holding field names, read and
 * write strings, an embedded-path flag, and Decoders for a section and a key.
 */
using System.Web.Script.Serialization;

namespace TorlaTro {
    internal static partial class NibIniBindings {
        internal static readonly Profile Enhanced_nib_ironman_endgame;
        internal static readonly Profile Enhanced_nib_hulk;
        internal static readonly Profile[] Reviewed;
        /// <summary>
        /// The lookup is delegated whole, with no caching or argument checks here.
        /// </summary>
        internal static Profile Find(string modId) { return EnhancedMenuProfiles.Ini(modId); }

        internal sealed class Entry {
            public string field;
            public string iniField;
            public string iniType;
            public string iniPathField;
            public string read;
            public string write;
            public bool embeddedPath;
            public NibConfigBindings.Decoder section;
            public NibConfigBindings.Decoder key;
        }

        internal sealed class Profile {
            public string modId;
            public string hash;
            public string scriptType;
            public Entry[] entries;
        }
    }
}

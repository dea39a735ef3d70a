/*
 * Declares plain data holders with no behavior of their own: a Profile holds an array of Config,
 * each Config holds Entry items, a Range, several Decoder references and a NibConfigPersistence
 * schema, and each Entry refers to up to three Decoder instances. All fields are public and
 * mutable, so readers must handle whatever values were assigned.
 */
using System;

namespace TorlaTro {
    internal static partial class NibConfigBindings {
        /// <summary>
        /// Nothing here checks these fields, so an unset instance has null strings and a mask of 0.
        /// </summary>
        internal sealed class Decoder {
            public string decoderType;
            public string decoderField;
            public string constantsType;
            public string constantsField;
            public string maskField;
            public int mask;
        }

        /// <summary>
        /// The values in min, max and step are kept as strings and are not parsed or compared here,
        /// so this type does not enforce their format.
        /// </summary>
        internal sealed class Range {
            public string[] flags;
            public string step;
            public string min;
            public string max;
        }

        /// <summary>
        /// The readOnly field starts false, and key, label and section start null unless assigned.
        /// </summary>
        internal sealed class Entry {
            public string field;
            public string fieldType;
            public string kind;
            public string registrationType;
            public string registrationToken;
            public bool readOnly;
            public Decoder key;
            public Decoder label;
            public Decoder section;
        }

        /// <summary>
        /// Every string, array and reference here defaults to null, including entries and the five
        /// path arrays, so consumers must treat each one as possibly absent.
        /// </summary>
        internal sealed class Config {
            public string configField;
            public string configType;
            public string get;
            public string set;
            public string valueField;
            public string itemField;
            public string itemType;
            public string entryType;
            public string ownerType;
            public string configOwnerType;
            public string backReference;
            public string reload;
            public string reloadType;
            public string reloadToken;
            public string vectorSet;
            public string vectorValueField;
            public string ownerCollection;
            public string elementType;
            public string elementBackReference;
            public string sectionField;
            public string sectionIndexField;
            public string sectionType;
            public string[] ownerPath;
            public string[] configOwnerPath;
            public string[] reloadPath;
            public string[] elementOwnerPath;
            public string[] sectionPath;
            public Decoder sectionSeparator;
            public Decoder vectorSeparator0;
            public Decoder vectorSeparator1;
            public Range range;
            public Entry[] entries;
            public NibConfigPersistence.Schema persistence;
        }

        /// <summary>
        /// The configs array may be null or empty, and no count is enforced.
        /// </summary>
        internal sealed class Profile {
            public string modId;
            public string hash;
            public string scriptType;
            public Config[] configs;
        }
    }
}

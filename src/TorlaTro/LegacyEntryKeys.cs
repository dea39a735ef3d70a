/*
 * Turns key-binding entries in two listed legacy mods' config menus into "keybind" controls and
 * writes new keys back through each entry's own save and load methods via reflection. Map accepts
 * only entries of the expected type whose kind enum value is named "keyVar", and builds ids from
 * the menu item id and the entry's identity hash. Invoke re-runs InspectDetailed to find the
 * single entry with a matching id, saves the new Keys value, confirms it on disk and after reload,
 * and on failure restores and re-saves the previous key before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TorlaTro {
    internal static class LegacyEntryKeys {
        /// <summary>
        /// Per-mod member names looked up by reflection; Type is compared with the entry's full
        /// type name.
        /// </summary>
        internal sealed class Binding {
            internal string Mod, Root, Type, Value, Kind, Key, Section, Owner, Config, Save, Load, Path, Raw;
        }
        internal static readonly Binding[] Reviewed=new[] { new Binding { Mod="nib_coffin_dance", Root="̃̎", Type="́̐̃.́̐̂+̃̎̇+̃̔̉", Value="̃̔̏", Kind="̃̔̑", Key="̃̔̓", Section="̃̔̒", Owner="̃̔̌", Config="̗̃̎", Save="̃̔̋", Load="̃̔̊", Path="́̆̉", Raw="́̆̄" }, new Binding { Mod="nib_simple_meter", Root="̃̈", Type="́̎̋.́̎̊+̖̃̊+̃̐̅", Value="̃̐̋", Kind="̃̐̍", Key="̃̐̏", Section="̃̐̎", Owner="̃̐̈", Config="̃̋̍", Save="̃̐̇", Load="̃̐̆", Path="́̄̑", Raw="́̄̌" } };
        private const BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static;
        private static Binding For(string mod) {
            foreach(var item in Reviewed) if(item.Mod==mod) return item;
            return null;
        }
        private static FieldInfo Field(object owner, string name) {
            var field=owner.GetType().GetField(name, Flags);
            if(field==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return field;
        }
        private static object Read(object owner, string name) {
            return Field(owner, name).GetValue(owner);
        }
        private static object Call(object owner, string name, Type[] types, object[] args) {
            var method=owner.GetType().GetMethod(name, Flags, null, types, null);
            if(method==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return method.Invoke(owner, args);
        }
        /// <summary>
        /// Drops the first five characters of item.Id and appends the identity hash in lowercase
        /// hex, e.g. hash 255 gives a ":ff" suffix; ids stay valid only while the same entry object
        /// exists.
        /// </summary>
        private static string Id(LegacyMenuSchema.ItemContext item, object entry) {
            return "entrykey:"+item.Id.Substring(5)+":"+RuntimeHelpers.GetHashCode(entry).ToString("x");
        }
        internal static List<Dictionary<string, object>> Map(object script, string mod, LegacyMenuSchema schema, LegacyMenuSchema.ItemContext item) {
            var binding=For(mod);
            if(binding==null || item.Root!="config:"+binding.Root) return null;
            object entry=schema.Profile(item);
            if(entry==null || entry.GetType().FullName!=binding.Type) return null;
            object kind=Read(entry, binding.Kind);
            if(!kind.GetType().IsEnum || Enum.GetName(kind.GetType(), kind)!="keyVar") return null;
            // The entry's owner must be the very object in the script's root field, and its key
            // must equal the item key.
            if(Read(entry, binding.Owner)!=Read(script, binding.Root) || !Equals(Read(entry, binding.Key), item.Key)) throw new InvalidOperationException("LEGACY_SCHEMA");
            var key=(Keys)Convert.ToInt32(Read(entry, binding.Value));
            // Combined values such as Shift|A have no single enum name, so GetName returns null
            // and mapping fails.
            string name=Enum.GetName(typeof(Keys), key);
            if(name==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", Id(item, entry) }, { "label", item.Label }, { "path", item.Path }, { "kind", "keybind" }, { "enabled", true }, { "readOnly", false }, { "valueKnown", true }, { "value", name }, { "applyMode", "live" } } };
        }
        internal static bool Recognizes(string id) {
            return id!=null && id.StartsWith("entrykey:", StringComparison.Ordinal);
        }
        /// <summary>
        /// Writes the field, calls the entry's save method, parses the raw ini text ignoring case,
        /// then reloads and requires the field to hold the target.
        /// </summary>
        private static void Save(object manager, object entry, Binding binding, Keys target) {
            object config=Read(manager, binding.Config);
            LegacyMappedOptions.RequireIniPath(config, binding.Path);
            Field(entry, binding.Value).SetValue(entry, target);
            Call(entry, binding.Save, Type.EmptyTypes, null);
            Keys disk;
            if(!Enum.TryParse<Keys>(Call(config, binding.Raw, new[] { typeof(string), typeof(string), typeof(string) }, new object[] { Read(entry, binding.Key), Read(entry, binding.Section), "__LANLEFEN_ABSENT__" }) as string, true, out disk) || disk!=target) throw new InvalidOperationException("RESULT_UNVERIFIED");
            Call(entry, binding.Load, Type.EmptyTypes, null);
            if(Convert.ToInt32(Read(entry, binding.Value))!=(int)target) throw new InvalidOperationException("RESULT_UNVERIFIED");
        }
        internal static void Invoke(object script, string mod, LegacyMenuSchema schema, string id, object value) {
            string text=value as string;
            Keys key;
            // Case-sensitive parsing plus IsDefined on the text rejects numeric strings like "65"
            // and lists like "A, Shift", which TryParse alone accepts.
            if(text==null || text.Length>64 || !Enum.TryParse<Keys>(text, false, out key) || !Enum.IsDefined(typeof(Keys), text)) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            object selected=null;
            LegacyMenuSchema.ItemContext context=null;
            // Rows pass through unchanged so inspection continues; two items producing the same id
            // count as a schema error.
            schema.InspectDetailed(script, delegate(LegacyMenuSchema.ItemContext item) {
                var rows=Map(script, mod, schema, item);
                if(rows!=null && (string)rows[0]["id"]==id) {
                    if(selected!=null) throw new InvalidOperationException("LEGACY_SCHEMA");
                    selected=schema.Profile(item);
                    context=item;
                }
                return rows;
            });
            if(selected==null) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            var binding=For(mod);
            object manager=Read(script, binding.Root);
            var previous=(Keys)Convert.ToInt32(Read(selected, binding.Value));
            // Choosing the current key writes nothing.
            if(previous==key) return;
            try {
                Save(manager, selected, binding, key);
                schema.UpdateValue(script, context.Key, key.ToString());
            }
            catch {
                // Restores the previous value in memory first, then tries to save it; any error
                // from that save is dropped so the original exception is rethrown.
                Field(selected, binding.Value).SetValue(selected, previous);
                try { Save(manager, selected, binding, previous); } catch { }
                throw;
            }
        }
    }
}

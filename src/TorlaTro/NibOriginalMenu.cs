/*
 * Lists and opens another script's menu through reflection. Each Binding record names field paths
 * to walk from the script, a handler method pinned by metadata token, and the exact type names it
 * expects to find. Controls builds one action row per binding, and a row is enabled only when
 * every reflective check passes; otherwise the error code is recorded as the row's reason. Invoke
 * repeats the same checks for one binding and calls the handler only when the menu is hidden. It
 * then confirms that the same menu instance is now visible. Failures are raised as
 * InvalidOperationException carrying NIB_* and other codes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using TorlaTro;

namespace TorlaTro
{
    internal static class NibOriginalMenu
    {
        /// <summary>
        /// The field paths list field names that are read one after another. ShowPreviousType,
        /// ToggleNoArgs and EventHandler choose which handler signature is expected.
        /// </summary>
        internal sealed class Binding
        {
            internal string Id; internal string Label; internal string HandlerType; internal string HandlerName;
            internal string MenuType; internal string ShowPreviousType;
            internal string[] HandlerPath; internal string[] KeyPath; internal string[] MenuPath; internal string[] VisiblePath;
            internal int HandlerToken; internal bool EventHandler; internal bool RequiresPower; internal bool ToggleNoArgs;
        }
        /// <summary>
        /// Matches public and non-public, instance and static members.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Each name is looked up as a field on the runtime type of the current object, and static
        /// fields are read with a null target. An empty path returns the starting object. A null
        /// partway along the path means NOT_READY, while a missing field means SCHEMA_CHANGED.
        /// Private fields declared in a base class are not found.
        /// </summary>
        private static object Follow(object owner, string[] path)
        {
            if (path == null) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            foreach (var name in path)
            {
                if (owner == null) throw new InvalidOperationException("NIB_MENU_NOT_READY");
                var field = owner.GetType().GetField(name, Flags);
                if (field == null) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
                owner = field.GetValue(field.IsStatic ? null : owner);
            }
            return owner;
        }

        /// <summary>
        /// The owner's type name must match exactly. The signatures checked are these: a single
        /// reference-type parameter named by ShowPreviousType; no parameters (ToggleNoArgs);
        /// (object, KeyEventArgs) (EventHandler); or (Keys). Each must also be an instance method
        /// returning void whose metadata token equals HandlerToken.
        /// </summary>
        private static MethodInfo Handler(object owner, Binding binding)
        {
            if (owner == null || owner.GetType().FullName != binding.HandlerType)
                throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            if (binding.ShowPreviousType != null)
            {
                foreach (var candidate in owner.GetType().GetMethods(Flags))
                {
                    var parameters = candidate.GetParameters();
                    if (candidate.Name == binding.HandlerName && candidate.MetadataToken == binding.HandlerToken &&
                        !candidate.IsStatic && candidate.ReturnType == typeof(void) && parameters.Length == 1 &&
                        parameters[0].ParameterType.FullName == binding.ShowPreviousType && !parameters[0].ParameterType.IsValueType)
                        return candidate;
                }
                throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            }
            // ToggleNoArgs is checked before EventHandler, so it takes precedence when both are
            // set.
            var types = binding.ToggleNoArgs ? Type.EmptyTypes : binding.EventHandler ? new[] { typeof(object), typeof(KeyEventArgs) } : new[] { typeof(Keys) };
            var method = owner.GetType().GetMethod(binding.HandlerName, Flags, null, types, null);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void) || method.MetadataToken != binding.HandlerToken) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            return method;
        }

        private static Keys Key(object script, Binding binding)
        {
            var raw = Follow(script, binding.KeyPath);
            if (!(raw is Keys)) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            var key = (Keys)raw;
            // The key code must be a defined, non-zero Keys value no higher than 254, and only the
            // Control, Shift and Alt modifier bits may be set besides it. For example, F5 with
            // Control passes, while Shift alone has no key code and is rejected.
            if ((key & Keys.KeyCode) == Keys.None || ((int)key & 0xFFFF) > 254 || !Enum.IsDefined(typeof(Keys), key & Keys.KeyCode) || (key & ~(Keys.KeyCode | Keys.Control | Keys.Shift | Keys.Alt)) != Keys.None)
                throw new InvalidOperationException("NIB_MENU_KEY_UNAVAILABLE");
            return key;
        }

        private static object Menu(object script, Binding binding)
        {
            // A null menu means the script has not built it yet; an object of a different type
            // means the layout has changed.
            var menu = Follow(script, binding.MenuPath);
            if (menu == null) throw new InvalidOperationException("NIB_MENU_NOT_READY");
            if (menu.GetType().FullName != binding.MenuType) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            return menu;
        }

        private static bool Visible(object menu, Binding binding)
        {
            var v = Follow(menu, binding.VisiblePath);
            if (!(v is bool)) throw new InvalidOperationException("NIB_MENU_SCHEMA_CHANGED");
            return (bool)v;
        }

        /// <summary>
        /// A null bindings array yields an empty list. The checks run in a fixed order: state
        /// known, powers active, handler, key, menu, visibility. The first one to fail supplies the
        /// reason. Exceptions other than InvalidOperationException are not caught here.
        /// </summary>
        internal static List<object> Controls(object script, Binding[] bindings, bool known, bool active)
        {
            var result = new List<object>();
            if (bindings == null) return result;
            foreach (var b in bindings)
            {
                var row = new Dictionary<string, object> { { "id", b.Id }, { "label", b.Label }, { "path", new[] { "Menu mod" } }, { "kind", "action" }, { "enabled", false }, { "valueKnown", false }, { "applyMode", "live" } };
                try
                {
                    if (!known) throw new InvalidOperationException("MODEL_STATE_UNKNOWN");
                    if (b.RequiresPower && !active) throw new InvalidOperationException("NIB_POWERS_NOT_ACTIVE");
                    Handler(Follow(script, b.HandlerPath), b);
                    // The key is appended when the handler takes a key or when a KeyPath is given,
                    // giving a label such as "Open (F5)".
                    if ((b.ShowPreviousType == null && !b.ToggleNoArgs) || b.KeyPath != null) row["label"] = b.Label + " (" + Key(script, b) + ")";
                    Visible(Menu(script, b), b);
                    row["enabled"] = true;
                }
                catch (InvalidOperationException ex) { row["reason"] = ex.Message; }
                result.Add(row);
            }
            return result;
        }

        internal static object Invoke(object script, Binding[] bindings, string id, bool known, bool active)
        {
            // The loop does not stop at the first match, so when ids repeat, the last matching
            // binding is used.
            Binding binding = null; if (bindings != null) foreach (var b in bindings) if (b.Id == id) binding = b;
            if (binding == null) throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            if (!known) throw new InvalidOperationException("MODEL_STATE_UNKNOWN");
            if (binding.RequiresPower && !active) throw new InvalidOperationException("NIB_POWERS_NOT_ACTIVE");
            var owner = Follow(script, binding.HandlerPath);
            var handler = Handler(owner, binding);
            // The key is read only when the handler takes one or a KeyPath is set; otherwise
            // Keys.None is used.
            var key = (binding.ShowPreviousType != null || binding.ToggleNoArgs) && binding.KeyPath == null ? Keys.None : Key(script, binding);
            var menu = Menu(script, binding);
            var wasVisible = Visible(menu, binding);
            // An already visible menu is left alone, because calling the handler again could
            // toggle it closed. The arguments follow the signature that Handler matched.
            if (!wasVisible) handler.Invoke(owner, binding.ToggleNoArgs ? new object[0] : (binding.ShowPreviousType != null ? new object[] { null } : binding.EventHandler ? new object[] { null, new KeyEventArgs(key) } : new object[] { key }));
            // The menu is fetched a second time, and the check requires the same instance as
            // before (compared by reference) and that it is now visible.
            if (menu != Menu(script, binding) || !Visible(menu, binding)) throw new InvalidOperationException("NIB_MENU_OPEN_UNVERIFIED");
            return new { ok = true, applied = true, alreadyOpen = wasVisible };
        }
    }
}

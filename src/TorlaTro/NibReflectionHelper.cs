/*
 * Finds the script host's running scripts through reflection and inspects the objects those
 * scripts hold. ResolveHost looks up the host's domain and script types by name in the loaded
 * assemblies and caches three property handles. GetHost, GetRunningScripts and
 * GetRunningNibScripts all go through that cache to walk the current domain's running-script list.
 * FindActivePowerController and FindAiManager read a script's instance fields and pick the first
 * object whose type fits a member-name test. Each public method returns null or an empty list on
 * failure rather than reporting why.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA;

namespace TorlaTro
{
    public static class NibReflectionHelper
    {
        /// <summary>
        /// These three handles are assigned together only after all three have been found in one
        /// assembly, so either all of them are set or none are.
        /// </summary>
        private static PropertyInfo _currentDomainProp;
        private static PropertyInfo _runningScriptsProp;
        private static PropertyInfo _scriptInstanceProp;

        /// <summary>
        /// Resolves the script host types BY NAME at runtime from the loaded
        /// assemblies instead of referencing them at compile time.
        /// </summary>
        private static bool ResolveHost()
        {
            // A failed lookup is never cached, so every call rescans the loaded assemblies until
            // the host types appear.
            if (_currentDomainProp != null && _runningScriptsProp != null && _scriptInstanceProp != null)
                return true;

            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type domainType = null;
                    // Any exception from querying an assembly is swallowed, and that assembly is
                    // skipped.
                    try { domainType = a.GetType("SHVDN.ScriptDomain", false); }
                    catch { }
                    if (domainType == null)
                        continue;

                    // CurrentDomain is read as a static property, while RunningScripts is read
                    // from the domain instance it returns.
                    PropertyInfo curDom = domainType.GetProperty("CurrentDomain",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    PropertyInfo runningScripts = domainType.GetProperty("RunningScripts",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    // The script type is looked up in the same assembly as the domain type, so the
                    // two can't come from different assemblies.
                    Type hostScriptType = a.GetType("SHVDN.Script", false);
                    PropertyInfo scriptInstanceProp = hostScriptType == null ? null
                        : hostScriptType.GetProperty("ScriptInstance",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    // If any of the three members is missing, the scan moves on to the next
                    // assembly instead of caching a partial result.
                    if (curDom != null && runningScripts != null && scriptInstanceProp != null)
                    {
                        _currentDomainProp = curDom;
                        _runningScriptsProp = runningScripts;
                        _scriptInstanceProp = scriptInstanceProp;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the host script that belongs to the given script
        /// instance (typed as object), or null if it cannot be found.
        /// </summary>
        public static object GetHost(object script)
        {
            if (script == null)
                return null;

            try
            {
                if (!ResolveHost())
                    return null;

                // The property is static, so the target object is null.
                object domain = _currentDomainProp.GetValue(null, null);
                if (domain == null)
                    return null;

                // Any value that does not implement IEnumerable is treated the same as a missing
                // list.
                IEnumerable hosts = _runningScriptsProp.GetValue(domain, null) as IEnumerable;
                if (hosts == null)
                    return null;

                foreach (object hostObj in hosts)
                {
                    if (hostObj == null)
                        continue;

                    object inst = _scriptInstanceProp.GetValue(hostObj, null);
                    // The object == operator compares references, so only the exact same instance
                    // matches, not an equal one.
                    if (inst == script)
                        return hostObj;
                }
            }
            catch { }

            return null;
        }

        public static List<GTA.Script> GetRunningScripts()
        {
            // The list is built fresh on each call; if an exception is thrown part-way through the
            // loop, the scripts added so far are still returned.
            List<GTA.Script> list = new List<GTA.Script>();

            try
            {
                if (!ResolveHost())
                    return list;

                object domain = _currentDomainProp.GetValue(null, null);
                if (domain == null)
                    return list;

                IEnumerable hosts = _runningScriptsProp.GetValue(domain, null) as IEnumerable;
                if (hosts == null)
                    return list;

                foreach (object hostObj in hosts)
                {
                    if (hostObj == null)
                        continue;

                    object inst = _scriptInstanceProp.GetValue(hostObj, null);
                    // Instances that are not GTA.Script are dropped without notice.
                    GTA.Script s = inst as GTA.Script;
                    if (s != null)
                        list.Add(s);
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Returns only the running scripts whose assembly name is known to the
        /// mod catalog, skipping the bridge and the script host themselves.
        /// </summary>
        public static List<GTA.Script> GetRunningNibScripts()
        {
            List<GTA.Script> all = GetRunningScripts();
            List<GTA.Script> list = new List<GTA.Script>();
            foreach (GTA.Script s in all)
            {
                if (s == null)
                    continue;
                // This is the assembly's simple name, without version or culture.
                string asmName = s.GetType().Assembly.GetName().Name;
                // These three assemblies are excluded case-insensitively, even if the catalog
                // lists them.
                if (asmName.Equals("TorlaTro", StringComparison.OrdinalIgnoreCase)
                    || asmName.Equals("NIBSHDotNet", StringComparison.OrdinalIgnoreCase)
                    || asmName.Equals("ScriptHookVDotNet", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A script is kept only when the catalog lookup on its assembly name returns
                // non-null.
                if (NibModCatalog.Find(asmName) == null)
                    continue;
                list.Add(s);
            }
            return list;
        }

        public static object FindActivePowerController(GTA.Script script, out MethodInfo removeMethod)
        {
            // The out parameter is set first, so callers get null from every early return.
            removeMethod = null;
            if (script == null)
                return null;

            FieldInfo[] fields = script.GetType().GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (FieldInfo field in fields)
            {
                object val = null;
                // A field whose getter throws is treated as if it held null.
                try { val = field.GetValue(script); } catch { }
                if (val == null)
                    continue;

                Type t = val.GetType();
                // This skips only primitives, strings, arrays and types whose namespace is exactly
                // System. For example, a List<int> lives in System.Collections.Generic, so it is
                // still probed, and its Remove(int) is rejected later because that parameter is
                // required.
                if (t.IsPrimitive || t == typeof(string) || t.IsArray)
                    continue;
                if (t.Namespace == "System")
                    continue;

                // Fields are checked in the order reflection returns them, and the first match
                // wins.
                MethodInfo rm = FindRemoveMethod(t);
                if (rm != null)
                {
                    removeMethod = rm;
                    return val;
                }
            }

            return null;
        }

        public static MethodInfo FindRemoveMethod(Type type)
        {
            if (type == null)
                return null;

            foreach (MethodInfo m in type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // The name test is case-insensitive, so only "remove" or "unload" in any casing
                // passes.
                if (!m.Name.Equals("remove", StringComparison.OrdinalIgnoreCase)
                    && !m.Name.Equals("Remove", StringComparison.OrdinalIgnoreCase)
                    && !m.Name.Equals("Unload", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ParameterInfo[] ps = m.GetParameters();
                // Only a method that can be invoked with no arguments is accepted: either no
                // parameters or a single optional one.
                if (ps.Length == 0 || (ps.Length == 1 && ps[0].IsOptional))
                    return m;
            }
            return null;
        }

        public static object FindAiManager(GTA.Script script, out Type aiManagerType)
        {
            aiManagerType = null;
            if (script == null)
                return null;

            Type scriptType = script.GetType();
            FieldInfo[] fields = scriptType.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (FieldInfo field in fields)
            {
                object val = null;
                try { val = field.GetValue(script); } catch { }
                if (val == null)
                    continue;

                Type t = val.GetType();
                // Unlike the power-controller search, arrays and System-namespace types are probed
                // here.
                if (t.IsPrimitive || t == typeof(string))
                    continue;

                if (HasAiManagerIndicators(t))
                {
                    aiManagerType = t;
                    return val;
                }
            }

            // This fallback runs when no non-null field value matched. It searches the script
            // class's own nested types for one that shows the indicators.
            Type[] nestedTypes = scriptType.GetNestedTypes(
                BindingFlags.Public | BindingFlags.NonPublic);

            foreach (Type nt in nestedTypes)
            {
                if (!HasAiManagerIndicators(nt))
                    continue;

                // The type is recorded before any matching field is found, so the method can
                // return null while aiManagerType is non-null.
                aiManagerType = nt;
                foreach (FieldInfo field in fields)
                {
                    // Only an exact match on the declared field type counts; fields typed as a
                    // base class or interface of the nested type are ignored.
                    if (field.FieldType != nt)
                        continue;
                    try
                    {
                        // The first field of that type is returned even if its value is null.
                        return field.GetValue(script);
                    }
                    catch { }
                }
            }

            return null;
        }

        private static bool HasAiManagerIndicators(Type type)
        {
            if (type == null)
                return false;

            // The indicator test passes on any of these: a property or field named
            // bEnemyIgnoresPlayer, a property named bKillerIgnoresPlayer, or a nested enum named
            // TTeamType.
            if (type.GetProperty("bEnemyIgnoresPlayer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                return true;
            if (type.GetField("bEnemyIgnoresPlayer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                return true;
            if (type.GetProperty("bKillerIgnoresPlayer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                return true;

            Type[] nested = type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
            foreach (Type nt in nested)
            {
                // The enum name is compared case-insensitively, and a non-enum nested type with
                // that name does not count.
                if (nt.IsEnum && nt.Name.Equals("TTeamType", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TorlaTro.Tests
{
    // Builds stand-in mod types whose member names are the mods' obfuscated ones, most of
    // which C# cannot spell. Method bodies are test lambdas: (self, args) => result.
    public sealed class LegacyStandIns
    {
        /// <summary>
        /// Covers static and non-public members so Get and Set reach fields of any visibility.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Shared by every instance; each key starts with that instance's _id, so two builders
        /// never overwrite each other's bodies.
        /// </summary>
        private static readonly Dictionary<string, Func<object, object[], object>> Bodies = new Dictionary<string, Func<object, object[], object>>();
        private static int _count;
        /// <summary>
        /// Emitted bodies call this by token, so Run must stay public and static with the signature
        /// (string, object, object[]).
        /// </summary>
        private static readonly MethodInfo RunMethod = typeof(LegacyStandIns).GetMethod("Run", All);
        /// <summary>
        /// A distinct name per instance, used both for the dynamic assembly and as the Bodies key
        /// prefix.
        /// </summary>
        private readonly string _id = "LegacyStandIn" + _count++;
        private readonly ModuleBuilder _module;
        private readonly Dictionary<string, TypeBuilder> _types = new Dictionary<string, TypeBuilder>();
        private readonly List<TypeBuilder> _order = new List<TypeBuilder>();
        private Assembly _assembly;

        public LegacyStandIns()
        {
            _module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(_id), AssemblyBuilderAccess.Run).DefineDynamicModule(_id);
        }

        public static object Run(string key, object self, object[] args) { return Bodies[key](self, args); }

        // "A", "Ns.A" or "A+Nested"; a type is made once, its parent given the first time.
        public TypeBuilder Type(string name, Type parent = null)
        {
            TypeBuilder type;
            if (_types.TryGetValue(name, out type)) return type;
            int plus = name.LastIndexOf('+');
            // The runtime requires enum types to be sealed.
            TypeAttributes sealedEnum = parent == typeof(Enum) ? TypeAttributes.Sealed : 0;
            // A nested name defines its enclosing type first, with object as its parent: "A+B+C"
            // makes "A", then "A+B", then C inside it.
            type = plus < 0 ? _module.DefineType(name, TypeAttributes.Public | sealedEnum, parent)
                : Type(name.Substring(0, plus)).DefineNestedType(name.Substring(plus + 1), TypeAttributes.NestedPublic | sealedEnum, parent);
            // Enums get no constructor; every other type gets a public parameterless one, so New
            // works even after Ctor adds another.
            if (parent != typeof(Enum)) type.DefineDefaultConstructor(MethodAttributes.Public);
            _types[name] = type; _order.Add(type);
            return type;
        }

        public LegacyStandIns Enum(string name, params string[] names)
        {
            TypeBuilder type = Type(name, typeof(Enum));
            // The instance field named value__, marked special, is what makes this an enum with an
            // int underlying type.
            type.DefineField("value__", typeof(int), FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName);
            for (int i = 0; i < names.Length; i++)
                type.DefineField(names[i], type, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal).SetConstant(i);
            return this;
        }

        public LegacyStandIns Fields(string type, Type fieldType, params string[] names)
        {
            foreach (string name in names) Type(type).DefineField(name, fieldType, FieldAttributes.Public);
            return this;
        }

        public LegacyStandIns Statics(string type, Type fieldType, params string[] names)
        {
            foreach (string name in names) Type(type).DefineField(name, fieldType, FieldAttributes.Public | FieldAttributes.Static);
            return this;
        }

        // A constructor with parameters, on a type whose parent is object.
        public LegacyStandIns Ctor(string type, Type[] parameters, Action<object, object[]> body)
        {
            ILGenerator il = Type(type).DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, parameters).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The base call is hard-wired to object's constructor, which is why Ctor needs a type
            // whose parent is object.
            il.Emit(OpCodes.Call, typeof(object).GetConstructor(System.Type.EmptyTypes));
            Body(il, type, ".ctor", typeof(void), parameters, (self, args) => { body(self, args); return null; }, false);
            return this;
        }

        public LegacyStandIns Method(string type, string name, Type result, Type[] parameters, Func<object, object[], object> body, bool isStatic = false)
        {
            MethodBuilder method = Type(type).DefineMethod(name, MethodAttributes.Public | (isStatic ? MethodAttributes.Static : 0), result, parameters);
            Body(method.GetILGenerator(), type, name, result, parameters, body, isStatic);
            return this;
        }

        private void Body(ILGenerator il, string type, string name, Type result, Type[] parameters, Func<object, object[], object> body, bool isStatic)
        {
            // Members of one type with the same name and parameter count share a key, so the later
            // body replaces the earlier.
            string key = _id + ":" + type + ":" + name + ":" + parameters.Length;
            Bodies[key] = body;
            il.Emit(OpCodes.Ldstr, key);
            // A static method has no self, so Run gets null for it.
            if (isStatic) il.Emit(OpCodes.Ldnull); else il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4, parameters.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            for (int i = 0; i < parameters.Length; i++)
            {
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, i);
                // On an instance method argument 0 is this, so parameter i is argument i + 1.
                il.Emit(OpCodes.Ldarg, isStatic ? i : i + 1);
                // Value types must be boxed before they can be stored in the object[].
                if (parameters[i].IsValueType) il.Emit(OpCodes.Box, parameters[i]);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Call, RunMethod);
            // A void method discards Run's result. A value-type result is unboxed, so a body
            // returning null for one throws when the method is called.
            if (result == typeof(void)) il.Emit(OpCodes.Pop);
            else if (result.IsValueType) il.Emit(OpCodes.Unbox_Any, result);
            else il.Emit(OpCodes.Castclass, result);
            il.Emit(OpCodes.Ret);
        }

        public LegacyStandIns Action(string type, string name, Action<object> body)
        {
            return Method(type, name, typeof(void), System.Type.EmptyTypes, (self, args) => { body(self); return null; });
        }

        public Type Built(string name)
        {
            // Creation runs once. Types defined after the first Built call are never created.
            if (_assembly == null)
            {
                Type first = null;
                // Enums are moved ahead of all other types so they are created before types that
                // use them. The order among the rest is not kept.
                _order.Sort((a, b) => (b.BaseType == typeof(Enum)).CompareTo(a.BaseType == typeof(Enum)));
                // All types share one module, so the first created type gives the assembly. With
                // no types defined, first stays null and this throws.
                foreach (TypeBuilder type in _order) { Type made = type.CreateType(); first = first ?? made; }
                _assembly = first.Assembly;
            }
            // Nested types are looked up as "Outer+Inner", the same form Type takes. An unknown
            // name throws.
            return _assembly.GetType(name, true);
        }

        public object New(string name) { return Activator.CreateInstance(Built(name), true); }

        // A static string constant of the mod's constants type ᙈ.
        public LegacyStandIns Constants(params string[] nameValue)
        {
            // Arguments come in name, value pairs; only the names become fields here. An odd count
            // makes SetConstants read past the end.
            for (int i = 0; i < nameValue.Length; i += 2) Statics("ᙈ", typeof(string), nameValue[i]);
            _constants.AddRange(nameValue);
            return this;
        }
        private readonly List<string> _constants = new List<string>();
        /// <summary>
        /// The fields are plain statics, not literals, so their values are set at run time, after
        /// Built.
        /// </summary>
        public void SetConstants() { for (int i = 0; i < _constants.Count; i += 2) Set(Built("ᙈ"), _constants[i], _constants[i + 1]); }

        public static object Get(object owner, string name)
        {
            Type type = owner as Type ?? owner.GetType();
            // An unknown field name makes GetField return null, which throws here.
            return type.GetField(name, All).GetValue(owner is Type ? null : owner);
        }

        public static void Set(object owner, string name, object value)
        {
            Type type = owner as Type ?? owner.GetType();
            type.GetField(name, All).SetValue(owner is Type ? null : owner, value);
        }
    }
}

// Sharkomatic's shapes have plain names: its menu type is matched by full name "TMenu".
public class TMenu { public string title = "Sharkomatic"; public System.Collections.IList itens = new System.Collections.ArrayList(); }
/// <summary>
/// Also left in the global namespace, beside TMenu.
/// </summary>
public class TItem { public string name, caption, value; public object obj; }
public class TCount { public string name, caption; public int value; public object obj; }

namespace TorlaTro.Tests
{
    public class LegacyIni
    {
        public string iniFile = "scripts/SharkOMatic.ini";
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        /// <summary>
        /// Values are kept in memory under "section/key"; nothing is read from or written to
        /// iniFile.
        /// </summary>
        public void WriteINI(string key, string section, string value) { Data[section + "/" + key] = value; }
        public string ReadINI(string key, string section, string absent) { string value; return Data.TryGetValue(section + "/" + key, out value) ? value : absent; }
    }

    public class SharkOMatic : GTA.Script
    {
        public TMenu mMenu = new TMenu();
        public bool bGunEnabled;
        public System.Windows.Forms.Keys hkEnableGun = System.Windows.Forms.Keys.G, hkShowMenu = System.Windows.Forms.Keys.F5, hkShowMenuKeyTwo;
        public LegacyIni iniFile = new LegacyIni(), iniFileScripts = new LegacyIni();
        public void toggleGunMode() { bGunEnabled = !bGunEnabled; }
    }
}

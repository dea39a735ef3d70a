/*
 * Describes option and action controls for several host scripts and applies them by reflection,
 * resolving members by the names stored in each LegacyControlBinding. The Criminals, Camera,
 * Watchdogs, Coffin and Meter tables build those bindings. Invoke converts and range-checks a
 * value, sets the script field and persists it through Save. Save writes the value, reads it back
 * through VerifyStored, and rolls everything back if any step throws. InvokeAction runs fieldless
 * action bindings and checks that an observable field or string actually changed. Failures surface
 * as InvalidOperationException with a short code such as LEGACY_SCHEMA or RESULT_UNVERIFIED.
 */
using System;
using GTA;
using GTA.Math;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TorlaTro {
    /// <summary>
    /// Holds only static tables and helpers. Each lookup goes through the binding's stored member
    /// names, so a renamed or retyped member in the host script shows up as LEGACY_SCHEMA rather
    /// than as a silent no-op.
    /// </summary>
    internal static class LegacyMappedOptions {
        /// <summary>
        /// Covers public and non-public, instance and static members, so a lookup succeeds whatever
        /// the visibility of the host member.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Fills in the reflection member names shared by every crime option; menu, key and section
        /// are names of string constants, later resolved through Constant, and min becomes the
        /// lower bound enforced in Invoke.
        /// </summary>
        private static LegacyControlBinding Criminal(string id, string field, string kind, string menu, string key, string section, double? min) {
            return new LegacyControlBinding(id, null, field, kind, null) { MenuKey=menu, ConfigField="᠊ᙉ", ConfigKey=key, ConfigSection=section, BoolWriter="៳", TextWriter="ៗ", Reader="៓", BoolReader="៉", ConfigPath="\u176Dᙉ", RawReader="ះ", Minimum=min };
        }
        internal static LegacyControlBinding[] Criminals() {
            // The enable switch gets a Cleanup method, which Invoke calls only when the new value
            // is false, so turning the mod off also runs that method.
            LegacyControlBinding modEnabled=Criminal("mod.enabled","\u180Fᙉ","bool","ᥕ","ᥗ","ᥳ",null); modEnabled.Cleanup="ពᙉ";
            // The interval must be at least 20 and the multiplier at least 0.01; the three crime
            // actions have no field and are dispatched by their Action string in InvokeAction.
            return new LegacyControlBinding[] { modEnabled, Criminal("option.a","ᠮᙉ","bool","ᥛ","ᥝ","ᥟ",null), Criminal("option.b","ᠯᙉ","bool","ᥡ","ᥣ","ᥥ",null), Criminal("option.interval","ᠫᙉ","int","ᥱ","ᙅᙂ","ᙇᙂ",20), Criminal("option.multiplier","ᡚᙉ","float","ᙉᙂ","ᙏᙂ","ᙑᙂ",0.01), new LegacyControlBinding("crime.random",null,null,"action",null){MenuKey="ᥫ",Action="crime.random"}, new LegacyControlBinding("crime.clear",null,null,"action",null){MenuKey="ᙓᙂ",Action="crime.clear"}, new LegacyControlBinding("crime.end",null,null,"action",null){MenuKey="ᙗᙂ",Action="crime.end"} };
        }
        /// <summary>
        /// Same pattern as Criminal but restricted to bool options, so only a BoolWriter is set.
        /// </summary>
        private static LegacyControlBinding Cam(string id, string field, string menu, string key, string section) {
            return new LegacyControlBinding(id,null,field,"bool",null){ MenuKey=menu, ConfigField="ᥖᙈ", ConfigKey=key, ConfigSection=section, BoolWriter="ᙝ", Reader="ᙗ", BoolReader="ᙍ", ConfigPath="ᡗᙈ", RawReader="ᙋ" };
        }
        internal static LegacyControlBinding[] Camera() {
            // Height and distance are floats written through TextWriter and carry a display label
            // instead of a MenuKey; the two actor bindings carry only a MenuKey.
            return new LegacyControlBinding[] { new LegacyControlBinding("camera.enabled",null,"ᙎᙉ","bool","ᢾᙈ"){ MenuKey="ᝯᙈ" }, Cam("camera.option.a","ᙈᙉ","តᙈ","ទᙈ","នᙈ"), Cam("camera.option.b","ᙉᙉ","ផᙈ","ភᙈ","ឳᙈ"), Cam("camera.option.c","ᥝᙈ","សᙈ","ឡᙈ","ឣᙈ"), new LegacyControlBinding("camera.height","Độ cao camera","ᙕᙉ","float",null){ ConfigField="ᥖᙈ", ConfigKey="\u180Dᙈ", ConfigSection="\u180Fᙈ", TextWriter="ᙛ", Reader="ᙗ", ConfigPath="ᡗᙈ", RawReader="ᙋ" }, new LegacyControlBinding("camera.distance","Khoảng cách camera","ᙖᙉ","float",null){ ConfigField="ᥖᙈ", ConfigKey="᠑ᙈ", ConfigSection="᠓ᙈ", TextWriter="ᙛ", Reader="ᙗ", ConfigPath="ᡗᙈ", RawReader="ᙋ" }, new LegacyControlBinding("actors.clearEnemies",null,null,"action",null){ MenuKey="ឃᙈ" }, new LegacyControlBinding("actors.clearAllies",null,null,"action",null){ MenuKey="ចᙈ" }, new LegacyControlBinding("camera.sound",null,null,"action",null){ MenuKey="លᙈ", Action="camera.sound" } };
        }
        /// <summary>
        /// Shared builder for the watchdog bindings; both writers are set because this table mixes
        /// bool and float options.
        /// </summary>
        private static LegacyControlBinding Watch(string id, string field, string kind, string menu, string key, string section) {
            return new LegacyControlBinding(id,null,field,kind,null){ MenuKey=menu, ConfigField="ᠦᙋ", ConfigKey=key, ConfigSection=section, BoolWriter="ᙝ", TextWriter="ᙛ", Reader="ᙗ", BoolReader="ᙍ", ConfigPath="ᝫᙋ", RawReader="ᙋ" };
        }
        internal static LegacyControlBinding[] Watchdogs() {
            // Turning paired.a on also forces paired.b on: Invoke with true matches CoupleWhen,
            // reads paired.b, and if it is not already true sets and saves it using the coupled
            // binding's own menu, key and section names.
            LegacyControlBinding watchdogsA=Watch("watch.paired.a","ᣗᙋ","bool","៣ᙈ","៥ᙈ","៧ᙈ"); watchdogsA.Coupled=Watch("watch.paired.b","ᣞᙋ","bool","\u17EDᙈ","៩ᙈ","\u17EBᙈ"); watchdogsA.CoupleWhen=true; watchdogsA.CoupleValue=true;
            // Mirror rule: turning paired.b off also forces paired.a off, so the two can never end
            // up as a=true, b=false through these bindings.
            LegacyControlBinding watchdogsB=Watch("watch.paired.b","ᣞᙋ","bool","\u17EFᙈ","៱ᙈ","ᠵᙈ"); watchdogsB.Coupled=Watch("watch.paired.a","ᣗᙋ","bool","᠇ᙈ","᠃ᙈ","᠅ᙈ"); watchdogsB.CoupleWhen=false; watchdogsB.CoupleValue=false;
            // The paired bindings appear after the car actions and before the blackout action.
            return new LegacyControlBinding[] {
                Watch("mod.enabled","ᠱᙋ","bool","ឭᙈ","ឯᙈ","ឱᙈ"), Watch("watch.option.a","ᡠᙋ","bool","៑ᙈ","៓ᙈ","៕ᙈ"), Watch("watch.option.b","ᥲᙋ","bool","ៗᙈ","៳ᙈ","៛ᙈ"), Watch("watch.option.c","ᙵᙘ","bool","៝ᙈ","\u17DFᙈ","១ᙈ"), Watch("watch.option.d","ᣕᙋ","bool","᠉ᙈ","\u180Bᙈ","\u180Dᙈ"), Watch("watch.option.e","ᣖᙋ","bool","\u180Fᙈ","᠑ᙈ","᠓ᙈ"), Watch("watch.number.a","ᢂᙋ","float","᠕ᙈ","ᠳᙈ","\u181Bᙈ"), Watch("watch.number.b","ᢃᙋ","float","\u181Dᙈ","ᠡᙈ","ᠣᙈ"), Watch("watch.number.c","ᣘᙋ","float","ᠥᙈ","ᠩᙈ","ᠫᙈ"), new LegacyControlBinding("watch.alarm",null,null,"action",null){ MenuKey="ៃᙈ", Action="alarmcars" }, new LegacyControlBinding("watch.engine",null,null,"action",null){ MenuKey="ៅᙈ", Action="burstcarseng" }, new LegacyControlBinding("watch.burnout",null,null,"action",null){ MenuKey="ះᙈ", Action="burnoutcars" }, new LegacyControlBinding("watch.accelerate",null,null,"action",null){ MenuKey="៉ᙈ", Action="accelcars" }, watchdogsA, watchdogsB, new LegacyControlBinding("watch.blackout",null,null,"action",null){ MenuKey="៵ᙈ", Action="watch.blackout" }
            };
        }
        /// <summary>
        /// Runs a fieldless action and proves it took effect by comparing state before and after,
        /// so a call that silently does nothing is reported as RESULT_UNVERIFIED.
        /// </summary>
        internal static void InvokeAction(object script, LegacyControlBinding binding, object value) {
            // Actions take no value; passing one, or using a binding without an Action, is
            // rejected before anything runs.
            if(value != null || binding.Action == null) throw new InvalidOperationException("OPTION_VALUE_INVALID");
            if(binding.Action=="camera.sound" || binding.Action=="coffin.sound" || binding.Action=="meter.sound") {
                // Snapshots the sound string first, then resolves a static, parameterless, void
                // toggle on the owner type chosen by SoundOwner.
                string before=SoundValue(script,binding.Action); Type owner=SoundOwner(script,binding.Action); string method=binding.Action=="coffin.sound"?"̐̏":(binding.Action=="meter.sound"?"̗̎":"toggleSecondaryPlaySoundMethod"); MethodInfo action=owner.GetMethod(method,Flags,null,Type.EmptyTypes,null);
                if(action==null||!action.IsStatic||action.ReturnType!=typeof(void)) throw new InvalidOperationException("LEGACY_SCHEMA");
                action.Invoke(null,null);
                // The toggle counts as done only if the string reported by SoundValue differs from
                // the snapshot.
                if(SoundValue(script,binding.Action)==before) throw new InvalidOperationException("RESULT_UNVERIFIED");
                return;
            }
            if(binding.Action.StartsWith("crime.",StringComparison.Ordinal)) {
                // The crime actions share a list field on the script; its Count serves as both
                // precondition and result check.
                FieldInfo listField=script.GetType().GetField("ᡈᙉ",Flags); IList list=listField==null?null:listField.GetValue(script) as IList; if(list==null) throw new InvalidOperationException("LEGACY_SCHEMA");
                if(binding.Action=="crime.random") {
                    // A random crime is only started when none is active: the list must be empty
                    // before the call and non-empty after.
                    if(list.Count!=0) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                    Call(script,"មᙉ",new Type[]{typeof(string)},new object[]{Constant(script,"ᥭ")});
                    if(list.Count==0) throw new InvalidOperationException("RESULT_UNVERIFIED");
                } else if(binding.Action=="crime.clear" || binding.Action=="crime.end") {
                    // Clear and end each call their own method and must leave the list empty.
                    Call(script,binding.Action=="crime.clear"?"ពᙉ":"ផᙉ",Type.EmptyTypes,null); if(list.Count!=0) throw new InvalidOperationException("RESULT_UNVERIFIED");
                } else throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                return;
            }
            // Every remaining action requires this script method to return exactly the boxed true;
            // any other result, including null, blocks the action.
            if(!Equals(Call(script,"ឧᙋ",Type.EmptyTypes,null),true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
            if(binding.Action=="watch.blackout") {
                FieldInfo blackout=script.GetType().GetField("ᤗᙋ",Flags); if(blackout==null||blackout.FieldType!=typeof(bool)) throw new InvalidOperationException("LEGACY_SCHEMA");
                // Blackout may only start while the flag is false and must leave it true.
                if(Equals(blackout.GetValue(script),true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                Call(script,"ឈᙋ",Type.EmptyTypes,null); if(!Equals(blackout.GetValue(script),true)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            } else {
                FieldInfo hour=script.GetType().GetField("ᡳᙋ",Flags); FieldInfo custom=script.GetType().GetField("᥎ᙋ",Flags); FieldInfo modeField=script.GetType().GetField("ᥘᙋ",Flags);
                if(hour==null||custom==null||modeField==null||hour.FieldType!=typeof(double)||custom.FieldType!=typeof(bool)) throw new InvalidOperationException("LEGACY_SCHEMA");
                // Car actions need a finite hour value of at least 1 and the custom flag off; for
                // example an hour of 0.5 is rejected before the call.
                double hourValue=(double)hour.GetValue(script); if(double.IsNaN(hourValue)||double.IsInfinity(hourValue)||hourValue<1||Equals(custom.GetValue(script),true)) throw new InvalidOperationException("MENU_CONTROL_UNAVAILABLE");
                // The Action string must name a member of the nested enum exactly, since
                // Enum.IsDefined with a string is case-sensitive.
                Type mode=script.GetType().GetNestedType("ᣧ",Flags); if(mode==null||!mode.IsEnum||!Enum.IsDefined(mode,binding.Action)) throw new InvalidOperationException("LEGACY_SCHEMA");
                object modeValue=Enum.Parse(mode,binding.Action);
                Call(script,"\u17DEᙋ",new Type[]{mode},new object[]{modeValue});
                // Success means the custom flag is now true and the mode field holds the enum
                // value that was passed in.
                if(custom==null||modeField==null||!Equals(custom.GetValue(script),true) || !Equals(modeField.GetValue(script),modeValue)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            }
        }
        /// <summary>
        /// Picks the type that owns the sound methods for each action; GetType with true throws
        /// rather than returning null when the type is absent.
        /// </summary>
        private static Type SoundOwner(object script, string action) { return action=="coffin.sound"?script.GetType().Assembly.GetType("̆̕.̆̔",true):(action=="meter.sound"?script.GetType().Assembly.GetType("̅̄.̅̃",true):script.GetType().Assembly.GetType("THelper",true)); }
        /// <summary>
        /// Shortcut for the camera sound state.
        /// </summary>
        internal static string SoundValue(object script) { return SoundValue(script,"camera.sound"); }
        internal static string SoundValue(object script, string action) {
            // Picks the getter that matches the toggle used in InvokeAction; it must be a static,
            // parameterless method returning string.
            Type owner=SoundOwner(script,action); string method=action=="coffin.sound"?"̐̍":(action=="meter.sound"?"̎̕":"getPlaysoundMethodStr"); MethodInfo m=owner.GetMethod(method,Flags,null,Type.EmptyTypes,null); if(m==null||!m.IsStatic||m.ReturnType!=typeof(string)) throw new InvalidOperationException("LEGACY_SCHEMA");
            // An empty string, or one longer than 512 characters, is treated as a schema mismatch
            // and not as a valid state.
            string value=m.Invoke(null,null) as string; if(string.IsNullOrEmpty(value)||value.Length>512) throw new InvalidOperationException("LEGACY_SCHEMA");
            return value;
        }
        private static LegacyControlBinding Entry(bool coffin, string id, string field, string kind, int offset) {
            // The coffin flag chooses between two parallel sets of member names. These bindings
            // store through an entry object and not through direct writers, and their menu key
            // comes from the Decoder method called with KeyOffset.
            LegacyControlBinding b=new LegacyControlBinding(id,null,field,kind,null) { MenuKey="entry", KeyOffset=offset, Decoder=coffin?"̄̆̃":"̗̄́", ConfigField=coffin?"̃̎":"̃̈", EntryGetter=coffin?"̃̎̎":"̃̋̄", EntryValue=coffin?"̃̔̏":"̃̐̋", EntrySave=coffin?"̃̔̋":"̃̐̇", EntryLoad=coffin?"̃̔̊":"̃̐̆", EntryConfig=coffin?"̗̃̎":"̃̋̍", EntrySection=coffin?"̃̔̒":"̃̐̎", Reader=coffin?"̖́̅":"́̄̅", BoolReader=coffin?"́̅̕":"́̄̄", ConfigPath=coffin?"́̆̉":"́̄̑", RawReader=coffin?"́̆̄":"́̄̌" };
            // Integer entries are bounded to -32768..32767; other kinds keep no bounds.
            b.Minimum=kind=="int"? (double?)-32768:null; b.Maximum=kind=="int"? (double?)32767:null;
            return b;
        }
        internal static LegacyControlBinding[] Coffin() {
            // Offsets such as 1968 are passed as the int argument to the decoder method named by
            // Decoder; start and stop carry only a display label.
            return new LegacyControlBinding[] { Entry(true,"coffin.option.a","̃̓","bool",1968), Entry(true,"coffin.option.b","̃̔","bool",2062), Entry(true,"coffin.option.c","̃̕","bool",2160), Entry(true,"coffin.option.integer","̃̃","int",2312), new LegacyControlBinding("mod.enabled",null,"̂̔","bool","́̓"){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=1036 }, new LegacyControlBinding("coffin.start","Bắt đầu Coffin Dance",null,"action",null), new LegacyControlBinding("coffin.stop","Dừng Coffin Dance",null,"action",null), new LegacyControlBinding("coffin.transport",null,"̅̂","enum",null){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=1074 }, new LegacyControlBinding("coffin.pedMode",null,"̃̒","enum",null){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=1096 }, new LegacyControlBinding("actors.clearEnemies",null,null,"action",null){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=1406 }, new LegacyControlBinding("actors.clearAllies",null,null,"action",null){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=1482 }, new LegacyControlBinding("coffin.sound",null,null,"action",null){ MenuKey="entry", Decoder="̄̆̃", KeyOffset=4106, Action="coffin.sound" }
            };
        }
        internal static LegacyControlBinding[] Meter() {
            // Uses the non-coffin decoder; the point add and remove actions carry only a display
            // label.
            return new LegacyControlBinding[] { Entry(false,"meter.option.a","̃̃","bool",1548), Entry(false,"meter.option.integer","̖̂","int",1648), Entry(false,"meter.option.b","̖̃","bool",2066), Entry(false,"meter.option.c","̗̃","bool",2118), new LegacyControlBinding("meter.new",null,null,"action",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=1144 }, new LegacyControlBinding("meter.draw.a",null,"̄̄","bool",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=2224 }, new LegacyControlBinding("meter.draw.b",null,"̄̅","bool",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=2256 }, new LegacyControlBinding("actors.clearEnemies",null,null,"action",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=1984 }, new LegacyControlBinding("actors.clearAllies",null,null,"action",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=2008 }, new LegacyControlBinding("meter.sound",null,null,"action",null){ MenuKey="entry", Decoder="̗̄́", KeyOffset=1472, Action="meter.sound" }, new LegacyControlBinding("meter.point.add","Thêm điểm đo",null,"action",null), new LegacyControlBinding("meter.point.remove","Xóa điểm đo gần nhất",null,"action",null)
            };
        }
        /// <summary>
        /// Resolves a menu or entry key in one of three ways: the literal MenuKey, a named string
        /// constant, or the decoder output for KeyOffset. For example, coffin.option.a yields the
        /// decoder's result for 1968.
        /// </summary>
        internal static string Key(object script, LegacyControlBinding binding) {
            if(binding.LiteralMenuKey) return binding.MenuKey;
            if(binding.Decoder==null) return Constant(script,binding.MenuKey);
            // The decoder must be a static method taking a single int.
            MethodInfo decoder=script.GetType().GetMethod(binding.Decoder,Flags,null,new Type[]{typeof(int)},null); if(decoder==null||!decoder.IsStatic) throw new InvalidOperationException("LEGACY_SCHEMA");
            // A null, empty or whitespace key is rejected, so a key that resolves to nothing
            // cannot address a config entry.
            string key=decoder.Invoke(null,new object[]{binding.KeyOffset}) as string; if(string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
            return key;
        }
        /// <summary>
        /// Reads a static string field from the type with that name in the script's assembly; a
        /// missing type throws, and a blank value counts as ADAPTER_UNVERIFIED.
        /// </summary>
        internal static string Constant(object script, string field) { FieldInfo f=script.GetType().Assembly.GetType("ᙈ",true).GetField(field,Flags); if(f==null||!f.IsStatic||f.FieldType!=typeof(string)) throw new InvalidOperationException("LEGACY_SCHEMA"); string v=f.GetValue(null) as string; if(string.IsNullOrWhiteSpace(v)) throw new InvalidOperationException("ADAPTER_UNVERIFIED"); return v; }
        /// <summary>
        /// Matches the exact parameter types. Null values are allowed for parameterless methods,
        /// and exceptions thrown inside the method reach the caller wrapped by reflection.
        /// </summary>
        private static object Call(object owner,string method,Type[] types,object[] values) { MethodInfo m=owner.GetType().GetMethod(method,Flags,null,types,null); if(m==null) throw new InvalidOperationException("LEGACY_SCHEMA"); return m.Invoke(owner,values); }
        /// <summary>
        /// Persists one value and then proves it landed, either through an entry object
        /// (EntryGetter set) or through direct writer methods on the config object.
        /// </summary>
        private static void Save(object script, object config, LegacyControlBinding b, object value) {
            if(b.ConfigPath==null || b.RawReader==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            if(b.EntryGetter!=null) {
                // The key is resolved again after saving, so both calls must produce the same key
                // for the verification to look at the right entry.
                object entry=Call(config,b.EntryGetter,new Type[]{typeof(string)},new object[]{Key(script,b)}); if(entry==null) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
                // The entry keeps its value in an object-typed field, which is written directly
                // before the entry's own save method runs.
                FieldInfo cached=entry.GetType().GetField(b.EntryValue,Flags); if(cached==null||cached.FieldType!=typeof(object)) throw new InvalidOperationException("LEGACY_SCHEMA");
                FieldInfo configField=config.GetType().GetField(b.EntryConfig,Flags); FieldInfo sectionField=entry.GetType().GetField(b.EntrySection,Flags); if(configField==null||sectionField==null) throw new InvalidOperationException("LEGACY_SCHEMA");
                object ini=configField.GetValue(config); string entrySection=sectionField.GetValue(entry) as string; if(ini==null||entrySection==null) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
                RequireIniPath(ini,b.ConfigPath);
                // Order matters: set the cached value, save, verify the raw ini text, then reload
                // so the cached field reflects what the file now holds.
                cached.SetValue(entry,value); Call(entry,b.EntrySave,Type.EmptyTypes,null); string entryKey=Key(script,b); VerifyStored(ini,b,entryKey,entrySection,value); Call(entry,b.EntryLoad,Type.EmptyTypes,null);
                // The reloaded value is converted back to the type of the saved value before
                // comparing, so a reload that yields a string still compares correctly.
                if(!Equals(Convert.ChangeType(cached.GetValue(entry),value.GetType(),System.Globalization.CultureInfo.CurrentCulture),value)) throw new InvalidOperationException("RESULT_UNVERIFIED");
                return;
            }
            // Key and section are names of string constants unless the binding marks them as
            // literal.
            string key=b.LiteralConfigKey?b.ConfigKey:Constant(script,b.ConfigKey); string section=b.LiteralConfigKey?b.ConfigSection:Constant(script,b.ConfigSection);
            RequireIniPath(config,b.ConfigPath);
            // Bools use the typed writer; everything else is written as text.
            if(value is bool) Call(config,b.BoolWriter,new Type[]{typeof(string),typeof(string),typeof(bool)},new object[]{key,section,value});
            else Call(config,b.TextWriter,new Type[]{typeof(string),typeof(string),typeof(string)},new object[]{key,section,value is double?((double)value).ToString("R",System.Globalization.CultureInfo.CurrentCulture):Convert.ToString(value,System.Globalization.CultureInfo.CurrentCulture)});
            // Reads back whatever was just written, so a writer that ignores the call still fails.
            VerifyStored(config,b,key,section,value);
        }
        /// <summary>
        /// Requires the named field to hold a non-blank string that Path.GetFullPath accepts;
        /// callers use it only as a check.
        /// </summary>
        internal static string RequireIniPath(object config, string name) {
            FieldInfo path=config.GetType().GetField(name,Flags); string value=path==null?null:path.GetValue(config) as string;
            if(string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("RESULT_UNVERIFIED");
            try { Path.GetFullPath(value); } catch { throw new InvalidOperationException("RESULT_UNVERIFIED"); }
            return value;
        }
        private static void VerifyStored(object config, LegacyControlBinding b, string key, string section, object value) {
            RequireIniPath(config,b.ConfigPath);
            // The sentinel default comes back when the key is missing, and it parses as neither
            // bool, enum nor number, so a missing key fails verification.
            string raw=Call(config,b.RawReader,new Type[]{typeof(string),typeof(string),typeof(string)},new object[]{key,section,"__LANLEFEN_ABSENT__"}) as string;
            // Bools accept 1/0 or any case of true/false; enums parse ignoring case; numbers are
            // parsed in the current culture and must equal the value as a double exactly.
            if(value is bool) { bool actual; if(raw=="1") actual=true; else if(raw=="0") actual=false; else if(!bool.TryParse(raw,out actual)) throw new InvalidOperationException("RESULT_UNVERIFIED"); if(actual!=(bool)value) throw new InvalidOperationException("RESULT_UNVERIFIED"); }
            else if(value.GetType().IsEnum) { object actual; try { actual=Enum.Parse(value.GetType(),raw,true); } catch { throw new InvalidOperationException("RESULT_UNVERIFIED"); } if(!Equals(actual,value)) throw new InvalidOperationException("RESULT_UNVERIFIED"); }
            else { double actual; if(!double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out actual) || actual!=Convert.ToDouble(value)) throw new InvalidOperationException("RESULT_UNVERIFIED"); }
        }
        /// <summary>
        /// Applies one option value. A value equal to the current one returns without writing
        /// anything; otherwise any failure restores the field in memory and attempts to restore the
        /// saved value.
        /// </summary>
        internal static void Invoke(object script, LegacyControlBinding binding, object value) {
            // Both the option field and the field holding the config object must exist on the
            // script instance.
            FieldInfo field=script.GetType().GetField(binding.Field,Flags); FieldInfo config=script.GetType().GetField(binding.ConfigField,Flags); if(field==null||config==null) throw new InvalidOperationException("LEGACY_SCHEMA");
            object configValue=config.GetValue(script); if(configValue==null) throw new InvalidOperationException("ADAPTER_UNVERIFIED");
            // bool kinds need a real bool. keybind kinds need a string of at most 64 characters
            // naming a Keys member. Any other kind needs a finite number within Minimum and
            // Maximum, and int kinds must also be whole: for the crime interval 19 is rejected,
            // while 25.0 is accepted and becomes 25 of the field's type.
            object converted; if(binding.Kind=="bool") { if(!(value is bool)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); converted=value; }
            else if(binding.Kind=="keybind") { string nameValue=value as string; if(nameValue==null||nameValue.Length>64||!field.FieldType.IsEnum||field.FieldType.FullName!="System.Windows.Forms.Keys"||!Enum.IsDefined(field.FieldType,nameValue)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); converted=Enum.Parse(field.FieldType,nameValue,false); }
            else { if(!(value is int)&&!(value is long)&&!(value is float)&&!(value is double)&&!(value is decimal)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); double number=Convert.ToDouble(value); if(double.IsNaN(number)||double.IsInfinity(number)||(binding.Minimum.HasValue&&number<binding.Minimum.Value)||(binding.Maximum.HasValue&&number>binding.Maximum.Value)||(binding.Kind=="int"&&(number!=Math.Truncate(number)||number>int.MaxValue))) throw new InvalidOperationException("OPTION_VALUE_INVALID"); converted=Convert.ChangeType(number,field.FieldType,System.Globalization.CultureInfo.InvariantCulture); }
            // Equality is checked after conversion, so 25.0 against a stored 25 counts as
            // unchanged and nothing is written.
            object old=field.GetValue(script); if(Equals(old,converted)) return;
            // The partner field is read only when the new value matches CoupleWhen, and its old
            // value is kept for rollback.
            FieldInfo coupled=null; object oldCoupled=null; if(binding.Coupled!=null&&Equals(converted,binding.CoupleWhen)) { coupled=script.GetType().GetField(binding.Coupled.Field,Flags); if(coupled==null||coupled.FieldType!=typeof(bool)) throw new InvalidOperationException("LEGACY_SCHEMA"); oldCoupled=coupled.GetValue(script); }
            // The field is set before Save so the in-memory state and the file move together. The
            // partner is saved only if it actually changes, Cleanup runs only when switching off,
            // and finally the field must still hold the new value.
            try { field.SetValue(script,converted); Save(script,configValue,binding,converted); if(coupled!=null&&!Equals(oldCoupled,binding.CoupleValue)) { coupled.SetValue(script,binding.CoupleValue); Save(script,configValue,binding.Coupled,binding.CoupleValue); if(!Equals(coupled.GetValue(script),binding.CoupleValue)) throw new InvalidOperationException("RESULT_UNVERIFIED"); } if(binding.Cleanup!=null&&Equals(converted,false)) Call(script,binding.Cleanup,Type.EmptyTypes,null); if(!Equals(field.GetValue(script),converted)) throw new InvalidOperationException("RESULT_UNVERIFIED"); }
            catch { field.SetValue(script,old); if(coupled!=null){coupled.SetValue(script,oldCoupled); try{Save(script,configValue,binding.Coupled,oldCoupled);}catch{}} try { Save(script,configValue,binding,old); } catch {} throw; }
        }
    }
}

/*
 * Exposes two enum fields on the script object as menu controls and writes new values to them with
 * persistence and rollback. Controls builds one descriptor per id. Its options come from the
 * enum's defined members, and it is enabled only when Capture succeeds. Invoke validates the id
 * and value, captures the persisted state through NibConfigPersistence, sets the field, persists,
 * and then checks that both the field and the captured state match. Any failure restores the
 * previous field and persisted value before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace TorlaTro
{
    // Small, explicitly opted-in runtime switches; no generic script-field
    // control surface is exposed.
    internal static class BatmanMenuEnums
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Picks two decoded key strings per id and hands them to CaptureNamed with the Persistence
        /// schema. One pair serves "enum:transformation" and another serves every other id. Persist
        /// repeats the transformation pair, so both must stay in step.
        /// </summary>
        private static NibConfigPersistence.State Capture(object script, string id)
        {
            string independent; string external;
            if (id == "enum:transformation") { independent=BatmanMenuBindings.Decode(script,1595641870,"m_10dde182873d4cb28c3c0e72ed502d1f"); external=BatmanMenuBindings.Decode(script,1595642424,"m_10dde182873d4cb28c3c0e72ed502d1f"); }
            else { independent=BatmanMenuBindings.Decode(script,1873976825,"m_c60f964a4b61449cbd1f9fe8b857bad6"); external=BatmanMenuBindings.Decode(script,303340464,"m_98968b535cc1490e8cb7b1ae7de74610"); }
            return NibConfigPersistence.CaptureNamed(script, "̆̍", Persistence, independent, external);
        }
        private static bool Available(object script, string id)
        {
            // Any exception from Capture, including a schema mismatch, makes the control appear
            // disabled instead of failing all of Controls.
            try { Capture(script,id); return true; } catch { return false; }
        }

        private static System.Reflection.FieldInfo Field(object script,string id)
        {
            // Any id other than "enum:transformation" maps to the second field, so callers must
            // check the id beforehand, as Invoke does.
            return script.GetType().GetField(id=="enum:transformation"?"̎̄":"̏̑",Flags);
        }

        internal static List<object> Controls(object script)
        {
            var l=new List<object>();
            // A missing field silently drops that control, but a present field that is not an enum
            // throws and aborts the whole list. Option labels swap underscores for spaces, so a
            // member Bat_Signal is shown as "Bat Signal". Only bat_signal gets the "hud" quick
            // group.
            foreach(string id in new[]{"enum:transformation","enum:bat_signal"}){ var f=Field(script,id); if(f==null)continue; if(!f.FieldType.IsEnum)throw new InvalidOperationException("BATMAN_ENUM_SCHEMA_CHANGED"); var o=new List<object>(); foreach(object v in Enum.GetValues(f.FieldType)) o.Add(new {value=Convert.ToInt32(v),label=v.ToString().Replace('_',' ')}); var c=new Dictionary<string,object>{{"id",id},{"label",id=="enum:transformation"?"Cách đổi trang phục":"Kiểu biểu tượng Bat-Signal"},{"path",new[]{"Tùy chọn"}},{"kind","enum"},{"enabled",Available(script,id)},{"valueKnown",true},{"value",Convert.ToInt32(f.GetValue(script))},{"options",o},{"applyMode",id=="enum:transformation"?"next_activation":"live"}}; if(id=="enum:bat_signal") c.Add("quickGroup","hud"); l.Add(c); }
            return l;
        }
        internal static object Invoke(object script,string id,object value)
        {
            if(id!="enum:transformation"&&id!="enum:bat_signal")throw new InvalidOperationException("CONTROL_NOT_SUPPORTED");
            // Only a boxed int or long is accepted, so a string "2" or a double 2.0 is rejected
            // even though it names a valid number.
            var f=Field(script,id); if(f==null||!f.FieldType.IsEnum||!(value is int||value is long))throw new InvalidOperationException("OPTION_VALUE_INVALID");
            // A long outside int range makes Convert.ToInt32 throw OverflowException, which
            // becomes OPTION_VALUE_INVALID. IsDefined then rejects numbers with no named member,
            // so combined flag values fail.
            int n; try{n=Convert.ToInt32(value);}catch{throw new InvalidOperationException("OPTION_VALUE_INVALID");} if(!Enum.IsDefined(f.FieldType,n))throw new InvalidOperationException("OPTION_VALUE_INVALID");
            // The persisted state is captured before any write so that Rollback can restore it if
            // a later step fails.
            object before=f.GetValue(script),next=Enum.ToObject(f.FieldType,n); NibConfigPersistence.State state=Capture(script,id);
            // Verification covers both the live field and the persisted state. A mismatch throws
            // inside the try, so the catch rolls back both before rethrowing.
            try{ f.SetValue(script,next); Persist(script,id,n); if(!object.Equals(f.GetValue(script),next)||!NibConfigPersistence.Matches(state,n))throw new InvalidOperationException("BATMAN_ENUM_UNVERIFIED"); return new {handled=true,value=n}; }
            catch{ NibConfigPersistence.Rollback(state,()=>f.SetValue(script,before),()=>Persist(script,id,Convert.ToInt32(before)),()=>{if(!object.Equals(f.GetValue(script),before))throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");}); throw; }
        }
        private static void Persist(object script,string id,int value)
        {
            // For bat_signal the value argument is not passed on. A parameterless method on the
            // script is invoked instead, and in Invoke it runs after the field has already been
            // set.
            if(id=="enum:bat_signal"){ script.GetType().GetMethod("̃̄",Flags,null,Type.EmptyTypes,null).Invoke(script,null); return; }
            var config=script.GetType().GetField("̆̍",Flags).GetValue(script);
            string independent=BatmanMenuBindings.Decode(script,1595641870,"m_10dde182873d4cb28c3c0e72ed502d1f"); string external=BatmanMenuBindings.Decode(script,1595642424,"m_10dde182873d4cb28c3c0e72ed502d1f");
            string path=config.GetType().GetField("̂̒̋",Flags).GetValue(config) as string;
            // Calls the config's four-string write method with the two keys, the value, and the
            // config's own path. The value is formatted with the invariant culture so that 3 is
            // written as "3" in every locale.
            config.GetType().GetMethod("̂̒̇",Flags,null,new[]{typeof(string),typeof(string),typeof(string),typeof(string)},null).Invoke(config,new object[]{independent,external,value.ToString(CultureInfo.InvariantCulture),path});
        }
        /// <summary>
        /// Uses the same path field and write method names that Persist uses, so captured state and
        /// writes refer to one store.
        /// </summary>
        private static readonly NibConfigPersistence.Schema Persistence=new NibConfigPersistence.Schema{iniType=BatmanMenuPersistence.IniType,pathField="̂̒̋",read="̂̒̆",write="̂̒̇",externalPath=true};
    }
}

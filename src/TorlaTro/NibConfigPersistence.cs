/*
 * Captures one setting held by an ini-like object reached through reflection, records its current
 * text, and can write that text back later. Capture, CaptureDirect and CaptureNamed find the ini
 * object through a provider method or a field. CaptureIni then looks up the path field and the
 * read and write methods that a Schema names, and stores them in a State together with the value
 * read. Raw, Restore and Matches all run Guard, which checks that the path, source arguments and
 * ini object are unchanged since capture. Rollback runs the caller's steps, then restores each
 * state, and throws once at the end if anything failed.
 */
namespace TorlaTro;

internal static class NibConfigPersistence
{
    /// <summary>
    /// Every reflective lookup uses these flags, so public and private instance members are found
    /// but static ones are not.
    /// </summary>
    private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Passed to the read method as its third argument; a read result equal to it counts as an
    /// unknown state.
    /// </summary>
    private const string Missing = "__LANLEFEN_PERSISTED_MISSING__";

    /// <summary>
    /// argument0 and argument1, when not null, name string fields on the entry that supply the read
    /// and write keys. providerBool selects a provider taking one bool, and externalPath adds the
    /// path as a fourth read and write argument.
    /// </summary>
    internal sealed class Schema { public string entryType, provider, iniType, pathField, read, write, argument0, argument1; public bool providerBool, externalPath; }
    /// <summary>
    /// Argument0 and Argument1 are the keys actually used for read and write, while SourceArgument0
    /// and SourceArgument1 keep the values found at capture for Guard to compare. Before is the
    /// text that Restore writes back.
    /// </summary>
    internal sealed class State { internal object Entry, Ini; internal Schema Schema; internal System.Reflection.FieldInfo PathField; internal System.Reflection.MethodInfo Read, Write, Provider; internal string IniField, Path, Argument0, Argument1, SourceArgument0, SourceArgument1, Before; }
    /// <summary>
    /// Throws instead of returning null when the field is absent, so a renamed field surfaces as a
    /// schema change.
    /// </summary>
    private static object Field(object owner,string name){ var f=owner.GetType().GetField(name,All); if(f==null) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED"); return f.GetValue(owner); }
    /// <summary>
    /// Passes false to the provider when it takes a bool, and requires both the declared return
    /// type and the runtime type to equal iniType. Only this path sets Provider, so Guard calls it
    /// again on each later access and requires the same instance back.
    /// </summary>
    internal static State Capture(object entry,Schema schema)
    {
        if(entry==null||schema==null||entry.GetType().FullName!=schema.entryType) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        var provider=entry.GetType().GetMethod(schema.provider,All,null,schema.providerBool?new[]{typeof(bool)}:System.Type.EmptyTypes,null);
        if(provider==null||provider.ReturnType.FullName!=schema.iniType) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        var ini=provider.Invoke(entry,schema.providerBool?new object[]{false}:null);
        if(ini==null||ini.GetType().FullName!=schema.iniType) throw new System.InvalidOperationException("OPTION_STATE_UNKNOWN");
        var o=CaptureIni(entry,ini,schema,null,null); o.Provider=provider; return o;
    }
    /// <summary>
    /// The ini object comes from a named field on the entry; non-null overrides replace the keys
    /// that would otherwise come from entry fields.
    /// </summary>
    internal static State CaptureDirect(object entry,string iniField,Schema schema,string argument0,string argument1)
    {
        if(entry==null||schema==null||entry.GetType().FullName!=schema.entryType) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        var ini=Field(entry,iniField); if(ini==null||ini.GetType().FullName!=schema.iniType) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED"); var o=CaptureIni(entry,ini,schema,argument0,argument1); o.IniField=iniField; return o;
    }
    /// <summary>
    /// Skips the entry type check but demands both arguments, so the owner can be any type that
    /// holds the ini field.
    /// </summary>
    internal static State CaptureNamed(object owner,string iniField,Schema schema,string argument0,string argument1)
    {
        if(owner==null||schema==null||string.IsNullOrEmpty(argument0)||string.IsNullOrEmpty(argument1)) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        var ini=Field(owner,iniField); if(ini==null||ini.GetType().FullName!=schema.iniType) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED"); var o=CaptureIni(owner,ini,schema,argument0,argument1); o.IniField=iniField; return o;
    }
    private static State CaptureIni(object entry,object ini,Schema schema,string override0,string override1)
    {
        // The path field may be declared as string or object, but its value must be a non-blank
        // string.
        var pathField=ini.GetType().GetField(schema.pathField,All); if(pathField==null||(pathField.FieldType!=typeof(string)&&pathField.FieldType!=typeof(object))) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        var path=pathField.GetValue(ini) as string; if(string.IsNullOrWhiteSpace(path)) throw new System.InvalidOperationException("OPTION_STATE_UNKNOWN");
        var read=ini.GetType().GetMethod(schema.read,All,null,schema.externalPath?new[]{typeof(string),typeof(string),typeof(string),typeof(string)}:new[]{typeof(string),typeof(string),typeof(string)},null); var write=ini.GetType().GetMethod(schema.write,All,null,schema.externalPath?new[]{typeof(string),typeof(string),typeof(string),typeof(string)}:new[]{typeof(string),typeof(string),typeof(string)},null);
        if(read==null||read.ReturnType!=typeof(string)||write==null||write.ReturnType!=typeof(void)) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED");
        // When the schema names no field, the override becomes the source; otherwise the entry
        // field is read, and a non-string value becomes null and fails the next check.
        var sourceArgument0=schema.argument0==null?override0:Field(entry,schema.argument0) as string; var sourceArgument1=schema.argument1==null?override1:Field(entry,schema.argument1) as string;
        if(string.IsNullOrEmpty(sourceArgument0)||string.IsNullOrEmpty(sourceArgument1)) throw new System.InvalidOperationException("OPTION_STATE_UNKNOWN");
        // An override wins for the keys even when a schema field exists. Reading Before through
        // Raw makes capture fail if the setting cannot be read now.
        var s=new State{Entry=entry,Ini=ini,Schema=schema,PathField=pathField,Path=path,Read=read,Write=write}; s.Argument0=override0??sourceArgument0; s.Argument1=override1??sourceArgument1; s.SourceArgument0=sourceArgument0; s.SourceArgument1=sourceArgument1; s.Before=Raw(s); return s;
    }
    /// <summary>
    /// The ini and provider checks compare references, so a replacement ini object with equal
    /// contents still counts as a change.
    /// </summary>
    private static void Guard(State s){ if(!string.Equals(s.PathField.GetValue(s.Ini) as string,s.Path,System.StringComparison.Ordinal)||s.Schema.argument0!=null&&!object.Equals(Field(s.Entry,s.Schema.argument0),s.SourceArgument0)||s.Schema.argument1!=null&&!object.Equals(Field(s.Entry,s.Schema.argument1),s.SourceArgument1)||s.IniField!=null&&Field(s.Entry,s.IniField)!=s.Ini||s.Provider!=null&&s.Provider.Invoke(s.Entry,s.Schema.providerBool?new object[]{false}:null)!=s.Ini) throw new System.InvalidOperationException("OPTION_PERSISTENCE_SCHEMA_CHANGED"); }
    /// <summary>
    /// Guards both before and after the read, so a change made during the call is caught. A null
    /// result, Missing, or text of 499 characters or more throws.
    /// </summary>
    internal static string Raw(State s){ Guard(s); var r=s.Read.Invoke(s.Ini,s.Schema.externalPath?new object[]{s.Argument0,s.Argument1,Missing,s.Path}:new object[]{s.Argument0,s.Argument1,Missing}) as string; Guard(s); if(r==null||r==Missing||r.Length>=499) throw new System.InvalidOperationException("OPTION_STATE_UNKNOWN"); return r; }
    /// <summary>
    /// Writes Before, then reads it back through Raw; any difference throws.
    /// </summary>
    internal static void Restore(State s){ Guard(s); s.Write.Invoke(s.Ini,s.Schema.externalPath?new object[]{s.Argument0,s.Argument1,s.Before,s.Path}:new object[]{s.Argument0,s.Argument1,s.Before}); if(Raw(s)!=s.Before) throw new System.InvalidOperationException("OPTION_ROLLBACK_FAILED"); }
    internal static void Rollback(State state,params System.Action[] steps){ Rollback(new[]{state},steps); }
    /// <summary>
    /// Steps run before restores, and each one runs even if an earlier one threw; the individual
    /// exceptions are discarded in favour of one at the end.
    /// </summary>
    internal static void Rollback(State[] states,params System.Action[] steps){ bool failed=false; foreach(var step in steps) try{step.Invoke();}catch{failed=true;} foreach(var s in states)try{Restore(s);}catch{failed=true;} if(failed) throw new System.InvalidOperationException("OPTION_ROLLBACK_FAILED"); }
    internal static bool Matches(State s,object value){ return MatchesRaw(Raw(s),value); }
    /// <summary>
    /// Any exception during capture, including one thrown by the provider, yields false.
    /// </summary>
    internal static bool Available(object entry,Schema schema){ try{Capture(entry,schema);return true;}catch{return false;} }
    internal static bool MatchesRaw(string raw,object value)
    {
        if(value is string) return string.Equals(raw,(string)value,System.StringComparison.Ordinal);
        // Only booleans are trimmed. true matches "1" or "true" in any case, false matches "0" or
        // "false", and any other text is no match.
        if(value is bool){ var normalized=raw.Trim(); return (bool)value?normalized=="1"||normalized.Equals("true",System.StringComparison.OrdinalIgnoreCase):normalized=="0"||normalized.Equals("false",System.StringComparison.OrdinalIgnoreCase); }
        if(value==null) return false; var type=value.GetType();
        // Needs exactly three semicolon-separated parts, matched in turn against X, Y and Z, using
        // a property if one exists and a field otherwise; "1.5;2;3" against (1.5, 2, 3) compares
        // three floats.
        if(type.FullName=="GTA.Math.Vector3"){var p=raw.Split(';'); if(p.Length!=3)return false;int i=0;foreach(var name in new[]{"X","Y","Z"}){var prop=type.GetProperty(name,All);var component=prop!=null?prop.GetValue(value,null):type.GetField(name,All).GetValue(value);if(!MatchesRaw(p[i++],component))return false;}return true;}
        // Enum.Parse is case-sensitive and also accepts numeric text; a parse error gives false.
        if(type.IsEnum){try{return object.Equals(System.Enum.Parse(type,raw,false),value);}catch(System.ArgumentException){return false;}catch(System.OverflowException){return false;}}
        // Floating values try the current culture, then the invariant one, and NaN or infinity
        // never matches. Raw "1.5" against 1.5f parses to 1.5, converts to 1.5f and matches. Other
        // types go through long, so "300" against a byte overflows and yields false; a non-numeric
        // type causes an invalid cast and also yields false.
        try{if(value is float||value is double){double parsed;if(!double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out parsed)&&!double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out parsed))return false;if(double.IsNaN(parsed)||double.IsInfinity(parsed))return false;return object.Equals(System.Convert.ChangeType(parsed,type,System.Globalization.CultureInfo.InvariantCulture),value);}long parsedLong;if(!long.TryParse(raw,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.CurrentCulture,out parsedLong))return false;return object.Equals(System.Convert.ChangeType(parsedLong,type,System.Globalization.CultureInfo.InvariantCulture),value);}catch(System.OverflowException){return false;}catch(System.InvalidCastException){return false;}
    }
}

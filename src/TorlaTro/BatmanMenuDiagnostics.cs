using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TorlaTro
{
    // Exposes only a tiny whitelist of config/animation primitive fields.
    internal static class BatmanMenuDiagnostics
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private const string ConfigType = "̃̋̂.̃̋́+̊̆̒";
        private const string WheelType = "̘̆.̘̅+̖̈̆";

        private static object Read(object owner, string name)
        {
            return owner.GetType().GetField(name, Flags).GetValue(owner);
        }

        private static string Code(string name)
        {
            string b = "";
            foreach (char c in name) b += ((int)c).ToString("x4");
            return b;
        }

        private static bool Sensitive(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            string[] words = {"patreon","password","activation","login","token","license","email","e-mail"};
            foreach (string w in words) if (s.Contains(w)) return true;
            return false;
        }

        private static object Primitive(object x)
        {
            if (x is bool || x is int || x is float || x is double || x is byte || x is short) return x;
            if (x != null && x.GetType().IsEnum) return x;
            return null;
        }

        private static object Config(object config)
        {
            var l = new List<object>();
            var list = Read(config, "̘̊̇") as IList; if (list == null) return l;
            foreach (var e in list)
            {
                string label = Read(e, "̗̌̇") as string, section = Read(e, "̗̌̆") as string;
                if (Sensitive(label) || Sensitive(section)) continue;
                object o = Read(e, "̗̌̈");
                var d = new Dictionary<string, object>{{"key",label??""},{"section",section??""},{"kind",Read(e,"̗̌̃").ToString()}};
                object prim = Primitive(Read(e, "̗̌́")); if (prim != null) d.Add("value", prim);
                if (o != null) { d.Add("label", Read(o,"̉̌̉")); d.Add("rangeEnabled", Read(o,"̉̌̏")); d.Add("min", Read(o,"̉̌̒")); d.Add("max", Read(o,"̉̌̓")); d.Add("step", Read(o,"̉̌̑")); }
                l.Add(d); if (l.Count >= 1024) break;
            }
            return l;
        }

        private static object Wheel(object wheel)
        {
            var anims = new List<object>();
            foreach (var a in (IList)Read(wheel,"̈̊̈")) {
                var poses = new List<object>();
                foreach (var p in (IList)Read(a,"̌̎̌")) {
                    var frames = Read(p,"̌̍̂") as IList;
                    var labels = new List<string>(); if (frames != null) foreach (var f in frames) labels.Add(f as string ?? "");
                    poses.Add(new { section=Read(p,"̌̍̈"), frames=string.Join(" ",labels), duration=Read(p,"̌̍̀"), interval=Read(p,"̌̍̊"), @loop=Read(p,"̌̍̋"), extended=Read(p,"̌̍́")!=null });
                }
                anims.Add(new { name=Read(a,"̌̎̋"), wait=Read(a,"̌̎̍"), poses=poses });
            }
            return new { name=Read(wheel,"̈̋̅"), well=Read(wheel,"̈̋̄"), animations=anims };
        }

        internal static object Snapshot(object script)
        {
            var d = new Dictionary<string, object>();
            d.Add("releaseOwnership", BatmanMenuRelease.OwnershipSnapshot(script));
            try {
                d.Add("aiLabels", new [] { BatmanMenuBindings.Decode(script, 1851208808, "m_b53a85fd1cb641e6823ee2e9a2140266"), BatmanMenuBindings.Decode(script, 902038563, "m_b0e1eb8593214283aa91c8f7ae42ab5c"), BatmanMenuBindings.Decode(script, 1557813160, "m_be1ca1939d94477cad1eedde9d9521a5") });
                var handlers = new List<object>();
                var methodFields = new [] { new [] {"̏̂̀","̏̂́"}, new [] {"̖̏̀","̗̏̀"}, new [] {"̘̎̃","̘̎̄"}, new [] {"̘̎̋","̘̎̌"},
                    new [] {"̏̀̒","̏̀̓"}, new [] {"̘̎̍","̘̎̎"}, new [] {"̗̎̌","̗̎̍"}, new [] {"̘̎̑","̘̎̒"}, new [] {"̘̎̏","̘̎̐"}, new [] {"̘̗̎","̘̘̎"} };
                foreach (var pair in methodFields) {
                    var type = script.GetType().Assembly.GetType(pair[0], true);
                    var field = type.GetField(pair[1], Flags);
                    var dlg = field.GetValue(null) as Delegate;
                    if (dlg != null) handlers.Add(new { field=Code(pair[0])+":"+Code(pair[1]), method=Code(dlg.Method.Name), token=dlg.Method.MetadataToken });
                }
                d.Add("dispatcherMethods", handlers);
                var owners = new List<object>{script}; object controller=Read(script,"̒̈"); if (controller!=null) owners.Add(controller);
                foreach (var owner in owners) foreach (FieldInfo f in owner.GetType().GetFields(Flags)) if (!f.IsStatic) {
                    object v=f.GetValue(owner); if (v==null) continue;
                    string key=(owner==script?"script:":"controller:")+Code(f.Name);
                    if (v.GetType().FullName==ConfigType) d.Add(key,Config(v)); if (v.GetType().FullName==WheelType) d.Add(key,Wheel(v));
                }
            } catch (Exception e) { d.Add("error", e.GetType().Name+":"+e.Message); }
            return d;
        }
    }
}

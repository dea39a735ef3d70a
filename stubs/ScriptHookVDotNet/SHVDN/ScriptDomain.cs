// Stand-in for ScriptHookVDotNet's internal SHVDN.ScriptDomain and SHVDN.Script, which
// TorlaTro reaches by reflection. It loads scripts/*.dll from a game folder, creates each
// GTA.Script subclass with its Filename set and ticks each at its Interval, as the host does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SHVDN
{
    public sealed class Script
    {
        // The real host queues key events here and hands them to the script on its next tick.
        private readonly ConcurrentQueue<Tuple<bool, KeyEventArgs>> _keyboardEvents = new ConcurrentQueue<Tuple<bool, KeyEventArgs>>();
        private DateTime _nextTick = DateTime.MinValue;

        internal Script(string filename, GTA.Script instance)
        {
            Filename = filename;
            ScriptInstance = instance;
        }

        public string Filename { get; }

        public GTA.Script ScriptInstance { get; }

        internal void DoTick()
        {
            if (DateTime.UtcNow < _nextTick) return;
            _nextTick = DateTime.UtcNow.AddMilliseconds(ScriptInstance.Interval);
            while (_keyboardEvents.TryDequeue(out Tuple<bool, KeyEventArgs> e))
                ScriptInstance.RaiseKey(e.Item1, e.Item2);
            // The tick runs inline on the caller's thread in this stub, unlike the host, which
            // runs each script on its own thread so that the script can Wait.
            ScriptInstance.RaiseTick();
        }
    }

    public sealed class ScriptDomain
    {
        private readonly List<Script> _scripts = new List<Script>();

        public ScriptDomain(string gameFolder)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            CurrentDomain = this;
        }

        public static ScriptDomain CurrentDomain { get; private set; }

        public string GameFolder { get; }

        public Script[] RunningScripts
        {
            get { lock (_scripts) return _scripts.ToArray(); }
        }

        public static event Action<string> Message;

        internal static void Print(string text)
        {
            Message?.Invoke(text);
        }

        // Loads every scripts/*.dll of the game folder and starts its scripts.
        public void Start()
        {
            string folder = Path.Combine(GameFolder, "scripts");
            if (!Directory.Exists(folder)) return;
            // Only compiled .dll files are loaded here, all into the current domain; the host also
            // compiles .cs and .vb script sources found in the same folder.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception ex) { Print("[SHVDN] failed to load " + file + ": " + ex.Message); continue; }
                foreach (Type type in types)
                    if (type.IsSubclassOf(typeof(GTA.Script)) && !type.IsAbstract)
                        Instantiate(type, file);
            }
        }

        public GTA.Script Instantiate(Type type, string filename)
        {
            GTA.Script.CreatingFilename = filename;
            try
            {
                var instance = (GTA.Script)Activator.CreateInstance(type, true);
                lock (_scripts) _scripts.Add(new Script(filename, instance));
                Print("[SHVDN] started script " + type.FullName);
                return instance;
            }
            catch (Exception ex)
            {
                Print("[SHVDN] failed to start " + type.FullName + ": " + (ex.InnerException ?? ex).Message);
                return null;
            }
            finally
            {
                GTA.Script.CreatingFilename = null;
            }
        }

        // A script whose tick throws is aborted, as the host does.
        public void DoTick()
        {
            foreach (Script script in RunningScripts)
            {
                try { script.DoTick(); }
                catch (Exception ex)
                {
                    Print("[SHVDN] " + script.ScriptInstance.GetType().FullName + " aborted: " + (ex.InnerException ?? ex).Message);
                    Abort(script);
                }
            }
        }

        public void Abort()
        {
            foreach (Script script in RunningScripts) Abort(script);
        }

        private void Abort(Script script)
        {
            lock (_scripts) _scripts.Remove(script);
            try { script.ScriptInstance.RaiseAborted(); }
            catch (Exception ex) { Print("[SHVDN] abort of " + script.ScriptInstance.GetType().FullName + " failed: " + ex.Message); }
        }
    }
}

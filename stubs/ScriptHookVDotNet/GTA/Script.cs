// Stand-in for ScriptHookVDotNet's GTA.Script: GTA V and ScriptHookVDotNet are a host program
// these machines lack. Only the members TorlaTro calls; SHVDN.ScriptDomain drives them.
using System;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        [ThreadStatic] internal static string CreatingFilename;

        protected Script()
        {
            Filename = CreatingFilename;
        }

        public int Interval { get; set; }

        public string Filename { get; private set; }

        public event EventHandler Tick;
        public event EventHandler Aborted;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        // The real host pauses the script's fiber while the game runs; the stand-in has no
        // other fiber to run, so it only lets the time pass.
        public static void Wait(int ms)
        {
            Thread.Sleep(System.Math.Max(0, ms));
        }

        /// <summary>
        /// Only gives up the time slice here; ScriptHookVDotNet instead pauses the script until its
        /// next tick.
        /// </summary>
        public static void Yield()
        {
            Thread.Sleep(0);
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKey(bool down, KeyEventArgs args)
        {
            (down ? KeyDown : KeyUp)?.Invoke(this, args);
        }
    }
}

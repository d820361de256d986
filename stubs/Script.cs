/*
 * Stand-in for ScriptHookVDotNet's Script base class, not the real library: the events a script
 * subscribes to, raised by the host (Host.cs) as ScriptHookVDotNet raises them for a loaded script.
 */
using System;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        /// <summary>
        /// Lets one game frame pass inside a handler: what was asked to stream in is loaded.
        /// </summary>
        public static void Yield() => Host.StreamIn();

        internal void OnTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void OnKey(Keys key, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, new KeyEventArgs(key));
        internal void OnAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }
}

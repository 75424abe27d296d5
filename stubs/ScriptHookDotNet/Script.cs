// Stand-in for ScriptHookDotNet's script base and timer, with what a host needs to drive them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace GTA
{
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    public abstract class Script
    {
        [ThreadStatic] private static Script current;
        private readonly List<Timer> timers = new List<Timer>();

        protected Script() { current = this; }

        /// <summary>Milliseconds between two Tick events.</summary>
        public int Interval { get; set; }
        public Player Player => Game.LocalPlayer;

        public event EventHandler Tick;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<GraphicsEventArgs> PerFrameDrawing;

        internal static void Register(Timer timer) => current?.timers.Add(timer);

        // What the host calls, on the script's thread.
        public void TickTimers() { foreach (Timer timer in timers.ToArray()) timer.Update(); }
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
        public void RaisePerFrameDrawing(Graphics graphics) => PerFrameDrawing?.Invoke(this, new GraphicsEventArgs(graphics));
    }

    /// <summary>
    /// ElapsedTime counts from the last Start and stands still after Stop; while running, Tick is
    /// raised by the script each time another Interval has passed.
    /// </summary>
    public class Timer
    {
        private readonly Stopwatch clock = new Stopwatch();
        private int lastTick;

        public Timer(int interval)
        {
            Interval = interval;
            Script.Register(this);
        }

        public int Interval { get; set; }
        public int ElapsedTime => (int)clock.ElapsedMilliseconds;
        public event EventHandler Tick;

        public void Start()
        {
            clock.Restart();
            lastTick = 0;
        }

        public void Stop() => clock.Stop();

        internal void Update()
        {
            if (!clock.IsRunning || ElapsedTime - lastTick < Interval)
                return;
            lastTick += Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Base class that builds Main through the script host and drives it with key, tick and draw events
 * as the host would. The constructor swaps Console output for a StringWriter that tests read
 * through Output, and Dispose puts the old writer back. Because the console and menu state are
 * shared, the assembly attribute runs the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ChaosIVTwitchEditionReloaded;
using NativeUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosIVTwitchEditionReloaded.Tests
{
    /// <summary>Creates Main as the script host does and drives it as the host would.</summary>
    public abstract class MainTest : IDisposable
    {
        private readonly TextWriter oldConsole = Console.Out;
        private readonly StringWriter console = new StringWriter();
        protected readonly Main main;

        protected MainTest()
        {
            // Wrapped with TextWriter.Synchronized because other threads also write to the
            // console.
            Console.SetOut(TextWriter.Synchronized(console));
            // Menus are closed first so one test's open menu does not carry into the next.
            UIMenu.HideAllMenus();
            main = CreateMain();
        }

        /// <summary>
        /// Single throws unless the assembly yields exactly one script.
        /// </summary>
        internal static Main CreateMain() => (Main)ScriptHost.Program.LoadScripts(typeof(Main).Assembly.Location).Single();

        protected string Output => console.ToString();

        protected void Press(params Keys[] keys)
        {
            foreach (Keys key in keys)
                main.RaiseKeyDown(key);
        }

        /// <summary>Raises Tick until the condition holds.</summary>
        protected void TickUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test once five seconds pass, ticking every 10 ms until then.
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                main.RaiseTick();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads a private instance field declared on the owner's runtime type.
        /// </summary>
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        protected static ChaosEffects.Effect Effect(string name) => ChaosEffects.GetEffect(name);

        public virtual void Dispose()
        {
            Console.SetOut(oldConsole);
        }
    }
}

// The mod's start: does the script hook's part and no more. It loads a script assembly, creates
// each Script in it, then on this thread ticks their timers, raises Tick every Interval ms and
// PerFrameDrawing every frame, and turns each line of standard input into a KeyDown
// (a System.Windows.Forms.Keys name). "frame PATH.png" saves the last frame; end of input ends it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;

namespace ScriptHost
{
    public static class Program
    {
        private const int FrameTime = 33;

        /// <summary>Creates each Script of the assembly, as the script hook does.</summary>
        public static Script[] LoadScripts(string assemblyPath)
        {
            return Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(type => typeof(Script).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (Script)Activator.CreateInstance(type))
                .ToArray();
        }

        public static void Main(string[] args)
        {
            Script[] scripts = LoadScripts(args.Length > 0 ? args[0] : "ChaosIVTwitchEditionReloaded.net.dll");
            Console.WriteLine($"ScriptHost: {scripts.Length} script(s) running; type a key name, \"frame PATH.png\", or end the input.");

            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    input.Add(line.Trim());
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            var frame = new Bitmap(Game.Resolution.Width, Game.Resolution.Height);
            var graphics = new GTA.Graphics(frame);
            var clock = Stopwatch.StartNew();
            long[] nextTick = new long[scripts.Length];

            while (!input.IsCompleted)
            {
                // One line a frame, so that what a key does is drawn before the next line.
                if (input.TryTake(out string command))
                {
                    if (command.StartsWith("frame "))
                        frame.Save(command.Substring(6).Trim(), ImageFormat.Png);
                    else if (Enum.TryParse(command, true, out Keys key))
                        foreach (Script script in scripts)
                            script.RaiseKeyDown(key);
                    else if (command.Length > 0)
                        Console.WriteLine($"ScriptHost: unknown key '{command}'.");
                }

                for (int i = 0; i < scripts.Length; i++)
                {
                    scripts[i].TickTimers();
                    if (clock.ElapsedMilliseconds >= nextTick[i])
                    {
                        nextTick[i] = clock.ElapsedMilliseconds + scripts[i].Interval;
                        scripts[i].RaiseTick();
                    }
                }

                using (var clear = System.Drawing.Graphics.FromImage(frame))
                    clear.Clear(Color.DimGray);
                foreach (Script script in scripts)
                    script.RaisePerFrameDrawing(graphics);

                Thread.Sleep(FrameTime);
            }
        }
    }
}

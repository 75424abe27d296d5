// Stand-in for GTA IV and its script hook (ScriptHookDotNet): not a simulation of the game, only a
// world with the player and a few peds so that the mod's code can run. Every native call and every
// change to the world is echoed to the console as one line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GTA
{
    public enum GameEpisode { GTAIV, TLAD, TBOGT }

    public enum Weather { Sunny, ThunderStorm }

    public class GameConsole
    {
        /// <summary>
        /// Writes to standard output here, not to the game's console.
        /// </summary>
        public void Print(string text) => System.Console.WriteLine(text);
    }

    public static class Game
    {
        public static readonly GameConsole Console = new GameConsole();
        public static GameEpisode CurrentEpisode { get; } = GameEpisode.GTAIV;
        /// <summary>
        /// Fixed at 1920 by 1080 here, whatever screen the game runs on.
        /// </summary>
        public static Size Resolution { get; } = new Size(1920, 1080);
        public static Player LocalPlayer { get; } = new Player();
        public static Camera CurrentCamera { get; } = new Camera();

        public static void DisplayText(string text, int duration) => System.Console.WriteLine($"[DisplayText {duration} ms] {text}");
    }

    public static class World
    {
        /// <summary>
        /// This list is the whole world here: no ped is ever added or removed, so GetPeds only ever
        /// finds these four.
        /// </summary>
        private static readonly List<Ped> peds = new List<Ped>
        {
            Game.LocalPlayer.Character,
            new Ped(new Vector3(5f, 5f, 0f)),
            new Ped(new Vector3(-8f, 3f, 0f)),
            new Ped(new Vector3(300f, 0f, 0f)),
        };
        private static Weather weather = Weather.Sunny;
        private static TimeSpan currentDayTime = new TimeSpan(12, 0, 0);

        public static Weather Weather
        {
            get => weather;
            set { weather = value; Echo($"World.Weather = {value}"); }
        }

        public static TimeSpan CurrentDayTime
        {
            get => currentDayTime;
            set { currentDayTime = value; Echo($"World.CurrentDayTime = {value:hh\\:mm}"); }
        }

        public static Ped[] GetPeds(Vector3 position, float radius) =>
            peds.Where(p => Vector3.Distance(p.Position, position) <= radius).ToArray();

        public static Vehicle CreateVehicle(string model, Vector3 position)
        {
            Echo($"World.CreateVehicle({model}, {position})");
            return new Vehicle { Position = position };
        }

        internal static void Echo(string line) => System.Console.WriteLine("[GTA] " + line);
    }

    public class Player
    {
        private bool canControlRagdoll;

        public Ped Character { get; } = new Ped(new Vector3(), "Player");

        public bool CanControlRagdoll
        {
            get => canControlRagdoll;
            set { canControlRagdoll = value; World.Echo($"Player.CanControlRagdoll = {value}"); }
        }
    }

    public class Ped
    {
        private static int count;
        private readonly string name;
        private Vector3 position;

        public Ped(Vector3 position, string name = null)
        {
            this.position = position;
            this.name = name ?? "Ped" + ++count;
        }

        public Vector3 Position
        {
            get => position;
            set { position = value; World.Echo($"{this}.Position = {value}"); }
        }

        public Vector3 Direction { get; } = new Vector3(1f, 0f, 0f);
        /// <summary>
        /// Never set here, so it stays null and isInVehicle is always false.
        /// </summary>
        public Vehicle CurrentVehicle { get; }

        /// <summary>
        /// Always true here, even where the game would report a ped as gone.
        /// </summary>
        public bool Exists() => true;
        public bool isInVehicle() => CurrentVehicle != null;
        public override string ToString() => name;
    }

    public class Vehicle
    {
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; } = new Vector3(0f, 1f, 0f);
    }

    public class Camera
    {
        public override string ToString() => "GameCam";
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 Multiply(Vector3 v, float scale) => new Vector3(v.X * scale, v.Y * scale, v.Z * scale);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}

namespace GTA.Native
{
    public static class Function
    {
        /// <summary>Calls a game native; here it is only echoed.</summary>
        public static void Call(string name, params object[] arguments) =>
            System.Console.WriteLine($"[GTA] {name}({string.Join(", ", arguments)})");
    }
}

/*
 * Builds the mod's catalogue of chaos effects and the overlay flags those effects toggle. Init
 * resets the flags and creates the Effects list. AddEffects then fills that list through Add, so
 * Init must run first, and RemoveDisabledEffects only has something to drop after AddEffects. Each
 * effect is a bundle of Start, Stop and Loop delegates plus an optional Timer; other code runs the
 * delegates and reads the public static flags to draw. Lookup by name, the random pick by type and
 * the menu builder all walk the same list.
 */
using GTA;
using GTA.Native;
using INIController;
using NativeUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChaosIVTwitchEditionReloaded
{
    public static class ChaosEffects
    {
        public class Effect
        {
            /// <summary>
            /// Builds the NativeUI menu item id, as "nUIEffect" followed by this number.
            /// </summary>
            public int ID;
            /// <summary>
            /// Serves as the key for GetEffect, for other effects' Conflicts, and for this effect's
            /// entry in the settings file's [Effects] section.
            /// </summary>
            public string Name;
            public EffectType Type;
            /// <summary>Null for an effect that happens once; a timed effect runs until it elapses.</summary>
            public Timer Timer;
            public Action Start;
            public Action Stop;
            /// <summary>Runs on every tick while the effect is active.</summary>
            public Action Loop;
            /// <summary>Names of the effects that are torn down before this one starts.</summary>
            public string[] Conflicts;

            /// <summary>
            /// Every type except Meta may be offered to viewers.
            /// </summary>
            public bool CanBeSentToVotingWindow => Type != EffectType.Meta;
        }

        public static class EffectOptions
        {
            public static int metaEffectTimerInterval;

            public static void LoadSettings()
            {
                // The value is read from [EffectOptions] MetaEffectInterval, defaulting to 120000;
                // int.Parse throws on a value that is not a whole number.
                metaEffectTimerInterval = int.Parse(Ini.ReadValueFromFile("EffectOptions", "MetaEffectInterval", "120000", ModSettings.path));
            }
        }

        /// <summary>
        /// Timed effects pass this to their Timer, and also to the drunk and camera-shake natives,
        /// so the two run for the same length.
        /// </summary>
        private const int TimedEffectDuration = 60000;
        private const int ShortEffectDuration = 10000;
        /// <summary>
        /// The fake effects compare their Timer's ElapsedTime against this, so the faked part ends
        /// after 3000 of their 10000.
        /// </summary>
        private const int FakeEffectDelay = 3000;
        /// <summary>
        /// The height is added to the player's Z coordinate.
        /// </summary>
        private const float SkyHeight = 200f;

        private static readonly Random random = new Random();
        /// <summary>
        /// Set by AddEpisodeStuff; Spawn Random Vehicle indexes it, so that method must run before
        /// the effect starts.
        /// </summary>
        private static string[] vehicleModels;
        /// <summary>
        /// Records whether Fake Teleport has raised the player, so the player is lowered only once
        /// and only after being raised.
        /// </summary>
        private static bool fakeTeleported;

        public static List<Effect> Effects;

        // Overlay state, drawn by Main
        public static bool IsPortraitMode;
        public static bool IsBlind;
        public static bool NoHud;
        public static bool ShowTimerBar;
        public static int BladeHungerAlpha;
        public static bool DisplayFakeCrashEffectName;
        public static bool ShowFakeCrashBlackScreen;
        public static string TeleportName;

        public static void Init()
        {
            Effects = new List<Effect>();
            IsPortraitMode = false;
            IsBlind = false;
            NoHud = false;
            ShowTimerBar = true;
            BladeHungerAlpha = 0;
            DisplayFakeCrashEffectName = false;
            ShowFakeCrashBlackScreen = false;
            TeleportName = "";
            fakeTeleported = false;
        }

        public static void AddEpisodeStuff()
        {
            switch (Game.CurrentEpisode)
            {
                case GameEpisode.TLAD: vehicleModels = new[] { "HEXER", "ANGEL", "LYCAN", "DIABOLUS" }; break;
                case GameEpisode.TBOGT: vehicleModels = new[] { "BULLET2", "F620", "SERRANO", "APC" }; break;
                default: vehicleModels = new[] { "INFERNUS", "TURISMO", "BANSHEE", "SULTAN" }; break;
            }
        }

        public static void AddEffects()
        {
            // Every lambda below uses this one Ped, read when AddEffects runs.
            Ped player = Game.LocalPlayer.Character;

            Add(0, "Portrait Mode", EffectType.Misc, TimedEffectDuration, () => IsPortraitMode = true, () => IsPortraitMode = false);
            Add(1, "Blind", EffectType.Misc, TimedEffectDuration, () => IsBlind = true, () => IsBlind = false);
            Add(2, "No HUD", EffectType.Misc, TimedEffectDuration, () => NoHud = true, () => NoHud = false);
            Add(3, "Hide Timer Bar", EffectType.Meta, TimedEffectDuration, () => ShowTimerBar = false, () => ShowTimerBar = true);
            // Start is null, and each tick adds 5 to the alpha, capped at 255: from 0 it takes 51
            // ticks (5 × 51 = 255).
            Add(4, "Blade Hunger", EffectType.Player, TimedEffectDuration, null, () => BladeHungerAlpha = 0,
                () => BladeHungerAlpha = Math.Min(255, BladeHungerAlpha + 5));
            Add(5, "Drunk Player", EffectType.Player, TimedEffectDuration, () => GTANative.SetPedIsDrunk(player, TimedEffectDuration),
                () => Function.Call("SET_PED_IS_DRUNK", player, false));
            // A duration of 0 gives no Timer, so this is a one-shot effect; it affects peds within
            // 50 units, excluding the player.
            Add(6, "Drunk Peds", EffectType.Ped, 0, () =>
            {
                foreach (Ped ped in World.GetPeds(player.Position, 50f))
                    if (ped != player)
                        GTANative.SetPedIsDrunk(ped, TimedEffectDuration);
            });
            Add(7, "Earthquake", EffectType.Misc, TimedEffectDuration,
                () => GTANative.SetCamComponentShake(Game.CurrentCamera, CameraShakeType.Vertical, CameraShakeBehaviour.Constant, TimedEffectDuration, 1.5f, 10f, 0f),
                () => GTANative.SetCamComponentShake(Game.CurrentCamera, CameraShakeType.Vertical, CameraShakeBehaviour.Constant, 0, 0f, 0f, 0f));
            Add(8, "Spawn Random Vehicle", EffectType.Vehicle, 0,
                () => World.CreateVehicle(vehicleModels[random.Next(vehicleModels.Length)], GTANative.GetPositionInFrontOfPed(player)));
            Add(9, "Thunderstorm", EffectType.Weather, 0, () => World.Weather = Weather.ThunderStorm);
            // Each tick moves the clock forward 2 minutes, wrapping at 1440: at 1439 minutes,
            // (1439 + 2) % 1440 gives 1.
            Add(10, "Timelapse", EffectType.Time, TimedEffectDuration, null, null,
                () => World.CurrentDayTime = TimeSpan.FromMinutes((World.CurrentDayTime.TotalMinutes + 2) % (24 * 60)));
            // Add takes no conflicts, so they are set on the returned effect; starting Midnight
            // tears down Timelapse.
            Add(11, "Midnight", EffectType.Time, 0, () => World.CurrentDayTime = TimeSpan.Zero).Conflicts = new[] { "Timelapse" };
            Add(12, "Teleport Into The Sky", EffectType.Player, 0, () => MoveUp(player, SkyHeight));

            // Shows itself as "Teleport Into The Sky", then brings the player back down.
            Effect fakeTeleport = Add(154, "Fake Teleport", EffectType.Player, ShortEffectDuration, () =>
            {
                // While the effect is active, the name shown is the real teleport's name.
                TeleportName = "Teleport Into The Sky";
                if (!fakeTeleported)
                    MoveUp(player, SkyHeight);
                fakeTeleported = true;
            }, () => EndFakeTeleport(player));
            // Loop is set after Add because the lambda reads fakeTeleport.Timer, and a local
            // variable cannot be used inside its own initializer.
            fakeTeleport.Loop = () =>
            {
                // After 3 seconds the player is lowered once, and later ticks only reset the name;
                // Stop then calls EndFakeTeleport again, which does nothing more because the flag
                // is already false.
                if (fakeTeleport.Timer.ElapsedTime > FakeEffectDelay)
                    EndFakeTeleport(player);
            };

            // A black screen as if the game had crashed; the effect's name shows once it lifts.
            Effect fakeCrash = Add(112, "Fake Crash", EffectType.Misc, ShortEffectDuration, () => SetFakeCrash(true), () => SetFakeCrash(false));
            // Set after Add for the same reason as fakeTeleport.Loop; after 3 seconds the black
            // screen lifts and the name shows, although the effect stays active until its 10
            // seconds run out.
            fakeCrash.Loop = () =>
            {
                if (fakeCrash.Timer.ElapsedTime > FakeEffectDelay)
                    SetFakeCrash(false);
            };
        }

        private static Effect Add(int id, string name, EffectType type, int duration, Action start, Action stop = null, Action loop = null)
        {
            // A duration above 0 creates a Timer and makes the effect timed; a duration of 0 or
            // less gives a one-shot effect.
            Effect effect = new Effect
            {
                ID = id,
                Name = name,
                Type = type,
                Timer = duration > 0 ? new Timer(duration) : null,
                Start = start,
                Stop = stop,
                Loop = loop
            };
            Effects.Add(effect);
            // The effect is returned so that callers can attach a Loop or Conflicts that refer to
            // it.
            return effect;
        }

        private static void MoveUp(Ped ped, float height)
        {
            // A negative height moves the ped down.
            ped.Position = Vector3.Add(ped.Position, new Vector3(0f, 0f, height));
        }

        /// <summary>
        /// Both the Loop and Stop of Fake Teleport call this, and the fakeTeleported flag makes the
        /// downward move happen once.
        /// </summary>
        private static void EndFakeTeleport(Ped player)
        {
            if (fakeTeleported)
                MoveUp(player, -SkyHeight);
            fakeTeleported = false;
            TeleportName = "Fake Teleport";
        }

        /// <summary>
        /// The two flags are always opposite: while crashed the screen is black and the name is
        /// hidden.
        /// </summary>
        private static void SetFakeCrash(bool crashed)
        {
            ShowFakeCrashBlackScreen = crashed;
            DisplayFakeCrashEffectName = !crashed;
        }

        /// <summary>
        /// Drops each effect that the settings file switches off in its [Effects] section.
        /// </summary>
        public static void RemoveDisabledEffects()
        {
            // Each effect's Name is looked up in [Effects], defaulting to "true"; bool.Parse
            // accepts only true or false in any case, and any other value throws.
            Effects.RemoveAll(effect => !bool.Parse(Ini.ReadValueFromFile("Effects", effect.Name, "true", ModSettings.path)));
        }

        public static void AddEffectsToNativeUIMenu(UIMenu menu)
        {
            foreach (Effect effect in Effects)
            {
                UIMenuItem item = new UIMenuItem("nUIEffect" + effect.ID, effect.Name, "Deploys this effect.", true);
                // A click is handled by Main.instance, which must exist before this runs.
                item.OnClick += Main.instance.NUIEffect_OnClick;
                menu.AddItem(item);
            }
        }

        public static Effect GetEffect(string name)
        {
            // Returns the first effect with exactly this name, or null if none matches, for
            // example one removed by RemoveDisabledEffects.
            return Effects.Find(effect => effect.Name == name);
        }

        public static Effect GetRandomEffect(EffectType type)
        {
            return GetRandomEffect(effect => effect.Type == type);
        }

        public static Effect GetRandomEffectWithExclusion(EffectType excludedType)
        {
            return GetRandomEffect(effect => effect.Type != excludedType);
        }

        private static Effect GetRandomEffect(Func<Effect, bool> filter)
        {
            List<Effect> candidates = Effects.Where(filter).ToList();
            // Returns null when no effect passes the filter; otherwise each candidate is equally
            // likely.
            return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
        }
    }
}

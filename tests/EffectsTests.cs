/*
 * Pins down how effects are deployed from the effects menu, filtered by the settings file and kept
 * in Main.RecentEffects. The menu test shows that a click only deploys while voting is allowed.
 * SettingsTests does not derive from MainTest, so it can write its own settings file into a
 * temporary folder and create Main with that folder as the working directory. DeployEffectTests
 * cover the list rules: no duplicates of a timed effect, conflicting effects removed, at most
 * three entries with an untimed one replaced first, null meaning a random non-Meta effect, expiry
 * on Tick, and the meta timer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NativeUI;
using NativeUI.UI;
using Xunit;

namespace ChaosIVTwitchEditionReloaded.Tests
{
    public class EffectsMenuTests : MainTest
    {
        [Fact]
        public void ClickingAnEffectDeploysItOnlyWhileVoting()
        {
            Press(Keys.F4, Keys.NumPad2, Keys.NumPad5, Keys.NumPad2);

            // The same click first fails with a console message and leaves the list empty; only
            // after allowVoting is set does it deploy Portrait Mode.
            Press(Keys.NumPad5);
            Assert.Contains("Could not deploy effect because the voting hasn't started yet.", Output);
            Assert.Empty(main.RecentEffects);

            main.allowVoting = true;
            Press(Keys.NumPad5);
            Assert.True(ChaosEffects.IsPortraitMode);
            Assert.Equal("Portrait Mode", Assert.Single(main.RecentEffects).Name);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void AnEffectSwitchedOffInTheSettingsFileIsNotListed()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The settings file switches off No HUD and nothing else.
            File.WriteAllText(Path.Combine(folder, ModSettings.path), "[Effects]\nNo HUD=false\n");
            string oldFolder = Directory.GetCurrentDirectory();
            // The file is written at the relative ModSettings.path inside the folder, so
            // CreateMain must run with that folder as the current directory.
            Directory.SetCurrentDirectory(folder);
            Main main;
            // The finally restores the working directory even if CreateMain throws.
            try
            {
                main = MainTest.CreateMain();
            }
            finally
            {
                Directory.SetCurrentDirectory(oldFolder);
            }

            Assert.Null(ChaosEffects.GetEffect("No HUD"));
            // Reads the menu's private item list through reflection.
            List<BaseElement> items = MainTest.Field<List<BaseElement>>(MainTest.Field<UIMenu>(main, "nUIEffectsMenu"), "items");
            // The first menu item is skipped; the rest must match the effect names in list order,
            // so No HUD has no menu entry either.
            Assert.Equal(ChaosEffects.Effects.Select(effect => effect.Name), items.Skip(1).Select(item => item.Text));
            Assert.Equal(14, ChaosEffects.Effects.Count);
            // The missing settings fall back to the defaults.
            Assert.Equal(Keys.F4, ModSettings.openMenuKey);
        }
    }

    public class DeployEffectTests : MainTest
    {
        [Fact]
        public void ATimedEffectDeployedAgainIsNotAddedTwice()
        {
            // Deploying Blind twice leaves a single Blind entry.
            main.DeployEffect(Effect("Blind"));
            main.DeployEffect(Effect("Blind"));
            Assert.Single(main.RecentEffects);
        }

        [Fact]
        public void AConflictingEffectIsTornDownFirst()
        {
            main.DeployEffect(Effect("Timelapse"));
            main.DeployEffect(Effect("Midnight"));
            // Timelapse is removed before Midnight is added, and its loop goes with it, leaving
            // Loops empty.
            Assert.Equal(new[] { "Midnight" }, main.RecentEffects.Select(effect => effect.Name));
            Assert.Empty(main.Loops);
        }

        [Fact]
        public void AFourthEffectReplacesAnUntimedOne()
        {
            main.DeployEffect(Effect("Blind"));
            main.DeployEffect(Effect("Thunderstorm"));
            main.DeployEffect(Effect("No HUD"));
            main.DeployEffect(Effect("Midnight"));
            // Worked case: Blind, Thunderstorm and No HUD fill the three places. Midnight then
            // pushes out the untimed Thunderstorm rather than the oldest entry and is appended at
            // the end.
            Assert.Equal(new[] { "Blind", "No HUD", "Midnight" }, main.RecentEffects.Select(effect => effect.Name));
        }

        [Fact]
        public void ANullEffectGivesARandomEffectThatIsNotMeta()
        {
            // Repeated 40 times because the choice is random.
            for (int i = 0; i < 40; i++)
            {
                main.RecentEffects.Clear();
                main.DeployEffect(null);
                Assert.NotEqual(EffectType.Meta, Assert.Single(main.RecentEffects).Type);
            }
        }

        [Fact]
        public void TickRemovesAnExpiredEffectAndRunsTheLoopOfARunningOne()
        {
            main.DeployEffect(Effect("Blind"));
            main.DeployEffect(Effect("Blade Hunger"));
            // A 1 ms interval and a 20 ms sleep make Blind's timer expire before the ticks.
            Effect("Blind").Timer.Interval = 1;
            Thread.Sleep(20);

            main.RaiseTick();
            main.RaiseTick();
            // After the ticks, Blind's flag is cleared and its entry removed, while Blade Hunger
            // stays and its loop has raised the alpha above zero.
            Assert.False(ChaosEffects.IsBlind);
            Assert.Equal(new[] { "Blade Hunger" }, main.RecentEffects.Select(effect => effect.Name));
            Assert.True(ChaosEffects.BladeHungerAlpha > 0);
        }

        [Fact]
        public void StopAllTimerEffectsKeepsTheGivenIdAndUntimedEffects()
        {
            main.DeployEffect(Effect("Blind"));
            main.DeployEffect(Effect("No HUD"));
            main.DeployEffect(Effect("Thunderstorm"));

            // Worked case: No HUD is timed and not the given ID, so it is removed and its flag
            // cleared. Blind is kept by its ID and Thunderstorm because it is untimed.
            main.StopAllTimerEffects(Effect("Blind").ID);
            Assert.Equal(new[] { "Blind", "Thunderstorm" }, main.RecentEffects.Select(effect => effect.Name));
            Assert.False(ChaosEffects.NoHud);
        }

        [Fact]
        public void TheMetaTimerStopsTimedEffectsThenDeploysAMetaEffect()
        {
            main.DeployEffect(Effect("Blind"));
            main.deployMetaEffectTimer.Interval = 1;
            main.deployMetaEffectTimer.Start();
            Thread.Sleep(20);

            // When the meta timer fires, it stops timed effects before deploying the meta effect,
            // so only Hide Timer Bar remains and the timer bar is hidden.
            main.TickTimers();
            Assert.False(ChaosEffects.IsBlind);
            Assert.Equal(new[] { "Hide Timer Bar" }, main.RecentEffects.Select(effect => effect.Name));
            Assert.False(ChaosEffects.ShowTimerBar);
        }

        [Fact]
        public void ARandomVehicleSpawnsInFrontOfThePlayer()
        {
            main.Player.Character.Position = new GTA.Vector3(10f, 0f, 0f);
            main.DeployEffect(Effect("Spawn Random Vehicle"));
            // With the player at x 10, the logged spawn point is three units on, at (13, 0, 0).
            Assert.Contains(", (13, 0, 0))", Output);
        }
    }
}

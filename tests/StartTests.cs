/*
 * Checks that Main starts without a constructor error, that the menu keys open, close and navigate
 * menus, and that the timer bar is drawn.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NativeUI;
using Xunit;

namespace ChaosIVTwitchEditionReloaded.Tests
{
    public class StartTests : MainTest
    {
        [Fact]
        public void OpenMenuKeyOpensAndClosesTheMainMenu()
        {
            Assert.DoesNotContain("Error in ChaosIV constructor", Output);

            Press(Keys.F4);
            Assert.True(Field<UIMenu>(main, "nUIMainMenu").isMenuOpened);
            Press(Keys.F4);
            Assert.False(UIMenu.IsAnyMenuOpen());
        }

        [Fact]
        public void BackspaceReturnsToTheMainMenuAndConnectIsArmedFirst()
        {
            Press(Keys.F4, Keys.NumPad5);
            Assert.True(Field<UIMenu>(main, "nUITwitchMenu").isMenuOpened);

            // The first press on the connect item only arms it; the second tries to connect and
            // fails because no window is listening.
            Press(Keys.NumPad5);
            Assert.DoesNotContain("Could not connect to Voting Window", Output);
            Press(Keys.NumPad5);
            Assert.Contains("Could not connect to Voting Window because it's not opened", Output);

            Press(Keys.Back);
            Assert.True(Field<UIMenu>(main, "nUIMainMenu").isMenuOpened);
        }

        [Fact]
        public void TimerBarIsDrawnInTheFillColourAtTheTop()
        {
            main.allowVoting = true;
            main.deployEffectTimer.Interval = 1000;
            main.deployEffectTimer.Start();
            // After 200 ms of a 1000 ms interval, about a fifth of the bar is filled from the
            // left. Pixel x 100 then lies in the fill, and x 1910 in the background along the top
            // rows.
            Thread.Sleep(200);

            using (Bitmap frame = new Bitmap(1920, 1080))
            {
                main.RaisePerFrameDrawing(new GTA.Graphics(frame));
                Assert.Equal(ModSettings.timerBarFillColor.ToArgb(), frame.GetPixel(100, 5).ToArgb());
                Assert.Equal(ModSettings.timerBarBackgroundColor.ToArgb(), frame.GetPixel(1910, 5).ToArgb());
            }
        }
    }
}

/*
 * Loads the mod's key bindings, Twitch user name, debug flag, overlay switches and overlay colours
 * from the INI file into static fields. LoadSettings reads each value with a default and runs it
 * through bool.Parse, ReadKey or ReadColor, so a malformed entry throws and stops loading partway,
 * leaving later fields unset.
 */
using INIController;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChaosIVTwitchEditionReloaded
{
    public static class ModSettings
    {
        public const string path = "ChaosIVTwitchEdition.ini";

        public static Keys openMenuKey;
        public static Keys acceptKey;
        public static Keys upKey;
        public static Keys downKey;
        public static Keys leftKey;
        public static Keys rightKey;

        public static string username;

        public static bool enableDebugLogging;
        public static bool useAutoTimerBarFillColor;
        public static bool showWatermark;

        public static Color timerBarFillColor;
        public static Color timerBarBackgroundColor;
        public static Color timerBarWatermarkTextColor;
        public static Color recentEffectsTimerFillColor;
        public static Color recentEffectsTextColor;

        /// <summary>
        /// Reads every setting from the settings file; a missing file or key gives the default.
        /// </summary>
        public static void LoadSettings()
        {
            // Read from the [Twitch] section; an empty string is the default.
            username = Ini.ReadValueFromFile("Twitch", "Username", "", path);

            openMenuKey = ReadKey("OpenMenu", "F4");
            acceptKey = ReadKey("Accept", "NumPad5");
            upKey = ReadKey("Up", "NumPad8");
            downKey = ReadKey("Down", "NumPad2");
            leftKey = ReadKey("Left", "NumPad4");
            rightKey = ReadKey("Right", "NumPad6");

            // bool.Parse accepts only "true" or "false" in any case.
            enableDebugLogging = bool.Parse(Ini.ReadValueFromFile("Debug", "EnableDebugLogging", "false", path));
            useAutoTimerBarFillColor = bool.Parse(Ini.ReadValueFromFile("Overlay", "UseAutoTimerBarFillColor", "true", path));
            showWatermark = bool.Parse(Ini.ReadValueFromFile("Overlay", "ShowWatermark", "true", path));

            timerBarFillColor = ReadColor("TimerBarFill", "#228BEC");
            timerBarBackgroundColor = ReadColor("TimerBarBackground", "#323232");
            timerBarWatermarkTextColor = ReadColor("TimerBarWatermarkText", "#FFFFFF");
            recentEffectsTimerFillColor = ReadColor("RecentEffectsTimerFill", "#228BEC");
            recentEffectsTextColor = ReadColor("RecentEffectsText", "#FFFFFF");
        }

        private static Keys ReadKey(string key, string defaultValue)
        {
            // Reads from the [Keys] section. Enum.Parse ignores case, so "numpad5" also matches; a
            // name that is not a Keys member throws.
            return (Keys)Enum.Parse(typeof(Keys), Ini.ReadValueFromFile("Keys", key, defaultValue, path), true);
        }

        private static Color ReadColor(string key, string defaultValue)
        {
            // Reads from the [Overlay] section. ColorTranslator.FromHtml turns "#RRGGBB", such as
            // the defaults, into an opaque Color.
            return ColorTranslator.FromHtml(Ini.ReadValueFromFile("Overlay", key, defaultValue, path));
        }
    }
}

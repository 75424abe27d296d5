/*
 * Reads colour, launcher and Twitch account settings from an INI file into public static fields
 * that other code reads directly. LoadSettings must run before those fields are used, since the
 * brushes and strings stay null until it does. Each read passes a fallback string alongside the
 * section and key. If any step throws, loading stops there and an error box is shown; the fields
 * after the failing step keep whatever values they had before.
 */
using INIController;
using System;
using System.Windows.Media;

namespace TwitchChatVotingWindow
{
    public class AppSettings
    {
        public static BrushConverter bc;

        public static System.Windows.Media.Brush totalVotesBrush;

        public static System.Windows.Media.Brush effectItemBackgroundBrush;

        public static System.Windows.Media.Brush effectItemFillBrush;

        public static System.Windows.Media.Brush effectItemTextBrush;

        public static bool startInOBSReadyMode = false;

        public static string userName;

        public static string channelName;

        public static string oAuth;

        public static void LoadSettings(string path)
        {
            try
            {
                bc = new BrushConverter();

                string TotalVotesText = Ini.ReadValueFromFile("Colors", "TotalVotesText", "#ffffff", path);
                string EffectItemBackground = Ini.ReadValueFromFile("Colors", "EffectItemBackground", "#727272", path);
                string EffectItemFill = Ini.ReadValueFromFile("Colors", "EffectItemFill", "#228BEC", path);
                string EffectItemText = Ini.ReadValueFromFile("Colors", "EffectItemText", "#ffffff", path);

                // BrushConverter turns hex text such as "#228BEC" into a brush; text it cannot
                // parse throws, which skips the remaining assignments.
                totalVotesBrush = (Brush)bc.ConvertFrom(TotalVotesText);
                effectItemBackgroundBrush = (Brush)bc.ConvertFrom(EffectItemBackground);
                effectItemFillBrush = (Brush)bc.ConvertFrom(EffectItemFill);
                effectItemTextBrush = (Brush)bc.ConvertFrom(EffectItemText);

                // bool.Parse accepts "true" or "false" in any letter case; any other text throws.
                startInOBSReadyMode = bool.Parse(Ini.ReadValueFromFile("Launcher", "StartInOBSReadyMode", "false", path));

                userName = Ini.ReadValueFromFile("Twitch", "Username", "", path);
                channelName = Ini.ReadValueFromFile("Twitch", "Channel", "", path);
                oAuth = Ini.ReadValueFromFile("Twitch", "OAuthToken", "", path);
            } 
            catch(Exception ex) 
            {
                // The exception is not rethrown, so the caller continues with partially loaded
                // settings.
                System.Windows.MessageBox.Show("Error while loading settings. Details: " + ex.ToString() + " - Please create a new GitHub Issue if this error is not known.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}

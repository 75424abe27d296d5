/*
 * Returns the first running process named GTAIV, or null when none is found.
 */
using System.Diagnostics;

namespace TwitchChatVotingWindow
{
    public class Helper
    {
        protected internal Process GetGTAIVProcess()
        {
            try
            {
                return Process.GetProcessesByName("GTAIV")[0];
            }
            catch
            {
                return null;
            }
        }
    }
}

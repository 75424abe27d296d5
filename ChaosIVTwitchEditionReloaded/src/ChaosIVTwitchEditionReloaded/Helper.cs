/*
 * Reports whether any process named TwitchChatVotingWindow is running; one or several matching
 * processes count as open.
 */
using System.Diagnostics;

namespace ChaosIVTwitchEditionReloaded
{
    public class Helper
    {
        public static bool IsVotingWindowOpened()
        {
            return Process.GetProcessesByName("TwitchChatVotingWindow").Length != 0;
        }
    }
}

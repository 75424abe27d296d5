using System.Windows;

namespace TwitchChatVotingWindow
{
    public partial class App : Application
    {
    }

}

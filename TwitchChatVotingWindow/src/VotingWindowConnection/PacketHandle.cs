/*
 * Handlers that apply messages from a connected client to the shared MainWindow.instance. They
 * start or stop the Twitch connection, fill or clear the effects list, and set voting
 * restrictions. Each handler reads its values from the message in a fixed order, so that order
 * must match how the sender wrote them.
 */
using System;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	class PacketHandle
	{
        internal static void HandleStartPacket(ServerClient fromClient, Message message)
        {
            // effectNumber is reset to zero before the list is cleared and the Twitch connection
            // is opened.
            MainWindow.instance.effectNumber = 0;
            MainWindow.instance.ClearEffectsList(false, true);
            MainWindow.instance.ConnectToTwitch();
        }

        internal static void HandleStopPacket(ServerClient fromClient, Message message)
        {
            MainWindow.instance.effectNumber = 0;
            // Stop disconnects first and clears afterwards, the reverse of start's order.
            MainWindow.instance.DisconnectFromTwitch();
            MainWindow.instance.ClearEffectsList(false, true);
        }

        internal static void HandleDisableEffectsPacket(ServerClient fromClient, Message message)
        {
            MainWindow.instance.DisableEffects();
        }

        internal static void HandleEffectsPacket(ServerClient fromClient, Message message)
        {
            // Each message carries the expected total plus one effect name. The line is logged
            // only when the list count equals that total, so a total of 3 logs on the third add.
            int effectCount = message.GetInt();
            string effectName = message.GetString();
            MainWindow.instance.EffectsList.Add(effectName);
            if (MainWindow.instance.EffectsList.Count == effectCount)
            {
                Console.WriteLine("Received all {0} effects. (Count: {1})", effectCount, MainWindow.instance.EffectsList.Count);
            }
        }

        internal static void HandleClearEffectsListPacket(ServerClient fromClient, Message message)
        {
            MainWindow.instance.EffectsList.Clear();
        }

        internal static void HandleClearEffectsPacket(ServerClient fromClient, Message message)
        {
            // sendResult becomes ClearEffectsList's first argument, which the other handlers pass
            // as false.
            bool sendResult = message.GetBool();
            MainWindow.instance.ClearEffectsList(sendResult, true);
        }

        internal static void HandleRandomizeEffectsPacket(ServerClient fromClient, Message message)
        {
            MainWindow.instance.RandomizeEffects();
        }

        internal static void HandleChangeVotingStatePacket(ServerClient fromClient, Message message)
        {
            bool allowTwitchVoting = message.GetBool();
            bool subscriberOnly = message.GetBool();
            bool vipOnly = message.GetBool();
            MainWindow.instance.subscriberOnly = subscriberOnly;
            MainWindow.instance.vipOnly = vipOnly;
            MainWindow.instance.allowTwitchVoting = allowTwitchVoting;
            // Turning voting off also clears the list, passing false as start and stop do.
            if (!allowTwitchVoting)
            {
                MainWindow.instance.ClearEffectsList(false, true);
            }
            Console.WriteLine("AllowTwitchVoting: {0}, SubOnly: {1}, VipOnly: {2}", allowTwitchVoting, subscriberOnly, vipOnly);
        }
    }
}

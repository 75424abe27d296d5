namespace TwitchChatVotingWindow.VotingWindowConnection
{
	/// <summary>
	/// Ids of the messages the window sends to the mod; they follow NServer.PacketID's values.
	/// </summary>
	public static class MessageTypes
	{
		public const ushort twitchConnected = 8;
		public const ushort twitchDisconnected = 9;
		public const ushort voteEffectResult = 10;
	}
}

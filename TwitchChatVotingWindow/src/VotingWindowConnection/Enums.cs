namespace TwitchChatVotingWindow.VotingWindowConnection
{
	/// <summary>
	/// Values equal the matching HeaderType members (unreliable 0, reliable 6), so reordering
	/// HeaderType breaks that match.
	/// </summary>
	public enum MessageSendMode : byte
	{
		/// <summary>Unreliably sends a message.</summary>
		unreliable = 0,
		/// <summary>Sends a message that will automatically be resent until all clients have acknowledged receiving it.</summary>
		reliable = 6
	}

	/// <summary>Indicates the type of a <see cref="Message"/>.</summary>
	internal enum HeaderType : byte
	{
		// Non-overridable:
		unreliable,
		ack,
		ackExtra,
		connect,
		heartbeat,
		disconnect,
		// Overridable:
		reliable,
		welcome,
		clientConnected,
		clientDisconnected,
	}

	internal enum ConnectionState : byte
	{
		notConnected,
		connecting,
		connected
	}
}

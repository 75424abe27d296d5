/*
 * Carries the connection, and for a received message the message too, to the Server's
 * ClientConnected, ClientDisconnected and MessageReceived handlers; each property is set once in
 * the constructor.
 */
using System;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	public class ServerClientConnectedEventArgs : EventArgs
	{
		public ServerClientConnectedEventArgs(ServerClient client) { Client = client; }
		public ServerClient Client { get; }
	}

	public class ClientDisconnectedEventArgs : EventArgs
	{
		public ClientDisconnectedEventArgs(ServerClient client) { Client = client; }
		public ServerClient Client { get; }
	}

	public class ServerMessageReceivedEventArgs : EventArgs
	{
		public ServerMessageReceivedEventArgs(ServerClient fromClient, Message message)
		{
			FromClient = fromClient;
			Message = message;
		}

		public ServerClient FromClient { get; }
		/// <summary>Positioned at the message's id.</summary>
		public Message Message { get; }
	}
}

/*
 * Wraps one accepted TCP connection with an id, a reader for the server's receiving thread, and a
 * send method shared by the heartbeat timer and the server's senders. A per-client lock serialises
 * writes, so frames from different threads do not interleave; a maxSendAttempts of 0 sends
 * nothing.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	/// <summary>One connection to the server.</summary>
	public class ServerClient
	{
		private readonly TcpClient tcpClient;
		private readonly object sendLock = new object();

		internal ServerClient(ushort id, TcpClient tcpClient)
		{
			Id = id;
			this.tcpClient = tcpClient;
		}

		public ushort Id { get; }

		internal BinaryReader Reader => new BinaryReader(tcpClient.GetStream());

		internal void Send(byte[] frame, byte maxSendAttempts)
		{
			for (int attempt = 1; attempt <= maxSendAttempts; attempt++)
			{
				try
				{
					lock (sendLock)
						tcpClient.GetStream().Write(frame, 0, frame.Length);
					return;
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					// Tried again up to maxSendAttempts; a closed connection ends in ClientDisconnected.
				}
			}
		}

		internal void Close() => tcpClient.Close();
	}
}

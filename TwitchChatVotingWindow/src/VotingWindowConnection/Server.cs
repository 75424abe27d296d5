/*
 * Listens on the loopback address for the mod's connections and exchanges the same length-prefixed
 * frames with them. Start binds the listener, then starts a heartbeat timer that writes to a
 * snapshot of the clients and a thread that accepts connections; each accepted client gets its own
 * receiving thread. Events pass through Raise, which either queues them on the receive queue given
 * to Start or runs them on the thread that found them. The clients list is shared between those
 * threads and is only read or changed under its own lock.
 */
using Riptide.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	/// <summary>
	/// A TCP server on this machine. Its events run on the receiving thread, or go into the receive
	/// queue given to Start.
	/// </summary>
	public class Server
	{
		private readonly string name;
		private readonly List<ServerClient> clients = new List<ServerClient>();
		private TcpListener listener;
		private ConcurrentQueue<Action> receiveQueue;
		private Timer heartbeatTimer;
		/// <summary>
		/// Incremented before use, so the first client's id is 1; past 65535 the unchecked ushort
		/// wraps to 0.
		/// </summary>
		private ushort lastClientId;

		public Server(string name)
		{
			this.name = name;
		}

		public bool ShouldOutputInfoLogs { get; set; }
		public bool IsRunning { get; private set; }
		public ushort Port { get; private set; }
		public ushort MaxClientCount { get; private set; }
		/// <summary>How long the server waits between sending heartbeats to its clients.</summary>
		public ushort ClientHeartbeatInterval { get; set; } = 1000;
		/// <summary>How long a client may stay silent before it is dropped.</summary>
		public ushort ClientTimeoutTime { get; set; } = 5000;

		public int ClientCount { get { lock (clients) return clients.Count; } }
		public ServerClient[] Clients { get { lock (clients) return clients.ToArray(); } }

		public event EventHandler<ServerClientConnectedEventArgs> ClientConnected;
		public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
		public event EventHandler<ServerMessageReceivedEventArgs> MessageReceived;

		/// <summary>
		/// Passing port 0 lets the system choose one, and Port then holds the port actually bound.
		/// </summary>
		public void Start(ushort port, ushort maxClientCount, ConcurrentQueue<Action> receiveQueue, ushort heartbeatInterval)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
			MaxClientCount = maxClientCount;
			ClientHeartbeatInterval = heartbeatInterval;
			this.receiveQueue = receiveQueue;
			IsRunning = true;

			byte[] heartbeat = { 1, 0, 0, 0, (byte)HeaderType.heartbeat };
			// Sending goes to a snapshot from Clients, so no write happens while the list lock is
			// held.
			heartbeatTimer = new Timer(_ => Array.ForEach(Clients, client => client.Send(heartbeat, 1)), null, ClientHeartbeatInterval, ClientHeartbeatInterval);
			new Thread(() => Accept(listener)) { IsBackground = true, Name = name }.Start();
			Log($"Started on port {Port}.");
		}

		/// <summary>
		/// Start must have run first, since it creates the timer and the listener. Stopping the
		/// listener ends Accept, and closing each client ends its Receive loop, which then removes
		/// the client and raises ClientDisconnected.
		/// </summary>
		public void Stop()
		{
			IsRunning = false;
			heartbeatTimer.Dispose();
			listener.Stop();
			Array.ForEach(Clients, client => client.Close());
			Log("Stopped.");
		}

		public void Send(Message message, ServerClient toClient, byte maxSendAttempts)
		{
			toClient.Send(message.ToFrame(), maxSendAttempts);
		}

		public void SendToAll(Message message, byte maxSendAttempts)
		{
			SendToAll(message, null, maxSendAttempts);
		}

		/// <summary>
		/// The frame is built once for every recipient; a null exceptToClient matches no client, so
		/// all receive it.
		/// </summary>
		public void SendToAll(Message message, ServerClient exceptToClient, byte maxSendAttempts)
		{
			byte[] frame = message.ToFrame();
			foreach (ServerClient client in Clients)
				if (client != exceptToClient)
					client.Send(frame, maxSendAttempts);
		}

		private void Accept(TcpListener listener)
		{
			try
			{
				while (true)
				{
					TcpClient tcpClient = listener.AcceptTcpClient();
					// A refused client gets no id and raises no event.
					if (ClientCount >= MaxClientCount)
					{
						Log("Refused a client: the server is full.");
						tcpClient.Close();
						continue;
					}

					// ClientTimeoutTime is read when a client is accepted, so changing it later
					// affects only new clients; a client silent this long makes its read throw and
					// is dropped.
					tcpClient.ReceiveTimeout = ClientTimeoutTime;
					ServerClient client = new ServerClient(++lastClientId, tcpClient);
					lock (clients)
						clients.Add(client);
					Log($"Client {client.Id} connected.");
					Raise(() => ClientConnected?.Invoke(this, new ServerClientConnectedEventArgs(client)));
					new Thread(() => Receive(client)) { IsBackground = true, Name = name }.Start();
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		private void Receive(ServerClient client)
		{
			try
			{
				BinaryReader reader = client.Reader;
				while (true)
				{
					// ReadFrom consumes the header byte, so MessageReceived gets the message
					// positioned at its id.
					Message message = Message.ReadFrom(reader);
					if (message.Header != HeaderType.heartbeat)
						Raise(() => MessageReceived?.Invoke(this, new ServerMessageReceivedEventArgs(client, message)));
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
				// The client went away, stopped answering, or the server was stopped.
			}

			// Reached on every ending of the loop: timeout, remote close, or Stop.
			client.Close();
			lock (clients)
				clients.Remove(client);
			Log($"Client {client.Id} disconnected.");
			Raise(() => ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs(client)));
		}

		/// <summary>
		/// With a queue, handlers run when its owner drains it; without one, they run at once on
		/// the accept or receive thread.
		/// </summary>
		private void Raise(Action action)
		{
			if (receiveQueue != null)
				receiveQueue.Enqueue(action);
			else
				action();
		}

		private void Log(string message)
		{
			if (ShouldOutputInfoLogs)
				RiptideLogger.Log($"({name}): {message}");
		}
	}
}

using System;
using System.Collections.Generic;
using Riptide;
using Riptide.Utils;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
    /// <summary>
    /// Wraps a Riptide Server, sends each incoming packet ID to its PacketHandle method, and stays
    /// usable without throwing after Destroy.
    /// </summary>
    public class NServer
    {
        /// <summary>
        /// These values are the IDs on the wire and must match what the mod sends. The last two
        /// have no entry in messageHandlers, so if they are received they are treated as unknown.
        /// </summary>
        public enum PacketID : ushort
        {
            changeVotingState = 0,
            clearEffects = 1,
            clearEffectsList = 2,
            disableEffects = 3,
            effects = 4,
            randomizeEffects = 5,
            start = 6,
            stop = 7,
            twitchClientConnected = 8,
            twitchClientDisconnected = 9,
        }

        public delegate void MessageHandler(ServerClient fromClient, Message message);
        private Server server;

        /// <summary>
        /// Static, so every instance shares it. Each constructor replaces the table, and Destroy on
        /// any instance clears it for all of them.
        /// </summary>
        private static Dictionary<ushort, MessageHandler> messageHandlers;
        private bool destroyed = false;

        public int ClientCount
        {
            get {
                if (server != null)
                    return server.ClientCount;
                else
                    return 0;
            }
        }

        public ushort ClientHeartbeatInterval
        {
            get {
                if (server != null)
                    return server.ClientHeartbeatInterval;
                else
                    return 0;
            }
            // A value set after Destroy is discarded.
            set {
                if (server != null)
                    server.ClientHeartbeatInterval = value;
            }
        }

        public ushort ClientTimeoutTime
        {
            get {
                if (server != null)
                    return server.ClientTimeoutTime;
                else
                    return 0;
            }
            set {
                if (server != null)
                    server.ClientTimeoutTime = value;
            }
        }

        public event EventHandler<ServerClientConnectedEventArgs> ClientConnected;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
        public event EventHandler<ServerMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Returns null rather than an empty array once the server is gone.
        /// </summary>
        public ServerClient[] ServerClients
        {
            get {
                if (server != null)
                    return server.Clients;
                else
                    return null;
            }
        }

        public bool IsRunning
        {
            get {
                if (server != null)
                    return server.IsRunning;
                else
                    return false;
            }
        }

        public ushort MaxClientCount
        {
            get {
                if (server != null)
                    return server.MaxClientCount;
                else
                    return 0;
            }
        }

        public ushort Port
        {
            get {
                if (server != null)
                    return server.Port;
                else
                    return 0;
            }
        }

        public NServer()
        {
            server = new Server("ChaosIV Voting Window Connection");
            server.ShouldOutputInfoLogs = true;
            server.ClientConnected += Server_ClientConnected;
            server.ClientDisconnected += Server_ClientDisconnected;
            server.MessageReceived += Server_MessageReceived;

            // Runs on every construction and sends Riptide's logs, stamped with HH:mm:ss, to the
            // console.
            RiptideLogger.Initialize(Console.WriteLine, true, "HH:mm:ss");

            messageHandlers = new Dictionary<ushort, MessageHandler>()
            {
                { (ushort)PacketID.changeVotingState, PacketHandle.HandleChangeVotingStatePacket },
                { (ushort)PacketID.clearEffects, PacketHandle.HandleClearEffectsPacket },
                { (ushort)PacketID.clearEffectsList, PacketHandle.HandleClearEffectsListPacket },
                { (ushort)PacketID.disableEffects, PacketHandle.HandleDisableEffectsPacket },
                { (ushort)PacketID.effects, PacketHandle.HandleEffectsPacket },
                { (ushort)PacketID.randomizeEffects, PacketHandle.HandleRandomizeEffectsPacket },
                { (ushort)PacketID.start, PacketHandle.HandleStartPacket },
                { (ushort)PacketID.stop, PacketHandle.HandleStopPacket }
            };
        }

        private void Server_ClientConnected(object sender, ServerClientConnectedEventArgs e)
        {
            // Passes on the Riptide server as the sender, not this NServer.
            ClientConnected?.Invoke(sender, e);
        }

        private void Server_ClientDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            ClientDisconnected?.Invoke(sender, e);
        }

        private void Server_MessageReceived(object sender, ServerMessageReceivedEventArgs e)
        {
            // Reads the first ushort of the payload as the packet ID. This advances the read
            // position, so the handler gets the message positioned just after that ID.
            ushort packetId = e.Message.GetUShort();
            // messageHandlers is null once Destroy has run. Messages arriving after that are
            // logged and dropped rather than throwing.
            if (messageHandlers == null || !messageHandlers.TryGetValue(packetId, out MessageHandler handler))
            {
                Console.WriteLine("Received message with unknown packet ID {0}.", packetId);
                return;
            }

            handler(e.FromClient, e.Message);
            // Listeners are only told after the handler has run. They are never told about
            // messages with an unknown ID.
            MessageReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Function used to start the server.
        /// </summary>
        /// <param name="port">Port to listen on</param>
        /// <param name="maxClientCount">Max amount of allowed clients</param>
        /// <param name="heartbeatInterval">How long the server waits between sending heartbeats</param>
        public void Start(ushort port, ushort maxClientCount, ushort heartbeatInterval = 1000)
        {
            // Errors are only logged, never rethrown. Check IsRunning afterwards to see whether
            // the server actually started.
            try
            {
                // Check if server instance is not null
                if (server != null)
                {
                    // Check if the server is not running already
                    if (!IsRunning)
                    {
                        // Start the server
                        server.Start(port, maxClientCount, null, heartbeatInterval);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while starting server. Details: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Function used to stop the server.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Check if server instance is not null
                if (server != null)
                {
                    // Check if the server is still running
                    if (IsRunning)
                    {
                        // Stop the server
                        server.Stop();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while stopping server. Details: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Function used to send a message to specific client.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <param name="toClient">Client to send the message to.</param>
        /// <param name="maxSendAttempts">Max attempts to send a message to a client</param>
        public void Send(Message message, ServerClient toClient, byte maxSendAttempts = 3)
        {
            // Does nothing, with no error, when the server is stopped or destroyed.
            try
            {
                // Check if server instance is not null
                if (server != null)
                {
                    // Check if the server is running
                    if (server.IsRunning)
                    {
                        // Send a message to client
                        server.Send(message, toClient, maxSendAttempts);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while sending message. Details: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Function used to send a message to all clients that are connected to the server.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <param name="exceptToClient">Don't send the message to this client.</param>
        /// <param name="maxSendAttempts">Max attempts to send a message to a client</param>
        public void SendToAll(Message message, ServerClient exceptToClient = null, byte maxSendAttempts = 3)
        {
            try
            {
                // Check if server instance is not null
                if (server != null)
                {
                    // Check if the server is running
                    if (server.IsRunning)
                    {
                        // Check if the client we should not send the message to is null
                        if (exceptToClient == null)
                        {
                            // Send a message to all clients on the server
                            server.SendToAll(message, maxSendAttempts);
                        }
                        else
                        {
                            // Send a message to all client except one
                            server.SendToAll(message, exceptToClient, maxSendAttempts);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while sending message to all. Details: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Stop must run first, while server is still set. The destroyed flag makes a second call
        /// do nothing. Afterwards the properties return 0, false or null, and Start and Send do
        /// nothing.
        /// </summary>
        public void Destroy()
        {
            if (!destroyed)
            {
                Stop();
                server.ClientConnected -= Server_ClientConnected;
                server.ClientDisconnected -= Server_ClientDisconnected;
                server.MessageReceived -= Server_MessageReceived;
                server = null;
                // Clearing the shared table also affects any other instance; a second instance's
                // Destroy finds it already null.
                messageHandlers?.Clear();
                messageHandlers = null;
                destroyed = true;
            }
        }
    }
}

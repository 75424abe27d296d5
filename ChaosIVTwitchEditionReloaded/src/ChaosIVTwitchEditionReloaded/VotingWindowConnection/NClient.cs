/*
 * Connects the mod to the voting window over TCP and exchanges length-prefixed Message frames with
 * it. Connect starts a background thread that retries the connection, then reads frames in a loop
 * while a timer sends heartbeats. Everything the thread raises or receives is pushed into the
 * ActionQueue, so the handlers run when the script drains that queue. Send and the heartbeat timer
 * both write through Write, which serialises writers with a lock. A read timeout, a closed socket
 * or a twitchDisconnected message ends the loop, and the thread then raises Disconnected.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ChaosIVTwitchEditionReloaded.VotingWindowConnection
{
    /// <summary>
    /// The mod's connection to the voting window. Its events and the messages it receives run
    /// through the action queue given to Connect, so they happen on the script's thread.
    /// </summary>
    public class NClient
    {
        /// <summary>
        /// Heartbeats go out with this as their only payload byte, and an incoming frame whose
        /// first byte equals it is dropped instead of handled.
        /// </summary>
        private const byte HeartbeatHeader = 4;
        /// <summary>
        /// If nothing at all arrives for this many milliseconds, the blocking read throws and the
        /// connection counts as lost.
        /// </summary>
        private const int TimeoutTime = 5000;
        private const int ConnectionAttemptDelay = 500;

        private readonly object sendLock = new object();
        private TcpClient tcpClient;
        private ActionQueue actionQueue;
        private volatile bool isConnected;

        public bool IsConnected => isConnected;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler ConnectionFailed;

        /// <summary>
        /// Returns at once; the outcome comes later as Connected or ConnectionFailed through
        /// actionQueue, which is stored before the thread starts because Run adds to it.
        /// </summary>
        public void Connect(string ip, ushort port, ActionQueue actionQueue, ushort heartbeatInterval, int maxConnectionAttempts)
        {
            this.actionQueue = actionQueue;
            new Thread(() => Run(ip, port, heartbeatInterval, maxConnectionAttempts)) { IsBackground = true, Name = "NClient" }.Start();
        }

        private void Run(string ip, ushort port, ushort heartbeatInterval, int maxConnectionAttempts)
        {
            TcpClient client = new TcpClient();
            // Attempts count from 1: with maxConnectionAttempts 3 there are three tries, a 500 ms
            // sleep after each of the first two failures, then ConnectionFailed; a limit of 0 or
            // less gives up after the first failure.
            for (int attempt = 1; !client.Connected; attempt++)
            {
                try
                {
                    client.Connect(ip, port);
                }
                catch (SocketException)
                {
                    client.Close();
                    if (attempt >= maxConnectionAttempts)
                    {
                        actionQueue.Add(() => ConnectionFailed?.Invoke(this, EventArgs.Empty));
                        return;
                    }
                    // A closed TcpClient cannot be reused, so each retry gets a new one.
                    client = new TcpClient();
                    Thread.Sleep(ConnectionAttemptDelay);
                }
            }

            client.ReceiveTimeout = TimeoutTime;
            // tcpClient is set before the volatile isConnected write, so a Send that sees
            // isConnected true also sees the client.
            tcpClient = client;
            isConnected = true;
            actionQueue.Add(() => Connected?.Invoke(this, EventArgs.Empty));

            // A ready-made frame: the little-endian int length 1, then the one header byte, the
            // same layout Message.ToFrame produces.
            byte[] heartbeat = { 1, 0, 0, 0, HeartbeatHeader };
            // Heartbeats go out on a timer thread every heartbeatInterval milliseconds with one
            // attempt; disposing the timer at the end of the block stops them before the client
            // closes.
            using (new Timer(_ => Write(heartbeat, 1), null, heartbeatInterval, heartbeatInterval))
            {
                try
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    while (true)
                    {
                        Message message = Message.ReadFrom(reader);
                        // Reading the first byte here leaves the message positioned at its id,
                        // which Handle reads next.
                        if (message.GetByte() != HeartbeatHeader)
                            actionQueue.Add(() => Handle(message));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The voting window went away, stopped answering, or Close was called.
                }
            }

            isConnected = false;
            client.Close();
            actionQueue.Add(() => Disconnected?.Invoke(this, EventArgs.Empty));
        }

        private void Handle(Message message)
        {
            switch ((ServerMessages)message.GetUShort())
            {
                case ServerMessages.voteEffectResult:
                    // The fields are read in the order the window wrote them: the bool, then the
                    // name.
                    bool noVotes = message.GetBool();
                    string effectName = message.GetString();
                    // "Random Effect" names no effect, so a random one is deployed for it too.
                    Main.instance.DeployEffect(noVotes ? null : ChaosEffects.GetEffect(effectName));
                    break;
                case ServerMessages.twitchConnected:
                    Main.instance.ActivateNativeTwitchUIItems();
                    break;
                case ServerMessages.twitchDisconnected:
                    // Closing the socket makes the blocked read in Run throw, which ends the loop
                    // and raises Disconnected.
                    tcpClient.Close();
                    break;
            }
        }

        /// <summary>Does nothing while not connected.</summary>
        public void Send(Message message, byte maxSendAttempts)
        {
            if (isConnected)
                Write(message.ToFrame(), maxSendAttempts);
        }

        private void Write(byte[] frame, int maxSendAttempts)
        {
            // A maxSendAttempts of 0 sends nothing.
            for (int attempt = 1; attempt <= maxSendAttempts; attempt++)
            {
                try
                {
                    // The lock keeps frames from the heartbeat timer and from Send from
                    // interleaving on the stream.
                    lock (sendLock)
                        tcpClient.GetStream().Write(frame, 0, frame.Length);
                    return;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // Tried again up to maxSendAttempts; a closed connection ends in Disconnected.
                }
            }
        }
    }
}

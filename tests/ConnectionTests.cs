/*
 * Runs the mod's pipe client against a real voting-window Server that the constructor starts on a
 * port chosen by the system. The server's MessageReceived handler reads the leading ushort packet
 * id. It only counts randomizeEffects packets in polls and queues every other packet in received,
 * where Next takes them in arrival order. Tests call Connect before anything else. SendFromWindow
 * pushes messages the other way, and tests then tick Main until the effect shows. Dispose stops
 * the server before the base class restores the console.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ChaosIVTwitchEditionReloaded.VotingWindowConnection;
using TwitchChatVotingWindow.VotingWindowConnection;
using Xunit;
using PacketID = TwitchChatVotingWindow.VotingWindowConnection.NServer.PacketID;
using WindowMessage = TwitchChatVotingWindow.VotingWindowConnection.Message;

namespace ChaosIVTwitchEditionReloaded.Tests
{
    /// <summary>The mod's NClient against the voting window's Server.</summary>
    public class ConnectionTests : MainTest
    {
        private readonly Server server = new Server("test");
        /// <summary>
        /// Updated with Interlocked because the event handler writes it while the test reads it.
        /// </summary>
        private int polls;
        /// <summary>
        /// A BlockingCollection, so Next can wait up to five seconds for a packet.
        /// </summary>
        private readonly BlockingCollection<Tuple<ushort, WindowMessage>> received = new BlockingCollection<Tuple<ushort, WindowMessage>>();

        public ConnectionTests()
        {
            server.MessageReceived += (sender, e) =>
            {
                // The id is read before the message is queued, so whoever takes it next reads the
                // fields that follow the id.
                ushort id = e.Message.GetUShort();
                if (id == (ushort)PacketID.randomizeEffects)
                    Interlocked.Increment(ref polls);
                else
                    received.Add(Tuple.Create(id, e.Message));
            };
            // Port 0 lets the system pick a free port, which the tests read back through
            // server.Port. TheServerRefusesClientsBeyondItsMaximum expects only one client to be
            // kept.
            server.Start(0, 1, null, 1000);
        }

        private void Connect()
        {
            bool connected = false;
            // Attached before Connect is called so the event cannot be missed.
            main.pipeClient.Connected += (sender, e) => connected = true;
            main.pipeClient.Connect("127.0.0.1", server.Port, main.pipeClientActionQueue, 1000, 5);
            // Waits until both sides agree: the client raised Connected and the server counts
            // exactly one client.
            TickUntil(() => connected && server.ClientCount == 1);
        }

        private WindowMessage Next(PacketID id)
        {
            // Fails with a message after five seconds instead of blocking the run.
            Assert.True(received.TryTake(out Tuple<ushort, WindowMessage> message, 5000), "no message arrived");
            Assert.Equal(id, (PacketID)message.Item1);
            return message.Item2;
        }

        /// <summary>
        /// With fields left null, the message carries only the id.
        /// </summary>
        private void SendFromWindow(ushort id, Action<WindowMessage> fields = null)
        {
            WindowMessage message = WindowMessage.Create(TwitchChatVotingWindow.VotingWindowConnection.MessageSendMode.reliable, id);
            fields?.Invoke(message);
            server.SendToAll(message, 3);
        }

        private void ReceiveTwitchConnected()
        {
            SendFromWindow(MessageTypes.twitchConnected);
            // The allow-voting checkbox becoming enabled is the visible sign that Main handled
            // twitchConnected.
            TickUntil(() => main.nUIAllowTwitchVotingChkbox.IsEnabled);
        }

        public override void Dispose()
        {
            server.Stop();
            base.Dispose();
        }

        [Fact]
        public void ConnectingSendsTheEffectsForVotingBetweenStartupAndFinished()
        {
            Connect();

            // The expected order is clearEffectsList, then one effects packet per non-Meta effect
            // in list order, then start, and nothing after it.
            Next(PacketID.clearEffectsList);
            foreach (ChaosEffects.Effect effect in ChaosEffects.Effects.Where(effect => effect.Type != EffectType.Meta))
            {
                WindowMessage message = Next(PacketID.effects);
                // The count field is the size of the whole list, Meta effects included, not the
                // number of packets sent.
                Assert.Equal(ChaosEffects.Effects.Count, message.GetInt());
                Assert.Equal(effect.Name, message.GetString());
            }
            Next(PacketID.start);
            Assert.Equal(0, received.Count);
        }

        [Fact]
        public void TogglingAllowVotingSendsTheOptionsAndRunsTheVoteTimers()
        {
            Connect();
            ReceiveTwitchConnected();
            // Drains the packets left over from connecting, stopping once 200 ms pass with none.
            while (received.TryTake(out _, 200)) { }

            Press(Keys.F4, Keys.NumPad5, Keys.NumPad8, Keys.NumPad8, Keys.NumPad5);
            WindowMessage options = Next(PacketID.changeVotingState);
            // The first of the three flags is set and the other two are cleared.
            Assert.Equal(new[] { true, false, false }, new[] { options.GetBool(), options.GetBool(), options.GetBool() });
            Assert.True(main.allowVoting);
            // No randomizeEffects packet has arrived yet; TickUntil then waits for the first one
            // to be counted.
            Assert.Equal(0, polls);
            TickUntil(() => polls > 0);

            // A 1 ms interval and a 20 ms sleep leave the deploy timer expired, so the next
            // TickTimers fires it and sends clearEffects with true.
            main.deployEffectTimer.Interval = 1;
            Thread.Sleep(20);
            main.TickTimers();
            Assert.True(Next(PacketID.clearEffects).GetBool());

            Press(Keys.NumPad5);
            Assert.False(Next(PacketID.changeVotingState).GetBool());
            // After voting is switched off, the deploy timer's elapsed time must stay the same
            // across 20 ms.
            int elapsed = main.deployEffectTimer.ElapsedTime;
            Thread.Sleep(20);
            Assert.Equal(elapsed, main.deployEffectTimer.ElapsedTime);
        }

        [Fact]
        public void AVoteResultDeploysTheWinnerOrARandomEffect()
        {
            Connect();

            // The result carries a bool and then an effect name; false with a name deploys that
            // effect, checked here through the weather.
            SendFromWindow(MessageTypes.voteEffectResult, message => message.Add(false).Add("Thunderstorm"));
            TickUntil(() => main.RecentEffects.Count == 1);
            Assert.Equal(GTA.Weather.ThunderStorm, GTA.World.Weather);

            // An untimed effect stays listed, so whichever random effect comes is added.

            SendFromWindow(MessageTypes.voteEffectResult, message => message.Add(true).Add(""));
            TickUntil(() => main.RecentEffects.Count == 2);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LosingTwitchOrTheWindowEndsVotingAndConnectWorksAgain(bool stopServer)
        {
            Connect();
            ReceiveTwitchConnected();
            Assert.True(main.nUIDisconnectFromTwitchItem.IsEnabled);
            // Voting on and the connect item disabled give the test a state it can watch being
            // reset.
            main.allowVoting = true;
            main.nUIConnectToTwitchItem.IsEnabled = false;

            // The theory covers both ways of losing the link: the window closing and the window
            // reporting that Twitch disconnected.
            if (stopServer)
                server.Stop();
            else
                SendFromWindow(MessageTypes.twitchDisconnected);
            TickUntil(() => main.nUIConnectToTwitchItem.IsEnabled);

            Assert.False(main.pipeClient.IsConnected);
            Assert.False(main.allowVoting);
            Assert.False(main.nUIDisconnectFromTwitchItem.IsEnabled);
        }

        [Fact]
        public void AFailedConnectGivesBackTheConnectItem()
        {
            // Binding to port 0 and stopping at once yields a port with nothing listening, so the
            // connect attempt is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            ushort port = (ushort)((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            main.nUIConnectToTwitchItem.IsEnabled = false;
            main.pipeClient.Connect("127.0.0.1", port, main.pipeClientActionQueue, 1000, 2);
            TickUntil(() => main.nUIConnectToTwitchItem.IsEnabled);
            // The failure is reported on the console as well as by re-enabling the connect item.
            Assert.Contains("Could not connect to Voting Window. Make sure", Output);
        }

        [Fact]
        public void TheServerRefusesClientsBeyondItsMaximum()
        {
            // Two raw TCP clients: once the server is at its limit, it closes the second one, and
            // Read returning 0 means the remote end closed.
            using (TcpClient first = new TcpClient("127.0.0.1", server.Port))
            using (TcpClient second = new TcpClient("127.0.0.1", server.Port))
            {
                Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
                Assert.Equal(1, server.ClientCount);
            }
        }
    }

    /// <summary>
    /// Checks the queue that pipe-client work goes through.
    /// </summary>
    public class ActionQueueTests : MainTest
    {
        [Fact]
        public void ExecuteAllRunsEachActionOnceAndGoesOnPastOneThatThrows()
        {
            int runs = 0;
            main.pipeClientActionQueue.Add(() => throw new InvalidOperationException("broken action"));
            main.pipeClientActionQueue.Add(() => runs++);

            // The second ExecuteAll must run nothing, since the queue is empty after the first.
            // runs equal to 1 also shows the throwing action did not stop the next one, and the
            // exception message reaches the console.
            main.pipeClientActionQueue.ExecuteAll();
            main.pipeClientActionQueue.ExecuteAll();
            Assert.Equal(1, runs);
            Assert.Contains("broken action", Output);
        }
    }
}

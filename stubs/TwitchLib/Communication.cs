// Stand-in for TwitchLib.Communication, which NuGet does not serve here: a websocket to Twitch's
// chat that sends and receives its text lines, with sends held to the options' rate.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using TwitchLib.Communication.Enums;
using TwitchLib.Communication.Events;
using TwitchLib.Communication.Interfaces;
using TwitchLib.Communication.Models;

namespace TwitchLib.Communication.Enums
{
    public enum ClientType { Chat }
}

namespace TwitchLib.Communication.Models
{
    public class ClientOptions
    {
        public ClientType ClientType { get; set; }
        /// <summary>How many lines may be sent in one ThrottlingPeriod.</summary>
        public int MessagesAllowedInPeriod { get; set; } = 100;
        public TimeSpan ThrottlingPeriod { get; set; } = TimeSpan.FromSeconds(30);
    }
}

namespace TwitchLib.Communication.Events
{
    public class OnDisconnectedEventArgs : EventArgs { }

    public class OnErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public class OnMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}

namespace TwitchLib.Communication.Interfaces
{
    /// <summary>A connection that carries the chat's text lines.</summary>
    public interface IClient
    {
        bool IsConnected { get; }
        /// <summary>Connects; a failure throws.</summary>
        void Open();
        void Send(string line);
        void Close();

        event EventHandler<OnMessageEventArgs> OnMessage;
        event EventHandler<OnDisconnectedEventArgs> OnDisconnected;
        event EventHandler<OnErrorEventArgs> OnError;
    }
}

namespace TwitchLib.Communication.Clients
{
    public class WebSocketClient : IClient
    {
        private const string ChatUrl = "wss://irc-ws.chat.twitch.tv:443";

        private readonly ClientOptions options;
        private readonly Queue<DateTime> sentTimes = new Queue<DateTime>();
        private ClientWebSocket socket;

        public WebSocketClient(ClientOptions options)
        {
            this.options = options;
        }

        public bool IsConnected => socket?.State == WebSocketState.Open;

        public event EventHandler<OnMessageEventArgs> OnMessage;
        public event EventHandler<OnDisconnectedEventArgs> OnDisconnected;
        public event EventHandler<OnErrorEventArgs> OnError;

        public void Open()
        {
            socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri(ChatUrl), CancellationToken.None).GetAwaiter().GetResult();
            ClientWebSocket opened = socket;
            new Thread(() => Receive(opened)) { IsBackground = true, Name = "Twitch chat" }.Start();
        }

        /// <summary>
        /// Sends at once on the caller's thread, blocking it while the throttle window is full;
        /// TwitchLib's client queues the line and sends it from a thread of its own.
        /// </summary>
        public void Send(string line)
        {
            lock (sentTimes)
            {
                while (sentTimes.Count > 0 && DateTime.UtcNow - sentTimes.Peek() >= options.ThrottlingPeriod)
                    sentTimes.Dequeue();
                if (sentTimes.Count >= options.MessagesAllowedInPeriod)
                {
                    Thread.Sleep(sentTimes.Dequeue() + options.ThrottlingPeriod - DateTime.UtcNow);
                }
                sentTimes.Enqueue(DateTime.UtcNow);
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void Close()
        {
            if (IsConnected)
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
        }

        private void Receive(ClientWebSocket socket)
        {
            byte[] buffer = new byte[8192];
            StringBuilder text = new StringBuilder();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (!result.EndOfMessage)
                        continue;

                    foreach (string line in text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        OnMessage?.Invoke(this, new OnMessageEventArgs { Message = line });
                    text.Clear();
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
                OnError?.Invoke(this, new OnErrorEventArgs { Exception = e });
            }

            // Once the socket ends nothing reconnects here, where TwitchLib's client can reconnect
            // by its reconnection policy.
            socket.Dispose();
            OnDisconnected?.Invoke(this, new OnDisconnectedEventArgs());
        }
    }
}

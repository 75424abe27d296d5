// Stand-in for TwitchLib.Client, which NuGet does not serve here: logs in to Twitch's chat over
// an IClient, joins one channel and raises an event for each chat line, with the sender's badges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwitchLib.Client.Events;
using TwitchLib.Client.Exceptions;
using TwitchLib.Client.Models;
using TwitchLib.Communication.Events;
using TwitchLib.Communication.Interfaces;

namespace TwitchLib.Client.Models
{
    public class ConnectionCredentials
    {
        public ConnectionCredentials(string twitchUsername, string twitchOAuth)
        {
            TwitchUsername = twitchUsername;
            TwitchOAuth = twitchOAuth.StartsWith("oauth:") ? twitchOAuth : "oauth:" + twitchOAuth;
        }

        public string TwitchUsername { get; }
        public string TwitchOAuth { get; }
    }

    /// <summary>
    /// Carries only these five values in this stub; TwitchLib's chat message also carries many
    /// more, such as the display name, the channel and bits.
    /// </summary>
    public class ChatMessage
    {
        public string Username { get; set; }
        public string Message { get; set; }
        public bool IsSubscriber { get; set; }
        public bool IsVip { get; set; }
        public bool IsBroadcaster { get; set; }
    }
}

namespace TwitchLib.Client.Exceptions
{
    public class ErrorLoggingInException : Exception
    {
        public ErrorLoggingInException(string message, string username) : base(message) { Username = username; }
        public string Username { get; }
    }

    public class FailureToReceiveJoinConfirmationException : Exception
    {
        public FailureToReceiveJoinConfirmationException(string channel, string details) : base(details)
        {
            Channel = channel;
            Details = details;
        }

        public string Channel { get; }
        public string Details { get; }
    }
}

namespace TwitchLib.Client.Events
{
    /// <summary>
    /// These arguments carry at most one value in this stub; in TwitchLib the connected event's
    /// arguments also name the bot's user and the channel it joins.
    /// </summary>
    public class OnConnectedArgs : EventArgs { }
    public class OnConnectionErrorArgs : EventArgs { public Exception Error { get; set; } }
    public class OnJoinedChannelArgs : EventArgs { public string Channel { get; set; } }
    public class OnIncorrectLoginArgs : EventArgs { public ErrorLoggingInException Exception { get; set; } }
    public class OnLogArgs : EventArgs { public string Data { get; set; } }
    public class OnMessageReceivedArgs : EventArgs { public ChatMessage ChatMessage { get; set; } }
    public class OnFailureToReceiveJoinConfirmationArgs : EventArgs { public FailureToReceiveJoinConfirmationException Exception { get; set; } }
}

namespace TwitchLib.Client
{
    public class TwitchClient
    {
        private const int JoinTimeout = 5000;

        private readonly IClient client;
        private ConnectionCredentials credentials;
        private string channel;
        private Timer joinTimer;

        /// <summary>
        /// A null client throws here at the first event subscription, where TwitchLib's client
        /// builds its own websocket client instead.
        /// </summary>
        public TwitchClient(IClient client)
        {
            this.client = client;
            client.OnMessage += (sender, e) => HandleLine(e.Message);
            client.OnDisconnected += (sender, e) => OnDisconnected?.Invoke(this, e);
            client.OnError += (sender, e) => OnError?.Invoke(this, e);
        }

        public bool IsConnected => client.IsConnected;

        public event EventHandler<OnConnectedArgs> OnConnected;
        public event EventHandler<OnConnectionErrorArgs> OnConnectionError;
        public event EventHandler<OnDisconnectedEventArgs> OnDisconnected;
        public event EventHandler<OnJoinedChannelArgs> OnJoinedChannel;
        public event EventHandler<OnIncorrectLoginArgs> OnIncorrectLogin;
        public event EventHandler<OnErrorEventArgs> OnError;
        public event EventHandler<OnLogArgs> OnLog;
        public event EventHandler<OnMessageReceivedArgs> OnMessageReceived;
        public event EventHandler<OnFailureToReceiveJoinConfirmationArgs> OnFailureToReceiveJoinConfirmation;

        public void Initialize(ConnectionCredentials credentials, string channel)
        {
            this.credentials = credentials;
            this.channel = channel.TrimStart('#').ToLowerInvariant();
        }

        /// <summary>Opens the connection, asks for tags, logs in and joins the channel.</summary>
        public void Connect()
        {
            try
            {
                client.Open();
                client.Send("CAP REQ :twitch.tv/tags twitch.tv/commands");
                client.Send("PASS " + credentials.TwitchOAuth);
                client.Send("NICK " + credentials.TwitchUsername.ToLowerInvariant());
                client.Send("JOIN #" + channel);
            }
            catch (Exception e)
            {
                OnConnectionError?.Invoke(this, new OnConnectionErrorArgs { Error = e });
                return;
            }

            joinTimer = new Timer(_ => OnFailureToReceiveJoinConfirmation?.Invoke(this, new OnFailureToReceiveJoinConfirmationArgs
            {
                Exception = new FailureToReceiveJoinConfirmationException(channel, $"No confirmation of joining #{channel} came within {JoinTimeout} ms.")
            }), null, JoinTimeout, Timeout.Infinite);
        }

        public void Disconnect()
        {
            joinTimer?.Dispose();
            client.Close();
        }

        /// <summary>Handles one line of the chat: [@tags] [:prefix] COMMAND params [:trailing].</summary>
        private void HandleLine(string line)
        {
            OnLog?.Invoke(this, new OnLogArgs { Data = line });

            Dictionary<string, string> tags = new Dictionary<string, string>();
            if (line.StartsWith("@"))
            {
                string[] parts = line.Substring(1).Split(new[] { ' ' }, 2);
                tags = parts[0].Split(';').Select(tag => tag.Split(new[] { '=' }, 2)).ToDictionary(tag => tag[0], tag => tag.Length > 1 ? tag[1] : "");
                line = parts.Length > 1 ? parts[1] : "";
            }

            string prefix = "";
            if (line.StartsWith(":"))
            {
                string[] parts = line.Substring(1).Split(new[] { ' ' }, 2);
                prefix = parts[0];
                line = parts.Length > 1 ? parts[1] : "";
            }

            int trailingStart = line.IndexOf(" :");
            string trailing = trailingStart >= 0 ? line.Substring(trailingStart + 2) : "";
            string[] words = (trailingStart >= 0 ? line.Substring(0, trailingStart) : line).Split(' ');
            string nick = prefix.Split('!')[0];

            // Only these cases do more than raise OnLog in this stub; TwitchLib also turns other
            // commands, such as whispers and user notices, into events.
            switch (words[0])
            {
                case "PING":
                    client.Send("PONG :" + trailing);
                    break;
                case "001":
                    OnConnected?.Invoke(this, new OnConnectedArgs());
                    break;
                case "NOTICE" when trailing.Contains("Login authentication failed") || trailing.Contains("Improperly formatted auth"):
                    OnIncorrectLogin?.Invoke(this, new OnIncorrectLoginArgs { Exception = new ErrorLoggingInException(trailing, credentials.TwitchUsername) });
                    break;
                case "JOIN" when nick == credentials.TwitchUsername.ToLowerInvariant():
                    joinTimer?.Dispose();
                    OnJoinedChannel?.Invoke(this, new OnJoinedChannelArgs { Channel = words[1].TrimStart('#') });
                    break;
                case "PRIVMSG":
                    tags.TryGetValue("badges", out string badges);
                    List<string> badgeNames = (badges ?? "").Split(',').Select(badge => badge.Split('/')[0]).ToList();
                    OnMessageReceived?.Invoke(this, new OnMessageReceivedArgs
                    {
                        ChatMessage = new ChatMessage
                        {
                            Username = nick,
                            Message = trailing,
                            IsSubscriber = badgeNames.Contains("subscriber") || badgeNames.Contains("founder"),
                            IsVip = badgeNames.Contains("vip"),
                            IsBroadcaster = badgeNames.Contains("broadcaster")
                        }
                    });
                    break;
            }
        }
    }
}

/*
 * Runs a WPF window that shows a chat vote on game effects and reports the winner to a connected
 * client over a pipe server. A client connects, and effects are drawn at random from EffectsList
 * into the EffectContainer panel. Twitch chat messages that are plain numbers are checked against
 * the current round's item numbers and the subscriber or VIP flags. They are then counted as votes
 * on the UI thread, where each item's progress bar and percent label are updated. ClearEffectsList
 * picks the item with the highest percent, sends it through the pipe server and resets the round.
 * When the pipe client disconnects, Twitch is disconnected and all voting state is reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TwitchChatVotingWindow.UserControls;
using TwitchLib.Communication;
using TwitchLib.Communication.Clients;
using TwitchLib.Client;
using TwitchLib.Communication.Models;
using TwitchLib.Communication.Interfaces;
using TwitchLib.Communication.Enums;
using System.Diagnostics;
using System.Net;

namespace TwitchChatVotingWindow
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor so that other code can reach the single running window without
        /// holding a reference to it.
        /// </summary>
        protected internal static MainWindow instance = null;
        /// <summary>
        /// Checked on the UI thread before any vote is counted; it is reset to false when the pipe
        /// client disconnects.
        /// </summary>
        public bool allowTwitchVoting = false;
        /// <summary>
        /// When true, only subscribers or the broadcaster may vote; when both this and vipOnly are
        /// true, a voter must pass both checks unless they are the broadcaster.
        /// </summary>
        public bool subscriberOnly = false;
        public bool vipOnly = false;
        /// <summary>
        /// Item number last handed out by RandomizeEffects. A round numbers its items either 1 to 4
        /// or 5 to 8, so after a round this is 4 or 8, and the chat handler uses it to tell which
        /// range is open.
        /// </summary>
        public int effectNumber = 0;
        /// <summary>
        /// Created in Window_Loaded, so RandomizeEffects relies on the window having loaded first.
        /// </summary>
        Random rnd;


        /// <summary>
        /// One chat user's vote in the current round, where Value holds the ItemNumber of the item
        /// they chose.
        /// </summary>
        public class UserVote
        {
            public string Username { get; set; }
            public int Value { get; set; }

            public UserVote(string username, int value)
            {
                this.Username = username;
                this.Value = value;
            }
        }

        /// <summary>
        /// Effect names that the random draw picks from, by index.
        /// </summary>
        public List<string> EffectsList;
        public List<EffectItem> currentEffectItems;
        readonly string currentModVersion = "0.8.1";
        /// <summary>
        /// Holds at most one entry per username, compared case-insensitively, and is emptied by
        /// ClearEffectsList.
        /// </summary>
        public List<UserVote> usersVoted;
        /// <summary>
        /// Counts distinct voters in the round and not vote changes; it is the Maximum of every
        /// progress bar and the divisor for the percent labels.
        /// </summary>
        public int totalVotes = 0;

        WebSocketClient twitchWebSocket;
        TwitchClient twitchClient;
        public VotingWindowConnection.NServer pipeServer;
        WebClient getNewestModVersionClient;
        bool checkForUpdatesSilently = false;

        /// <summary>
        /// Only wires up the Twitch client and pipe server here. Credentials, the random generator,
        /// the update check and the pipe server start are all left to Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            instance = this;

            this.EffectsList = new List<string>();
            this.currentEffectItems = new List<EffectItem>();
            this.usersVoted = new List<UserVote>();

            // One WebClient is reused for both the version check and the download-page lookup, and
            // its completion handler is attached once here.
            this.getNewestModVersionClient = new WebClient();
            this.getNewestModVersionClient.DownloadStringCompleted += this.GetNewestModVersionClient_DownloadStringCompleted;

            // TWITCH INITIALIZATION
            var clientOptions = new ClientOptions()
            {
                ClientType = ClientType.Chat,
                MessagesAllowedInPeriod = 750,
                ThrottlingPeriod = TimeSpan.FromSeconds(5),
            };
            // The chat client runs over this websocket, with sending throttled to the message
            // count and period set in clientOptions.
            this.twitchWebSocket = new WebSocketClient(clientOptions);
            this.twitchClient = new TwitchClient(this.twitchWebSocket);
            // The connect and disconnect handlers forward the connection state to the pipe client,
            // the message handler counts votes, and the remaining handlers only write to the
            // console.
            this.twitchClient.OnConnected += this.TwitchClient_OnConnected;
            this.twitchClient.OnConnectionError += this.TwitchClient_OnConnectionError;
            this.twitchClient.OnDisconnected += this.TwitchClient_OnDisconnected;
            this.twitchClient.OnJoinedChannel += this.TwitchClient_OnJoinedChannel;
            this.twitchClient.OnIncorrectLogin += this.TwitchClient_OnIncorrectLogin;
            this.twitchClient.OnError += this.TwitchClient_OnError;
            this.twitchClient.OnLog += this.TwitchClient_OnLog;
            this.twitchClient.OnMessageReceived += this.TwitchClient_OnMessageReceived;
            this.twitchClient.OnFailureToReceiveJoinConfirmation += this.TwitchClient_OnFailureToReceiveJoinConfirmation;

            // NAMED PIPE INITIALIZATION
            this.pipeServer = new VotingWindowConnection.NServer();
            this.pipeServer.ClientDisconnected += this.PipeServer_ClientDisconnected;
        }

        /// <summary>
        /// Ends a round. When sendResult is true, the winner is taken from the percent labels,
        /// where items at 0% are ignored and the first item holding the highest percent wins. For
        /// example, labels 40%, 40% and 20% pick the first item. If every label reads 0%, noVotes
        /// is true and the effect name stays empty. The panel, items, voters and total are then
        /// cleared either way.
        /// </summary>
        public void ClearEffectsList(bool sendResult, bool fadeOutAnim = true)
        {
            string deployEffect = "";
            bool noVotes = false;

            // Invoke blocks until the UI work is done, so deployEffect and noVotes are filled in
            // before the result is sent below.
            this.Dispatcher.Invoke(() => 
            {
                if (sendResult)
                {
                    // Get the highest percent number
                    List<int> percents = new List<int>();
                    // First pass collects only non-zero percents, so percents being empty means
                    // nobody voted for any item.
                    for (int i = 0; i < this.currentEffectItems.Count; i++)
                    {
                        int percent = Int32.Parse(this.currentEffectItems[i].ValuePercentLabel.Text.Replace('%', '\0'));
                        if(percent != 0)
                        {
                            percents.Add(percent);
                        }
                    }

                    if(percents.Count != 0)
                    {
                        // Get the effect to activate
                        int highestPercent = percents.Max();
                        // Second pass re-reads the labels and stops at the first match, which
                        // settles ties in list order.
                        for (int i = 0; i < this.currentEffectItems.Count; i++)
                        {
                            int percent = Int32.Parse(this.currentEffectItems[i].ValuePercentLabel.Text.Replace('%', '\0'));
                            if (percent == highestPercent)
                            {
                                deployEffect = this.currentEffectItems[i].EffectName;
                                break;
                            }
                        }
                    }
                    else
                    {
                        noVotes = true;
                    }
                }

                // Fade-outs are started with a 0.1 second duration, and the items are then removed
                // from the panel in the same dispatcher call.
                if (fadeOutAnim)
                {
                    // Play fade out animation
                    for (int i = 0; i < this.currentEffectItems.Count; i++)
                    {
                        this.currentEffectItems[i].PerformFadeOutAnimation(TimeSpan.FromSeconds(0.1));
                    }
                }

                // Clearing items, voters and the total together starts the next round from zero.
                // The voting handler also requires a non-empty currentEffectItems, so this stops
                // any further votes from counting.
                this.EffectContainer.Children.Clear();
                this.currentEffectItems.Clear();
                this.usersVoted.Clear();

                this.totalVotes = 0;
                this.TotalVotesLabel.Text = "Total votes: 0";
            });

            // The result is sent outside the dispatcher call, with noVotes written first and then
            // the effect name; the receiver must read them in that order.
            if (sendResult)
            {
                VotingWindowConnection.Message msg = VotingWindowConnection.Message.Create(VotingWindowConnection.MessageSendMode.reliable, VotingWindowConnection.MessageTypes.voteEffectResult);
                msg.Add(noVotes);
                msg.Add(deployEffect);
                this.pipeServer.SendToAll(msg);
            }
        }

        /// <summary>
        /// Builds a round of three distinct random effects plus a "Random Effect" item. It returns
        /// at once if a round is still shown. The draw runs on a worker task, and the controls are
        /// created through the dispatcher.
        /// </summary>
        public void RandomizeEffects()
        {
            // An empty item list is the only state in which a new round may start, so calling this
            // during a round does nothing.
            if (this.currentEffectItems.Count != 0) return;

            List<int> rndEffects = new List<int>();
            // The loop draws three indices, then checks them on the next pass. Any duplicate
            // clears the list and triggers a new draw, so it ends only with three distinct
            // indices.
            Task.Run(() =>
            {
                while(true)
                {
                    if(rndEffects.Count != 3)
                    {
                        rndEffects.Clear();
                        rndEffects.Add(rnd.Next(0, this.EffectsList.Count));
                        rndEffects.Add(rnd.Next(0, this.EffectsList.Count));
                        rndEffects.Add(rnd.Next(0, this.EffectsList.Count));
                    }
                    else if(rndEffects.Count == 3)
                    {
                        if (ContainsAnyIdenticalNumbers(rndEffects))
                        {
                            rndEffects.Clear();
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // Wraps numbering after the 5 to 8 round. For example, effectNumber 0 gives items
                // 1, 2, 3 and 4. Then 4 gives 5, 6, 7 and 8, and then 8 resets to 0, so the next
                // round gives 1 to 4 again.
                if (effectNumber == 8) effectNumber = 0;

                this.Dispatcher.Invoke(() =>
                {
                    // Each item gets the next number as it is added, so the three drawn effects
                    // take the first three numbers of the range.
                    for (int i = 0; i < rndEffects.Count; i++)
                    {
                        effectNumber++;
                        EffectItem effectItem = new EffectItem(this.EffectsList[rndEffects[i]]);
                        effectItem.ItemNumber = this.effectNumber;
                        currentEffectItems.Add(effectItem);

                        this.EffectContainer.Children.Add(effectItem);
                        effectItem.PerformFadeInAnimation(TimeSpan.FromSeconds(0.7));
                    }

                    // The list was empty on entry, so a count of 3 means the three drawn items
                    // were just added; the extra item takes the fourth number, 4 or 8.
                    if(currentEffectItems.Count == 3)
                    {
                        effectNumber++;
                        EffectItem effectItem = new EffectItem("Random Effect");
                        effectItem.ItemNumber = this.effectNumber;
                        currentEffectItems.Add(effectItem);

                        this.EffectContainer.Children.Add(effectItem);
                        effectItem.PerformFadeInAnimation(TimeSpan.FromSeconds(0.7));
                    }
                });
            });
        }

        /// <summary>
        /// Marks every current item as Disabled. The voting handler skips disabled items when
        /// adding or moving a vote, but it still counts the voter in totalVotes.
        /// </summary>
        public void DisableEffects()
        {
            // Disable current effects
            if (this.currentEffectItems.Count != 0)
            {
                for (int i = 0; i < this.currentEffectItems.Count; i++)
                {
                    this.currentEffectItems[i].Disabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the characters of s in reverse order.
        /// </summary>
        public string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Groups equal values and reports true if any group has more than one member. For example,
        /// [2, 5, 2] gives true and [2, 5, 7] gives false.
        /// </summary>
        public bool ContainsAnyIdenticalNumbers(List<int> list)
        {
            var result = list.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
            if (result.Count != 0)
                return true;
            else return false;
        }

        /// <summary>
        /// Compares names after ToLower, so "Alice" and "alice" count as the same voter.
        /// </summary>
        public bool UserVotedListContainsUsername(string username)
        {
            for(int i = 0; i < this.usersVoted.Count; i++)
            {
                UserVote voter = this.usersVoted[i];
                if (voter.Username.ToLower() == username.ToLower())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same case-insensitive match as UserVotedListContainsUsername and returns null
        /// when the name has no vote.
        /// </summary>
        public UserVote GetUserVote(string username)
        {
            for (int i = 0; i < this.usersVoted.Count; i++)
            {
                UserVote voter = this.usersVoted[i];
                if (voter.Username.ToLower() == username.ToLower())
                    return voter;
            }

            return null;
        }

        /// <summary>
        /// Losing the pipe client ends everything it controlled. The handler disconnects chat,
        /// clears the voting flags and drops the round without sending a result, because nobody is
        /// left to receive it.
        /// </summary>
        private void PipeServer_ClientDisconnected(object sender, VotingWindowConnection.ClientDisconnectedEventArgs e)
        {
            this.DisconnectFromTwitch();
            this.subscriberOnly = false;
            this.vipOnly = false;
            this.allowTwitchVoting = false;
            this.ClearEffectsList(false);
        }

        /// <summary>
        /// IsConnected guards keep repeated connect or disconnect requests from reaching the client
        /// twice.
        /// </summary>
        public void ConnectToTwitch()
        {
            if (!this.twitchClient.IsConnected)
                this.twitchClient.Connect();
        }

        public void DisconnectFromTwitch()
        {
            if (this.twitchClient.IsConnected)
                this.twitchClient.Disconnect();
        }

        /// <summary>
        /// Tells the pipe client that chat is live; the disconnect handler below sends the matching
        /// message.
        /// </summary>
        private void TwitchClient_OnConnected(object sender, TwitchLib.Client.Events.OnConnectedArgs e)
        {
            VotingWindowConnection.Message msg = VotingWindowConnection.Message.Create(VotingWindowConnection.MessageSendMode.reliable, VotingWindowConnection.MessageTypes.twitchConnected);
            this.pipeServer.SendToAll(msg);

            Console.WriteLine("Connected to twitch.");
        }

        private void TwitchClient_OnConnectionError(object sender, TwitchLib.Client.Events.OnConnectionErrorArgs e)
        {
            Console.WriteLine("(!) Twitch connection error. Details: {0}", e.Error.Message);
        }

        private void TwitchClient_OnDisconnected(object sender, TwitchLib.Communication.Events.OnDisconnectedEventArgs e)
        {
            VotingWindowConnection.Message msg = VotingWindowConnection.Message.Create(VotingWindowConnection.MessageSendMode.reliable, VotingWindowConnection.MessageTypes.twitchDisconnected);
            this.pipeServer.SendToAll(msg);

            Console.WriteLine("Twitch disconnected successfull.");
        }

        private void TwitchClient_OnJoinedChannel(object sender, TwitchLib.Client.Events.OnJoinedChannelArgs e)
        {
            Console.WriteLine("Twitch connected successfully to channel {0}.", e.Channel);
        }

        private void TwitchClient_OnIncorrectLogin(object sender, TwitchLib.Client.Events.OnIncorrectLoginArgs e)
        {
            Console.WriteLine("(!) Twitch incorrect login. Details: {0}, StackTrace: {1}, Username: {2}", e.Exception.Message, e.Exception.StackTrace, e.Exception.Username);
        }

        private void TwitchClient_OnError(object sender, TwitchLib.Communication.Events.OnErrorEventArgs e)
        {
            Console.WriteLine("(!) Twitch an error occurred: {0}", e.Exception.Message);
        }

        private void TwitchClient_OnLog(object sender, TwitchLib.Client.Events.OnLogArgs e)
        {
            Console.WriteLine("Twitch log: {0}", e.Data);
        }

        private void TwitchClient_OnFailureToReceiveJoinConfirmation(object sender, TwitchLib.Client.Events.OnFailureToReceiveJoinConfirmationArgs e)
        {
            Console.WriteLine("(!) Twitch connection error. Details: {0}, Channel: {1}", e.Exception.Details, e.Exception.Channel);
        }

        /// <summary>
        /// Turns a chat message into a vote. The text must be a whole integer from 1 to 8 that
        /// falls in the open range: 1 to 4 when effectNumber is 4, and 5 to 8 when it is 8. The
        /// voter must also pass the subscriber and VIP flags. The counting runs later on the UI
        /// thread.
        /// </summary>
        private void TwitchClient_OnMessageReceived(object sender, TwitchLib.Client.Events.OnMessageReceivedArgs e)
        {
            try
            {
                // Try parse result
                int parseResult;
                // Any text that is not an integer, for example "2!" or "vote 2", is ignored
                // without a message.
                bool parseSuccess = int.TryParse(e.ChatMessage.Message, out parseResult);
                if (parseSuccess)
                {
                    // Check parse result number
                    if (parseResult <= 0 || parseResult > 8) return;

                    // Check for effect number
                    if (this.effectNumber == 4)
                    {
                        // With items numbered 1 to 4, numbers 5 to 8 belong to the other range and
                        // are dropped.
                        if (parseResult > 4)
                            return;
                    }
                    else if (this.effectNumber == 8)
                    {
                        if (parseResult < 5)
                            return;
                    }
                    else
                    {
                        // Any other effectNumber, such as 0 before the first round, means no range
                        // is open, so every vote is dropped.
                        return;
                    }

                    // Check subscriberOnly flag
                    if (this.subscriberOnly)
                        if (!e.ChatMessage.IsSubscriber && !e.ChatMessage.IsBroadcaster)
                            return;

                    // Check vipOnly flag
                    if (this.vipOnly)
                        if (!e.ChatMessage.IsVip && !e.ChatMessage.IsBroadcaster)
                            return;

                    // BeginInvoke queues the vote on the UI thread, since the progress bars and
                    // labels may only be changed there. allowTwitchVoting and the item count are
                    // therefore checked when the vote runs, not when it arrived.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Votes count only while voting is allowed and a round is shown.
                        if (this.allowTwitchVoting && this.currentEffectItems.Count != 0)
                        {
                            if (!UserVotedListContainsUsername(e.ChatMessage.Username))
                            {
                                // Vote for effect
                                for (int i = 0; i < this.currentEffectItems.Count; i++)
                                {
                                    // Adds one to the first enabled item whose ItemNumber matches.
                                    // If the matching item is disabled, no bar moves, but the
                                    // voter is still counted and recorded below.
                                    EffectItem effectItem = this.currentEffectItems[i];
                                    if (!effectItem.Disabled)
                                    {
                                        if (effectItem.ItemNumber == parseResult)
                                        {
                                            effectItem.ValueProgressBar.Value += 1;
                                            break;
                                        }
                                    }
                                }

                                // Add vote to total votes
                                this.totalVotes++;
                                // totalVotes grows only for first-time voters, so changing a vote
                                // never changes the total.
                                this.TotalVotesLabel.Text = "Total votes: " + this.totalVotes.ToString();

                                // Update voting bars
                                for (int i = 0; i < this.currentEffectItems.Count; i++)
                                {
                                    // Every bar's Maximum is reset to the new total, and each
                                    // percent is recomputed as value times 100 over total, rounded
                                    // to whole numbers with ties going to the even number. For
                                    // example, 1 of 3 gives 33%, and 1 of 8 gives 12.5, which
                                    // shows as 12%.
                                    this.currentEffectItems[i].ValueProgressBar.Maximum = this.totalVotes;
                                    this.currentEffectItems[i].ValuePercentLabel.Text = Math.Round((this.currentEffectItems[i].ValueProgressBar.Value * 100) / this.totalVotes, 0).ToString() + "%";
                                }

                                // Add user to the already voted users list
                                this.usersVoted.Add(new UserVote(e.ChatMessage.Username, parseResult));
                            }
                            else
                            {
                                // A repeat voter moves their vote. They lose one from the item
                                // they chose before and gain one on the new item, while the total
                                // stays the same.
                                UserVote userVote = GetUserVote(e.ChatMessage.Username);
                                // The name was just found by UserVotedListContainsUsername, so a
                                // null here would mean the list changed between the two lookups.
                                if (userVote == null) return;

                                // Check if the user has voted for the same effekt
                                if (userVote.Value == parseResult)
                                    return;

                                // The old vote is taken back only if its item is still enabled; a
                                // disabled item keeps the count it had.
                                for (int i = 0; i < this.currentEffectItems.Count; i++)
                                {
                                    EffectItem effectItem = this.currentEffectItems[i];
                                    if (!effectItem.Disabled)
                                    {
                                        if (effectItem.ItemNumber == userVote.Value)
                                        {
                                            effectItem.ValueProgressBar.Value -= 1;
                                            break;
                                        }
                                    }
                                }

                                // Vote for effect
                                for (int i = 0; i < this.currentEffectItems.Count; i++)
                                {
                                    EffectItem effectItem = this.currentEffectItems[i];
                                    if (!effectItem.Disabled)
                                    {
                                        if (effectItem.ItemNumber == parseResult)
                                        {
                                            effectItem.ValueProgressBar.Value += 1;
                                            break;
                                        }
                                    }
                                }

                                // Update voting bars
                                for (int i = 0; i < this.currentEffectItems.Count; i++)
                                {
                                    // Recomputing with the unchanged total shifts the percent from
                                    // the old item to the new one. For example, with 4 votes,
                                    // moving one vote takes one item from 50% to 25% and another
                                    // from 25% to 50%.
                                    this.currentEffectItems[i].ValueProgressBar.Maximum = this.totalVotes;
                                    this.currentEffectItems[i].ValuePercentLabel.Text = Math.Round((this.currentEffectItems[i].ValueProgressBar.Value * 100) / this.totalVotes, 0).ToString() + "%";
                                }

                                // Edit voted list entry
                                userVote.Value = parseResult;
                            }
                        }
                    }));
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("(!) Error in TwitchClient_OnMessageReceived. Details: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Handles the reply to the version request. A download error, a cancellation or any
        /// exception each shows an error box. The "no update" box is shown only when the check was
        /// started by the button, because a silent check stays quiet in that case.
        /// </summary>
        private void GetNewestModVersionClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if(e.Error == null)
                {
                    if(!e.Cancelled)
                    {
                        // The versions are compared number by number, so "0.10.0" is newer than
                        // "0.8.1"; text that is no version counts as no update.
                        Version newestVersion;
                        if(Version.TryParse(e.Result.Trim(), out newestVersion) && newestVersion > new Version(this.currentModVersion))
                        {
                            // New version available
                            Console.WriteLine("Version {0} of ChaosIV available!", e.Result);
                            // On Yes, the download page address is fetched synchronously with the
                            // same WebClient. Nothing happens on No.
                            MessageBoxResult result = MessageBox.Show(String.Format("Version {0} of ChaosIV Twitch Edition is available! Do you want to visit the download page?", e.Result), "Update available!", MessageBoxButton.YesNo, MessageBoxImage.Information);
                            switch (result)
                            {
                                case MessageBoxResult.Yes:
                                    string urlDownload = getNewestModVersionClient.DownloadString("https://updates.example/downloadPage.txt");
                                    Uri downloadUri;
                                    // Only an absolute http or https address is passed to
                                    // Process.Start. Blank text or any other scheme shows a
                                    // failure box instead.
                                    if (!String.IsNullOrWhiteSpace(urlDownload)
                                        && Uri.TryCreate(urlDownload.Trim(), UriKind.Absolute, out downloadUri)
                                        && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                                    {
                                        Process.Start(downloadUri.AbsoluteUri);
                                    }
                                    else
                                    {
                                        MessageBox.Show("Could not open download page.");
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // No new update available
                            Console.WriteLine("No new update available.");
                            if (!this.checkForUpdatesSilently)
                            {
                                MessageBox.Show("There is currently no new update available.", "No new update");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("An unknown error occurred while receiving version info.", "Checking for updates error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Error while receiving version info. Details: " + e.Error.Message, "Checking for updates error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Checking for updates error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the version download in the background; the answer arrives in
        /// GetNewestModVersionClient_DownloadStringCompleted.
        /// </summary>
        private void CheckForUpdates(bool silent)
        {
            try
            {
                // Stored in a field so the completion handler knows whether this check was silent;
                // a later call overwrites it.
                this.checkForUpdatesSilently = silent;
                this.getNewestModVersionClient.DownloadStringAsync(new Uri("https://updates.example/modVersion"));
            }
            catch(Exception ex)
            {
                MessageBox.Show("CheckForUpdates error. Details: " + ex.Message, $"Checking for updates error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// DragMove is called only while this is true.
        /// </summary>
        bool allowDrag = true;

        /// <summary>
        /// Disconnects chat, then stops and destroys the pipe server on a worker task. Task.WaitAll
        /// blocks closing until that shutdown is done.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disconnect from twitch
            if (this.twitchClient.IsConnected)
                this.twitchClient.Disconnect();

            // Stop pipe server
            Task deInitTask = Task.Run(() =>
            {
                // Stop pipe server
                this.pipeServer.Stop();
                this.pipeServer.Destroy();
            });
            Task.WaitAll(deInitTask);
        }

        /// <summary>
        /// Prepares everything the window needs in a fixed order: settings, the random generator,
        /// Twitch credentials, a silent update check, then the pipe server. Any missing file, blank
        /// credential or exception closes the process.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Load app settings
                string path = ".\\ChaosIVTwitchEdition.ini";

                // The settings file is looked up relative to the working directory, so the app
                // must be started from the folder that holds it.
                if (!System.IO.File.Exists(path))
                {
                    MessageBox.Show("Could not load settings because the settings file is missing. Please redownload the mod if necessary. This window will close now.", "Can not continue", MessageBoxButton.OK, MessageBoxImage.Warning);
                    System.Environment.Exit(0);
                }
                else
                {
                    // Twitch connects with the user name, OAuth token and channel from the
                    // settings; any of them blank or whitespace stops the app before Initialize.
                    AppSettings.LoadSettings(path);

                    // Check if twitch credentials are loaded
                    if (string.IsNullOrWhiteSpace(AppSettings.userName) || string.IsNullOrWhiteSpace(AppSettings.channelName) || string.IsNullOrWhiteSpace(AppSettings.oAuth))
                    {
                        MessageBox.Show("Not all twitch credentials are available. Please check the settings file. To avoid any errors, this window will close now.", "Can not continue", MessageBoxButton.OK, MessageBoxImage.Warning);
                        System.Environment.Exit(0);
                    }

                    // Created only after settings load, so a failed load exits before
                    // RandomizeEffects could use it.
                    this.rnd = new Random();
                    // Setting IsChecked from the settings raises
                    // MakeWindowGreenChkbox_CheckedChanged when it changes the value, which
                    // applies the green layout at start.
                    this.MakeWindowGreenChkbox.IsChecked = AppSettings.startInOBSReadyMode;
                }

                // Intitialize twitch
                this.twitchClient.Initialize(new TwitchLib.Client.Models.ConnectionCredentials(AppSettings.userName, AppSettings.oAuth), AppSettings.channelName);

                // Check for updates
                this.CheckForUpdates(true);

                // Start pipe server
                this.pipeServer.Start(8000, 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("An error occurred in the main window. Details: {0} - This window will close now.", ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Holding the left button while moving drags the whole window; this matters in green mode,
        /// which removes the title bar.
        /// </summary>
        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (this.allowDrag)
                {
                    this.DragMove();
                }
            }   
        }

        /// <summary>
        /// In green mode the controls are hidden, and they appear only while the mouse is over the
        /// window; MouseLeave hides them again.
        /// </summary>
        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The cast unboxes the nullable IsChecked and assumes the checkbox is never in its
            // indeterminate state.
            if((bool)this.MakeWindowGreenChkbox.IsChecked)
            {
                this.ExitButton.Visibility = Visibility.Visible;
                this.CheckForUpdatesBtn.Visibility = Visibility.Visible;
                this.MakeWindowGreenChkbox.Visibility = Visibility.Visible;
            }
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if ((bool)this.MakeWindowGreenChkbox.IsChecked)
            {
                this.ExitButton.Visibility = Visibility.Hidden;
                this.CheckForUpdatesBtn.Visibility = Visibility.Hidden;
                this.MakeWindowGreenChkbox.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Switches between an opaque pure green, borderless, fixed-size window with hidden
        /// controls and the settings' vote-label brush, and a normal white, resizable window with a
        /// black label.
        /// </summary>
        private void MakeWindowGreenChkbox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if ((bool)this.MakeWindowGreenChkbox.IsChecked)
            {
                this.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xFF, 0x00));
                this.ExitButton.Visibility = Visibility.Hidden;
                this.CheckForUpdatesBtn.Visibility = Visibility.Hidden;
                this.MakeWindowGreenChkbox.Visibility = Visibility.Hidden;
                this.TotalVotesLabel.Foreground = AppSettings.totalVotesBrush;
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
            }
            else
            {
                this.Background = Brushes.White;
                this.ExitButton.Visibility = Visibility.Visible;
                this.CheckForUpdatesBtn.Visibility = Visibility.Visible;
                this.MakeWindowGreenChkbox.Visibility = Visibility.Visible;
                this.TotalVotesLabel.Foreground = Brushes.Black;
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.ResizeMode = ResizeMode.CanResize;
            }
        }

        /// <summary>
        /// A manual check passes false, so it shows a "no update" box when the versions match.
        /// </summary>
        private void CheckForUpdatesBtn_Click(object sender, RoutedEventArgs e)
        {
            this.CheckForUpdates(false);
        }

        /// <summary>
        /// Ends the process at once and does not raise Window_Closing, so the chat disconnect and
        /// pipe shutdown there do not run.
        /// </summary>
        private void ExitButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Environment.Exit(0);
        }
    }
}

/*
 * Runs a chaos mod script for GTA IV that applies game effects, chosen by a chat vote in a
 * separate voting window or picked from an in-game menu. The constructor loads settings and the
 * effect list, creates two deploy timers and a network client that talks to the voting window,
 * builds the NativeUI menus, and then subscribes to the script's tick, per-frame drawing and key
 * events. Connecting sends every votable effect name to the window. Turning voting on starts the
 * timers: one asks the window for the winning effect, the other deploys a random meta effect.
 * Every 100 ms the tick drains the shared action queue, polls votes, expires timed effects and
 * requeues loop actions. Per-frame drawing renders the overlays, the timer bar and up to three
 * recent effect names, all read from the shared RecentEffects and Loops lists.
 */
using ChaosIVTwitchEditionReloaded.Properties;
using ChaosIVTwitchEditionReloaded.VotingWindowConnection;
using GTA;
using GTA.Native;
using NativeUI;
using NativeUI.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Font = GTA.Font;
using KeyEventArgs = GTA.KeyEventArgs;
using Message = ChaosIVTwitchEditionReloaded.VotingWindowConnection.Message;
using Timer = GTA.Timer;

namespace ChaosIVTwitchEditionReloaded
{
    public class Main : Script
    {
        /// <summary>
        /// Set to the running script in the constructor, so other code can reach the timers, lists
        /// and UI items through it.
        /// </summary>
        protected internal static Main instance;

        /// <summary>
        /// Used only for the "ChaosIV" watermark on the timer bar.
        /// </summary>
        private Font fontWatermark;
        /// <summary>
        /// Draws the recent effect names. Its WindowsFont is also used to measure each name, which
        /// sets the width and centering of the text box.
        /// </summary>
        private Font effectFont;

        private Texture menuBanner;
        private Texture twitchBanner;
        /// <summary>
        /// Sprite stretched over the whole screen while ChaosEffects.IsPortraitMode is set.
        /// </summary>
        public Texture portraitImage;

        /// <summary>
        /// Fires DeployEffectTimer_Tick, which asks the voting window for the result. Its
        /// elapsed/interval ratio also sets the fill width of the top timer bar.
        /// </summary>
        public Timer deployEffectTimer;
        /// <summary>
        /// Runs on an interval from ChaosEffects.EffectOptions and deploys a random meta effect. It
        /// is started and stopped together with deployEffectTimer.
        /// </summary>
        public Timer deployMetaEffectTimer;

        /// <summary>
        /// Client for the local voting window. Its Connected, Disconnected and ConnectionFailed
        /// events are handled by the PipeClient_* methods.
        /// </summary>
        public NClient pipeClient;
        /// <summary>
        /// Holds the actions that Main_Tick runs with ExecuteAll at the start of each tick. The
        /// tick queues loop actions here, and so do effect stops.
        /// </summary>
        public ActionQueue pipeClientActionQueue;

        /// <summary>
        /// Gates deploying effects from the menu, the per-tick vote polling and all voting
        /// overlays. It only becomes true through the allow-voting checkbox while connected.
        /// </summary>
        public bool allowVoting;

        /// <summary>
        /// Per-tick actions of the active effects. DeployEffect adds them, and they are removed
        /// when their effect expires, conflicts or is stopped.
        /// </summary>
        public List<Action> Loops = new List<Action>();

        /// <summary>
        /// Effects shown on screen. DeployEffect keeps it at three entries by evicting one before
        /// adding a fourth, and the drawing code reads slots 0 to 2.
        /// </summary>
        public List<ChaosEffects.Effect> RecentEffects = new List<ChaosEffects.Effect>(3);

        // NativeUI instances
        private bool connectToTwitchItemArmed;
        /// <summary>
        /// Same two-click guard as connectToTwitchItemArmed, applied to the effects menu's back
        /// item and reset when the effects menu closes.
        /// </summary>
        private bool backToMainMenuItem8Armed;

        private UIMenu nUIMainMenu;
        private UIMenuItem nUITwitchItem;
        private UIMenuItem nUIEffectsItem;

        private UIMenu nUITwitchMenu;
        public UIMenuItem nUIConnectToTwitchItem;
        public UIMenuItem nUIDisconnectFromTwitchItem;
        public UIMenuCheckboxItem nUITwitchSubOnlyChkbox;
        public UIMenuCheckboxItem nUITwitchVIPOnlyChkbox;
        public UIMenuCheckboxItem nUIAllowTwitchVotingChkbox;
        private UIMenuItem nUIBackToMainMenuItem7;

        private UIMenu nUIEffectsMenu;
        private UIMenuItem nUIEffectsMiscItem;
        private UIMenuItem nUIEffectsPedItem;
        private UIMenuItem nUIEffectsPlayerItem;
        private UIMenuItem nUIEffectsTimeItem;
        private UIMenuItem nUIEffectsVehicleItem;
        private UIMenuItem nUIEffectsWeatherItem;
        private UIMenuItem nUIBackToMainMenuItem8;

        private UIMenu nUIEffectsMiscMenu;
        private UIMenuItem nUIBackToMainMenuItem1;

        private UIMenu nUIEffectsPedMenu;
        private UIMenuItem nUIBackToMainMenuItem2;

        private UIMenu nUIEffectsPlayerMenu;
        private UIMenuItem nUIBackToMainMenuItem3;

        private UIMenu nUIEffectsTimeMenu;
        private UIMenuItem nUIBackToMainMenuItem4;

        private UIMenu nUIEffectsVehicleMenu;
        private UIMenuItem nUIBackToMainMenuItem5;

        private UIMenu nUIEffectsWeatherMenu;
        private UIMenuItem nUIBackToMainMenuItem6;
        // End of NativeUI Menu instances

        void SetupNativeUI()
        {
            UIMenu.Options.AcceptKey = ModSettings.acceptKey;
            UIMenu.Options.UpKey = ModSettings.upKey;
            UIMenu.Options.DownKey = ModSettings.downKey;
            UIMenu.Options.LeftKey = ModSettings.leftKey;
            UIMenu.Options.RightKey = ModSettings.rightKey;

            // Keyboard-only navigation, with sounds on.
            UIMenu.Options.enableControllerSupport = false;

            UIMenu.Options.enableMenuSounds = true;

            // The player can still move with a menu open, but the phone is blocked so its keys do
            // not clash with the menu keys.
            UIMenu.Options.disablePlayerMovementWhenMenuIsOpened = false;
            UIMenu.Options.disablePhoneWhenMenuIsOpened = true;
        }

        void SetupNUIMainMenu()
        {
            // Must exist before SetupNUITwitchMenu runs, because the Twitch back item stores this
            // menu as its NestedMenu.
            nUIMainMenu = new UIMenu("ChaosIV", "Main Menu", menuBanner);

            nUITwitchItem = new UIMenuItem("nUITwitchItem", "Twitch", "Play ChaosIV with twitch integration.", true);
            // The lambdas read nUITwitchMenu and nUIEffectsMenu when clicked, not when created, so
            // those menus may be built after this method.
            nUITwitchItem.OnClick += (sender) =>
            {
                UIMenu.Show(nUITwitchMenu);
            };

            nUIEffectsItem = new UIMenuItem("nUIEffectsItem", "Effects", "All ChaosIV effects.", true);
            nUIEffectsItem.OnClick += (sender) =>
            {
                UIMenu.Show(nUIEffectsMenu);
            };

            nUIMainMenu.AddItem(nUITwitchItem);
            nUIMainMenu.AddItem(nUIEffectsItem);
        }

        void SetupNUITwitchMenu()
        {
            // The subtitle is the configured username, so settings must already be loaded.
            nUITwitchMenu = new UIMenu("", ModSettings.username, twitchBanner);

            nUIConnectToTwitchItem = new UIMenuItem("nUIConnectToTwitchItem", "Connect to Twitch", "This will connect the mod to your twitch chat.", true);
            nUIConnectToTwitchItem.OnClick += NUIConnectToTwitchItem_OnClick;

            // Starts disabled, along with the three checkboxes. ActivateNativeTwitchUIItems
            // enables them and ResetNativeUI disables them again.
            nUIDisconnectFromTwitchItem = new UIMenuItem("nUIDisconnectFromTwitchItem", "Disconnect from Twitch", "This will disconnect the twitch connection and stops the voting.", false);
            nUIDisconnectFromTwitchItem.OnClick += NUIDisconnectFromTwitchItem_OnClick;

            nUITwitchSubOnlyChkbox = new UIMenuCheckboxItem("nUITwitchSubOnlyChkbox", "Subscriber only", "Only subscribers can vote for effects.", false, false);
            nUITwitchSubOnlyChkbox.OnCheckedChanged += NUITwitchSubOnlyChkbox_OnCheckedChanged;

            nUITwitchVIPOnlyChkbox = new UIMenuCheckboxItem("nUITwitchVIPOnlyChkbox", "VIP only", "Only VIP's can vote for effects.", false, false);
            nUITwitchVIPOnlyChkbox.OnCheckedChanged += NUITwitchVIPOnlyChkbox_OnCheckedChanged;

            nUIAllowTwitchVotingChkbox = new UIMenuCheckboxItem("nUIAllowTwitchVotingChkbox", "Allow voting", "This allows or disallows the twitch chat to vote for an effect (This will also start the chaos timer).", false, false);
            nUIAllowTwitchVotingChkbox.OnCheckedChanged += NUIAllowTwitchVotingChkbox_OnCheckedChanged;

            nUIBackToMainMenuItem7 = new UIMenuItem("nUIBackToMainMenuItem7", "< Back", "Goes back to main menu.", true);
            nUIBackToMainMenuItem7.NestedMenu = nUIMainMenu;

            nUITwitchMenu.AddItem(nUIConnectToTwitchItem);
            nUITwitchMenu.AddItem(nUIDisconnectFromTwitchItem);
            nUITwitchMenu.AddItem(nUITwitchSubOnlyChkbox);
            nUITwitchMenu.AddItem(nUITwitchVIPOnlyChkbox);
            nUITwitchMenu.AddItem(nUIAllowTwitchVotingChkbox);
            nUITwitchMenu.AddItem(nUIBackToMainMenuItem7);
        }

        /// <summary>
        /// Needs two clicks while the Twitch menu stays open: the first only arms the item, and
        /// Main_Tick disarms it whenever that menu is closed.
        /// </summary>
        private void NUIConnectToTwitchItem_OnClick(BaseElement sender)
        {
            try
            {
                if (!connectToTwitchItemArmed)
                {
                    connectToTwitchItemArmed = true;
                }
                else
                {
                    // An already connected client ignores the click.
                    if (!pipeClient.IsConnected)
                    {
                        if (Helper.IsVotingWindowOpened())
                        {
                            // Disabling the item blocks repeated connect attempts.
                            // PipeClient_ConnectionFailed or ResetNativeUI enables it again.
                            nUIConnectToTwitchItem.IsEnabled = false;
                            // Connects to port 8000 on the loopback address. Results arrive
                            // through the Connected or ConnectionFailed handler, not as a return
                            // value.
                            pipeClient.Connect("127.0.0.1", 8000, pipeClientActionQueue, 1000, 5);
                        }
                        else
                        {
                            GTANative.ShowMessage("Could not connect to Voting Window. Please make sure it's opened.", 2500);
                            Game.Console.Print("ChaosIV - Could not connect to Voting Window because it's not opened. Please open the Voting Window and try again.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                GTANative.ShowMessage("Unknown error. Please check console for details.", 1000);
                Game.Console.Print("ChaosIV - Unknown error while attempting to connect to Voting Window. Details: " + e);
            }
        }

        /// <summary>
        /// Only sends a Disconnect request. The UI reset happens later in PipeClient_Disconnected
        /// when the client reports the disconnect.
        /// </summary>
        private void NUIDisconnectFromTwitchItem_OnClick(BaseElement sender)
        {
            if (pipeClient.IsConnected)
            {
                Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.Disconnect);
                pipeClient.Send(message, 3);
            }
        }

        /// <summary>
        /// Each options message carries three booleans in a fixed order: allow voting, subscriber
        /// only, VIP only. The changed box supplies newValue in its own slot and the other two are
        /// read from their checkboxes.
        /// </summary>
        private void NUITwitchSubOnlyChkbox_OnCheckedChanged(BaseElement sender, bool newValue)
        {
            Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.VotingWindowOptionsChanged);
            message.Add(nUIAllowTwitchVotingChkbox.IsChecked);
            message.Add(newValue);
            message.Add(nUITwitchVIPOnlyChkbox.IsChecked);
            pipeClient.Send(message, 3);
        }

        private void NUITwitchVIPOnlyChkbox_OnCheckedChanged(BaseElement sender, bool newValue)
        {
            Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.VotingWindowOptionsChanged);
            message.Add(nUIAllowTwitchVotingChkbox.IsChecked);
            message.Add(nUITwitchSubOnlyChkbox.IsChecked);
            message.Add(newValue);
            pipeClient.Send(message, 3);
        }

        /// <summary>
        /// When the client is not connected, nothing is sent and allowVoting and the timers keep
        /// their current state.
        /// </summary>
        private void NUIAllowTwitchVotingChkbox_OnCheckedChanged(BaseElement sender, bool newValue)
        {
            if (pipeClient.IsConnected)
            {
                Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.VotingWindowOptionsChanged);
                message.Add(newValue);
                message.Add(nUITwitchSubOnlyChkbox.IsChecked);
                message.Add(nUITwitchVIPOnlyChkbox.IsChecked);
                pipeClient.Send(message, 3);

                allowVoting = newValue;

                // Turning voting off also stops every timed effect, so nothing keeps running after
                // the timers halt.
                if (allowVoting)
                {
                    deployEffectTimer.Start();
                    deployMetaEffectTimer.Start();
                }
                else
                {
                    deployEffectTimer.Stop();
                    deployMetaEffectTimer.Stop();
                    StopAllTimerEffects();
                }
            }
        }

        void SetupNUIEffectsMenu()
        {
            nUIEffectsMenu = new UIMenu("Effects", "All Effects", menuBanner);
            // The list scrolls after eight visible rows, because
            // ChaosEffects.AddEffectsToNativeUIMenu puts every effect into this one menu.
            nUIEffectsMenu.MaxItemsVisibleAtOnce = 8;

            nUIBackToMainMenuItem8 = new UIMenuItem("nUIBackToMainMenuItem8", "< Back", "Goes back to main menu.", true);
            nUIBackToMainMenuItem8.OnClick += NUIBackToMainMenuItem8_OnClick;

            nUIEffectsMenu.AddItem(nUIBackToMainMenuItem8);
        }

        /// <summary>
        /// The first click arms the item and the second returns to the main menu. The arm is
        /// cleared in Main_Tick once the effects menu closes.
        /// </summary>
        private void NUIBackToMainMenuItem8_OnClick(BaseElement sender)
        {
            if (!backToMainMenuItem8Armed)
            {
                backToMainMenuItem8Armed = true;
            }
            else
            {
                UIMenu.Show(nUIMainMenu);
            }
        }

        /// <summary>
        /// Looks up the effect by the clicked item's label, so the label must match a name that
        /// ChaosEffects.GetEffect knows. Menu deploys only work while voting is on.
        /// </summary>
        public void NUIEffect_OnClick(BaseElement sender)
        {
            if (allowVoting)
            {
                ChaosEffects.Effect effect = ChaosEffects.GetEffect(sender.Text);
                if (effect != null)
                {
                    DeployEffect(effect);
                }
                else
                {
                    // 1000 * 2f gives a 2000 ms message. Below, 1000 * 3f gives 3000 ms.
                    GTANative.ShowMessage($"Could not deploy effect '{sender.Text}'...", (int)(1000 * 2f));
                }
            }
            else
            {
                GTANative.ShowMessage("Could not deploy effect because the voting hasn't started yet.", (int)(1000 * 3f));
            }
        }

        void SetupNUIEffectsMiscMenu()
        {
            nUIEffectsMiscMenu = new UIMenu("Misc", "Misc effects", menuBanner);
        }

        void SetupNUIEffectsPedMenu()
        {
            nUIEffectsPedMenu = new UIMenu("Ped", "Ped effects", menuBanner);
        }

        void SetupNUIEffectsPlayerMenu()
        {
            nUIEffectsPlayerMenu = new UIMenu("Player", "Player effects", menuBanner);
        }

        void SetupNUIEffectsTimeMenu()
        {
            nUIEffectsTimeMenu = new UIMenu("Time", "Time effects", menuBanner);
        }

        void SetupNUIEffectsVehicleMenu()
        {
            nUIEffectsVehicleMenu = new UIMenu("Vehicle", "Vehicle effects", menuBanner);
        }

        void SetupNUIEffectsWeatherMenu()
        {
            nUIEffectsWeatherMenu = new UIMenu("Weather", "Weather effects", menuBanner);
        }

        /// <summary>
        /// Deploys one effect and records it in RecentEffects. A null effect falls back to a random
        /// non-meta effect unless canDeployRandomEffect is false, which the meta timer uses. All
        /// exceptions are logged to the console and swallowed.
        /// </summary>
        public void DeployEffect(ChaosEffects.Effect effect, bool canDeployRandomEffect = true)
        {
            try
            {
                if (ModSettings.enableDebugLogging)
                    Game.Console.Print("ChaosIV Debug Logging: DeployEffect called.");

                if (effect != null)
                {
                    if (ModSettings.enableDebugLogging)
                        Game.Console.Print($"ChaosIV Debug Logging: Deploying effect '{effect.Name}' (In DeployEffect Method)");

                    // A timed effect already in the list is not deployed a second time: only its
                    // Start runs again, so its timer, loop and list slot stay as they are.
                    // Contains uses the list's equality check, while Find matches by Name.
                    if (effect.Timer != null && RecentEffects.Contains(effect))
                    {
                        ChaosEffects.Effect runningEffect = RecentEffects.Find(x => x.Name == effect.Name);
                        if (runningEffect.Start != null)
                            runningEffect.Start();
                    }
                    else
                    {
                        // Conflict handling
                        if (effect.Conflicts != null)
                        {
                            foreach (string conflict in effect.Conflicts)
                            {
                                ChaosEffects.Effect conflictingEffect = RecentEffects.Find(x => x.Name == conflict);
                                if (conflictingEffect != null)
                                {
                                    if (conflictingEffect.Stop != null)
                                        conflictingEffect.Stop();

                                    if (conflictingEffect.Timer != null)
                                        conflictingEffect.Timer.Stop();

                                    if (conflictingEffect.Loop != null)
                                        Loops.Remove(conflictingEffect.Loop);

                                    RecentEffects.Remove(conflictingEffect);
                                }
                            }
                        }

                        if (effect.Start != null)
                            effect.Start();

                        if (effect.Timer != null)
                            effect.Timer.Start();

                        if (effect.Loop != null)
                            Loops.Add(effect.Loop);

                        // With three entries, one is evicted first: the first entry that has no
                        // timer, or whose timer is past its interval. For example, [A timed and
                        // still running, B untimed, C timed] evicts B, then adds the new effect at
                        // the end.
                        if (RecentEffects.Count != 3)
                        {
                            RecentEffects.Add(effect);
                        }
                        else
                        {
                            foreach (ChaosEffects.Effect recentEffect in RecentEffects)
                            {
                                if (recentEffect.Timer != null)
                                {
                                    if (recentEffect.Timer.ElapsedTime > recentEffect.Timer.Interval)
                                    {
                                        RecentEffects.Remove(recentEffect);
                                        // The break is required. Removing from a List<T> inside
                                        // its foreach makes the next MoveNext throw
                                        // InvalidOperationException.
                                        break;
                                    }
                                }
                                else
                                {
                                    RecentEffects.Remove(recentEffect);
                                    break;
                                }
                            }

                            RecentEffects.Add(effect);
                        }
                    }
                }
                else
                {
                    if (canDeployRandomEffect)
                    {
                        if (ModSettings.enableDebugLogging)
                            Game.Console.Print("ChaosIV Debug Logging: Deploying effect failed because 'effect' was null. Trying to deploy random effect.");

                        // The recursive call uses the default canDeployRandomEffect, but recursion
                        // stops at one level because randomEffect is non-null there.
                        ChaosEffects.Effect randomEffect = ChaosEffects.GetRandomEffectWithExclusion(EffectType.Meta);
                        if (randomEffect != null)
                            DeployEffect(randomEffect);
                    }
                }
            }
            catch (Exception e)
            {
                Game.Console.Print($"ChaosIV - Error while deploying effect. Details: {e} - StackTrace: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt(i) does not shift entries that are still to be
        /// visited. Untimed effects stay in the list, and with the default -1 every timed effect is
        /// stopped unless its ID is -1.
        /// </summary>
        public void StopAllTimerEffects(int exceptOfID = -1)
        {
            for (int i = RecentEffects.Count - 1; i >= 0; i--)
            {
                ChaosEffects.Effect effect = RecentEffects[i];

                if (effect.ID != exceptOfID)
                {
                    if (effect.Timer != null)
                    {
                        // The stop callback is queued for the next ExecuteAll and is also called
                        // right away.
                        if (effect.Stop != null)
                            pipeClientActionQueue.Add(effect.Stop);

                        if (effect.Stop != null)
                            effect.Stop();

                        effect.Timer.Stop();

                        if (effect.Loop != null)
                            Loops.Remove(effect.Loop);

                        RecentEffects.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Called once the voting window connection is usable. It enables the disconnect item and
        /// the three checkboxes that start disabled.
        /// </summary>
        public void ActivateNativeTwitchUIItems()
        {
            nUIDisconnectFromTwitchItem.IsEnabled = true;
            nUITwitchSubOnlyChkbox.IsEnabled = true;
            nUITwitchVIPOnlyChkbox.IsEnabled = true;
            nUIAllowTwitchVotingChkbox.IsEnabled = true;
        }

        /// <summary>
        /// Puts the Twitch menu back in its disconnected state: connect enabled, everything else
        /// disabled and unchecked. With disableVoting it also halts both timers and all timed
        /// effects.
        /// </summary>
        public void ResetNativeUI(bool disableVoting)
        {
            UIMenu.HideAllMenus();

            if (disableVoting)
            {
                deployEffectTimer.Stop();
                deployMetaEffectTimer.Stop();
                allowVoting = false;
                StopAllTimerEffects();
            }

            nUIConnectToTwitchItem.IsEnabled = true;
            nUIDisconnectFromTwitchItem.IsEnabled = false;
            nUITwitchSubOnlyChkbox.IsEnabled = false;
            nUITwitchSubOnlyChkbox.IsChecked = false;
            nUITwitchVIPOnlyChkbox.IsEnabled = false;
            nUITwitchVIPOnlyChkbox.IsChecked = false;
            nUIAllowTwitchVotingChkbox.IsEnabled = false;
            nUIAllowTwitchVotingChkbox.IsChecked = false;
        }

        /// <summary>
        /// Each round asks the window for the winning effect by sending GetVotingResult with a true
        /// flag. Start is called again afterwards to begin the next round.
        /// </summary>
        private void DeployEffectTimer_Tick(object sender, EventArgs e)
        {
            Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.GetVotingResult);
            message.Add(true);
            pipeClient.Send(message, 3);

            deployEffectTimer.Start();
        }

        private void DeployMetaEffectTimer_Tick(object sender, EventArgs e)
        {
            // Every timed effect is stopped before the meta effect is deployed. Passing false
            // stops DeployEffect from replacing a null with a random effect, although null is
            // already filtered out here. The timer restarts even when no meta effect is available.
            ChaosEffects.Effect effect = ChaosEffects.GetRandomEffect(EffectType.Meta);
            if (effect != null)
            {
                StopAllTimerEffects();
                DeployEffect(effect, false);
            }

            deployMetaEffectTimer.Start();
        }

        /// <summary>
        /// The handshake runs in this order: ModStartup, then one AddEffectForVoting per effect
        /// marked CanBeSentToVotingWindow, then AddEffectsFinished. The window is sent the full
        /// effect list only after the connection exists.
        /// </summary>
        private void PipeClient_Connected(object sender, EventArgs e)
        {
            Message message = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.ModStartup);
            pipeClient.Send(message, 3);

            for (int i = 0; i < ChaosEffects.Effects.Count; i++)
            {
                ChaosEffects.Effect effect = ChaosEffects.Effects[i];

                if (effect.CanBeSentToVotingWindow)
                {
                    Message effectMessage = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.AddEffectForVoting);
                    // Each message carries the total ChaosEffects.Effects count, including effects
                    // that are not sent, followed by the name.
                    effectMessage.Add(ChaosEffects.Effects.Count);
                    effectMessage.Add(effect.Name);
                    pipeClient.Send(effectMessage, 3);
                }
            }

            Message finishedMessage = Message.Create(MessageSendMode.Reliable, (ushort)ClientMessages.AddEffectsFinished);
            pipeClient.Send(finishedMessage, 3);
        }

        private void PipeClient_ConnectionFailed(object sender, EventArgs e)
        {
            GTANative.ShowMessage("Could not connect to Voting Window. More info in Console.", (int)(1000 * 3.5f));
            Game.Console.Print("(!) ChaosIV - Could not connect to Voting Window. Make sure that the Voting Window is opened. (!)");
            // Re-enables the item that NUIConnectToTwitchItem_OnClick disabled, so the user can
            // try again.
            nUIConnectToTwitchItem.IsEnabled = true;
        }

        /// <summary>
        /// A disconnect always stops voting and resets the Twitch menu, whether or not the user
        /// requested it.
        /// </summary>
        private void PipeClient_Disconnected(object sender, EventArgs e)
        {
            ResetNativeUI(true);
        }

        /// <summary>
        /// The order matters: settings load before the timers (the meta interval comes from
        /// EffectOptions) and before the menus (keys and username). The effect list is built before
        /// it is added to the effects menu, and events are subscribed last. Any exception is shown
        /// on screen and logged, and the constructor returns without the remaining setup.
        /// </summary>
        public Main()
        {
            try
            {
                instance = this;

                fontWatermark = new Font("Arial", 20f, FontScaling.Pixel) { Effect = FontEffect.None };
                effectFont = new Font("Arial", 24f, FontScaling.Pixel) { Effect = FontEffect.Edge, EffectColor = Color.Black, EffectSize = 1};

                menuBanner = new Texture(Resources.menuBanner);
                twitchBanner = new Texture(Resources.twitchBanner);
                portraitImage = new Texture(Resources.portraitLayer);

                ModSettings.LoadSettings();
                ChaosEffects.EffectOptions.LoadSettings();

                deployEffectTimer = new Timer(30000);
                deployEffectTimer.Tick += DeployEffectTimer_Tick;

                deployMetaEffectTimer = new Timer(ChaosEffects.EffectOptions.metaEffectTimerInterval);
                deployMetaEffectTimer.Tick += DeployMetaEffectTimer_Tick;

                // Only the three known episodes override the color. Any other value keeps
                // timerBarFillColor as loaded from settings.
                if(ModSettings.useAutoTimerBarFillColor)
                {
                    switch (Game.CurrentEpisode)
                    {
                        case GameEpisode.GTAIV: ModSettings.timerBarFillColor = Color.Yellow; break;
                        case GameEpisode.TBOGT: ModSettings.timerBarFillColor = Color.Magenta; break;
                        case GameEpisode.TLAD: ModSettings.timerBarFillColor = Color.DarkRed; break;
                    }
                }

                // Builds the effect list in four steps: initialize, add episode-specific content,
                // add the effects, then drop the ones disabled in settings. PipeClient_Connected
                // and the effects menu both read the final list.
                ChaosEffects.Init();
                ChaosEffects.AddEpisodeStuff();
                ChaosEffects.AddEffects();
                ChaosEffects.RemoveDisabledEffects();

                // Setup voting window stuffs
                pipeClientActionQueue = new ActionQueue("ACTION QUEUE");
                pipeClient = new NClient();
                pipeClient.Connected += PipeClient_Connected;
                pipeClient.Disconnected += PipeClient_Disconnected;
                pipeClient.ConnectionFailed += PipeClient_ConnectionFailed;

                SetupNativeUI();

                SetupNUIMainMenu();
                SetupNUITwitchMenu();
                SetupNUIEffectsMenu();

                // Fills the effects menu after SetupNUIEffectsMenu created it, so the back item
                // stays first.
                ChaosEffects.AddEffectsToNativeUIMenu(nUIEffectsMenu);

                // Main_Tick runs every 100 ms. Effect expiry and vote polling therefore have about
                // 100 ms resolution.
                Interval = 100;
                KeyDown += Main_KeyDown;
                PerFrameDrawing += Main_PerFrameDrawing;
                Tick += Main_Tick;
            }
            catch (Exception e)
            {
                Game.DisplayText("Error in ChaosIV constructor. Check the console for details.", 4200);
                Game.Console.Print("ChaosIV error in constructor. Details: " + e);
            }
        }

        /// <summary>
        /// Each tick does five things in order: run queued actions, disarm the two-click items of
        /// closed menus, poll votes, expire timed effects, then queue loop actions. Loops queued
        /// here run at the ExecuteAll at the start of a later tick.
        /// </summary>
        private void Main_Tick(object sender, EventArgs e)
        {
            try
            {
                pipeClientActionQueue.ExecuteAll();

                if (!nUITwitchMenu.isMenuOpened)
                {
                    connectToTwitchItemArmed = false;
                }

                if (!nUIEffectsMenu.isMenuOpened)
                {
                    backToMainMenuItem8Armed = false;
                }

                if (allowVoting)
                {
                    // Sent every tick while voting, as an unreliable message. A lost poll is
                    // replaced by the next one 100 ms later.
                    Message message = Message.Create(MessageSendMode.Unreliable, (ushort)ClientMessages.GetVotesFromVotingWindow);
                    pipeClient.Send(message, 3);
                }

                // An effect expires once ElapsedTime passes Interval. Stopping it follows the same
                // steps as StopAllTimerEffects, and the reverse walk keeps RemoveAt from skipping
                // entries.
                for (int i = RecentEffects.Count - 1; i >= 0; i--)
                {
                    ChaosEffects.Effect effect = RecentEffects[i];

                    if (effect.Timer != null)
                    {
                        if (effect.Timer.ElapsedTime > effect.Timer.Interval)
                        {
                            if (effect.Stop != null)
                                pipeClientActionQueue.Add(effect.Stop);

                            if (effect.Stop != null)
                                effect.Stop();

                            effect.Timer.Stop();

                            if (effect.Loop != null)
                                Loops.Remove(effect.Loop);

                            RecentEffects.RemoveAt(i);
                        }
                    }
                }

                // Loops are not called directly. Each one is queued and runs through the action
                // queue.
                if (Loops.Count > 0)
                {
                    foreach (Action loop in Loops)
                    {
                        try
                        {
                            if (loop != null)
                                pipeClientActionQueue.Add(loop);
                        }
                        catch (Exception ee)
                        {
                            Game.Console.Print($"ChaosIV error while executing loop. Details: {ee.ToString()}");
                        }

                    }
                }
            }
            catch (Exception ee)
            {
                Game.Console.Print($"ChaosIV error in Tick. Details: {ee.ToString()}");
            }
        }

        /// <summary>
        /// Draws in a fixed layer order: effect overlays, timer bar, recent effect names, then the
        /// NativeUI menus, and last the fake-crash black screen. The black screen covers even open
        /// menus.
        /// </summary>
        private void Main_PerFrameDrawing(object sender, GraphicsEventArgs e)
        {
            e.Graphics.Scaling = FontScaling.Pixel;

            if (allowVoting)
            {
                // The sprite is drawn 2 px past every edge, 4 px larger than the screen, so no
                // border shows.
                if (ChaosEffects.IsPortraitMode) e.Graphics.DrawSprite(portraitImage, new RectangleF(-2, -2, Game.Resolution.Width + 4, Game.Resolution.Height + 4));
                if (ChaosEffects.IsBlind) e.Graphics.DrawRectangle(new RectangleF(0, 0, Game.Resolution.Width, Game.Resolution.Height), Color.Black);
                // Always drawn while voting. BladeHungerAlpha sets how opaque the red tint is, and
                // an alpha of 0 makes it invisible.
                e.Graphics.DrawRectangle(new RectangleF(0, 0, Game.Resolution.Width, Game.Resolution.Height), Color.FromArgb(ChaosEffects.BladeHungerAlpha, 255, 0, 0));

                if (ChaosEffects.NoHud && Player.Character.isInVehicle())
                {
                    Function.Call("HIDE_HUD_AND_RADAR_THIS_FRAME");
                }

                #region Timer bar and watermark

                if (ChaosEffects.ShowTimerBar)
                {
                    // Converts elapsed time to a bar width in pixels: with ElapsedTime 15000 of
                    // Interval 30000 on a 1920-wide screen, the fill is floor(0.5 * 1920) = 960
                    // pixels.
                    int fillWidth = (int)Math.Floor((double)deployEffectTimer.ElapsedTime / deployEffectTimer.Interval * Game.Resolution.Width);
                    
                    e.Graphics.DrawRectangle(new RectangleF(0, 0, Game.Resolution.Width, 18.5f), ModSettings.timerBarBackgroundColor);
                    e.Graphics.DrawRectangle(new RectangleF(0, 0, fillWidth, 18.5f), ModSettings.timerBarFillColor);
                    if (ModSettings.showWatermark) e.Graphics.DrawText("ChaosIV", new RectangleF(Game.Resolution.Width / 2f - 200 / 2, 0, 200, 20), TextAlignment.Center, ModSettings.timerBarWatermarkTextColor, fontWatermark);
                }
                #endregion

                #region Effect Timers and Effect names drawing
                // Slots 0, 1 and 2 are stacked near the top of the screen, with text at center-y
                // minus 490, 445 and 400. Each countdown bar starts at center-x and extends right.
                // Its width is the remaining share times 450: with Interval 60000 and ElapsedTime
                // 15000, the width is 0.75 * 450 = 337.5 px.
                if (RecentEffects.Count >= 1)
                {
                    ChaosEffects.Effect effect0 = RecentEffects[0];
                    Size textSize0 = TextRenderer.MeasureText(effect0.Name, effectFont.WindowsFont);

                    if(effect0.Timer != null) e.Graphics.DrawRectangle(Game.Resolution.Width / 2, Game.Resolution.Height / 2 - 479, (float)((double)(effect0.Timer.Interval - effect0.Timer.ElapsedTime) / effect0.Timer.Interval * 450), 27, ModSettings.recentEffectsTimerFillColor);
                    // The text box starts half the measured width left of center, plus 2 px of
                    // slack, so the name is centered on screen.
                    e.Graphics.DrawText(effect0.Name, new RectangleF(Game.Resolution.Width / 2 - (textSize0.Width / 2), Game.Resolution.Height / 2 - 490, textSize0.Width + 2, 30), TextAlignment.Center, ModSettings.recentEffectsTextColor, effectFont);
                }
                if (RecentEffects.Count >= 2)
                {
                    ChaosEffects.Effect effect1 = RecentEffects[1];
                    Size textSize1 = TextRenderer.MeasureText(effect1.Name, effectFont.WindowsFont);

                    if (effect1.Timer != null) e.Graphics.DrawRectangle(Game.Resolution.Width / 2, Game.Resolution.Height / 2 - 432, (float)((double)(effect1.Timer.Interval - effect1.Timer.ElapsedTime) / effect1.Timer.Interval * 450), 27, ModSettings.recentEffectsTimerFillColor);
                    e.Graphics.DrawText(effect1.Name, new RectangleF(Game.Resolution.Width / 2 - (textSize1.Width / 2), Game.Resolution.Height / 2 - 445, textSize1.Width + 2, 30), TextAlignment.Center, ModSettings.recentEffectsTextColor, effectFont);
                }
                if (RecentEffects.Count >= 3)
                {
                    ChaosEffects.Effect effect2 = RecentEffects[2];
                    // The special cases for IDs 112 and 154 apply only to slot 2, not to slots 0
                    // and 1.
                    if (effect2.ID == 112)
                    {
                        // Effect 112 draws nothing at all, neither bar nor name, until
                        // ChaosEffects.DisplayFakeCrashEffectName is set.
                        if (ChaosEffects.DisplayFakeCrashEffectName)
                        {
                            Size textSize2 = TextRenderer.MeasureText(effect2.Name, effectFont.WindowsFont);

                            if (effect2.Timer != null) e.Graphics.DrawRectangle(Game.Resolution.Width / 2, Game.Resolution.Height / 2 - 387, (float)((double)(effect2.Timer.Interval - effect2.Timer.ElapsedTime) / effect2.Timer.Interval * 450), 27, ModSettings.recentEffectsTimerFillColor);
                            e.Graphics.DrawText(effect2.Name, new RectangleF(Game.Resolution.Width / 2 - (textSize2.Width / 2), Game.Resolution.Height / 2 - 400, textSize2.Width + 2, 30), TextAlignment.Center, ModSettings.recentEffectsTextColor, effectFont);
                        }
                    }
                    else if (effect2.ID == 154)
                    {
                        Size textSize2 = TextRenderer.MeasureText(effect2.Name, effectFont.WindowsFont);

                        if (effect2.Timer != null) e.Graphics.DrawRectangle(Game.Resolution.Width / 2, Game.Resolution.Height / 2 - 387, (float)((double)(effect2.Timer.Interval - effect2.Timer.ElapsedTime) / effect2.Timer.Interval * 450), 27, ModSettings.recentEffectsTimerFillColor);
                        // Effect 154 shows ChaosEffects.TeleportName instead of its own name, but
                        // the box is still sized and centered from effect2.Name.
                        e.Graphics.DrawText(ChaosEffects.TeleportName, new RectangleF(Game.Resolution.Width / 2 - (textSize2.Width / 2), Game.Resolution.Height / 2 - 400, textSize2.Width + 2, 30), TextAlignment.Center, ModSettings.recentEffectsTextColor, effectFont);
                    }
                    else
                    {
                        Size textSize2 = TextRenderer.MeasureText(effect2.Name, effectFont.WindowsFont);

                        if (effect2.Timer != null) e.Graphics.DrawRectangle(Game.Resolution.Width / 2, Game.Resolution.Height / 2 - 387, (float)((double)(effect2.Timer.Interval - effect2.Timer.ElapsedTime) / effect2.Timer.Interval * 450), 27, ModSettings.recentEffectsTimerFillColor);
                        e.Graphics.DrawText(effect2.Name, new RectangleF(Game.Resolution.Width / 2 - (textSize2.Width / 2), Game.Resolution.Height / 2 - 400, textSize2.Width + 2, 30), TextAlignment.Center, ModSettings.recentEffectsTextColor, effectFont);
                    }
                }
                #endregion
            }

            // Menus are drawn after the voting overlays, so they stay readable on top of the blind
            // and tint layers.
            UIMenu.ProcessDrawing(e);

            if (allowVoting)
            {
                if (ChaosEffects.ShowFakeCrashBlackScreen) e.Graphics.DrawRectangle(new RectangleF(0, 0, Game.Resolution.Width, Game.Resolution.Height), Color.Black);
            }
        }

        /// <summary>
        /// The open-menu key toggles: it hides every menu if any is open, otherwise it opens the
        /// main menu. Backspace in any submenu jumps to the main menu. Every key, including these
        /// two, is then passed to NativeUI.
        /// </summary>
        private void Main_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == ModSettings.openMenuKey)
            {
                if (UIMenu.IsAnyMenuOpen())
                {
                    UIMenu.HideAllMenus();
                }
                else
                {
                    UIMenu.Show(nUIMainMenu);
                }
            }
            else if(e.Key == Keys.Back)
            {
                if (UIMenu.IsAnyMenuOpen())
                {
                    if(!nUIMainMenu.isMenuOpened)
                    {
                        UIMenu.Show(nUIMainMenu);
                    }
                }
            }

            UIMenu.ProcessKeyPress(e);
        }
    }
}

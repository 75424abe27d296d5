using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TwitchChatVotingWindow.UserControls
{
	/// <summary>
	/// Interaction logic for EffectItem.xaml
	/// </summary>
	public partial class EffectItem : UserControl
	{
		private bool disabled;

		/// <summary>
		/// Each flag is only ever set to true, by its storyboard's Completed handler, and is never
		/// reset.
		/// </summary>
		public bool IsFadeInAnimComplete { get; private set; }
		public bool IsFadeOutAnimComplete { get; private set; }

		// Constructors:

		public EffectItem() {
			InitializeComponent();

			// Rows start invisible; PerformFadeInAnimation brings them to full opacity.
			this.Opacity = 0;

			ValueProgressBar.Background = AppSettings.effectItemBackgroundBrush;
			ValueProgressBar.Foreground = AppSettings.effectItemFillBrush;

			ItemNumberLabel.Foreground = AppSettings.effectItemTextBrush;
			EffectNameLabel.Foreground = AppSettings.effectItemTextBrush;
			ValuePercentLabel.Foreground = AppSettings.effectItemTextBrush;
		}

		public EffectItem(string effectName) {
			InitializeComponent();

			this.Opacity = 0;

			EffectNameLabel.Text = effectName;
			ValueProgressBar.Background = AppSettings.effectItemBackgroundBrush;
			ValueProgressBar.Foreground = AppSettings.effectItemFillBrush;

			ItemNumberLabel.Foreground = AppSettings.effectItemTextBrush;
			EffectNameLabel.Foreground = AppSettings.effectItemTextBrush;
			ValuePercentLabel.Foreground = AppSettings.effectItemTextBrush;
		}

		// Properties:

		public string EffectName
		{
			get { return EffectNameLabel.Text; }
			set { EffectNameLabel.Text = value; }
		}

		public int ItemNumber
		{
			// Parses the number before the trailing dot, so "10." reads back as 10.
			get { return int.Parse(ItemNumberLabel.Text.TrimEnd('.')); }
			set { ItemNumberLabel.Text = value.ToString() + "."; }
		}

		public double VotingValue
		{
			get { return ValueProgressBar.Value; }
			// The bar keeps its default 0 to 100 range, so out-of-range values are coerced to the
			// ends.
			set { ValueProgressBar.Value = value; }
		}

		public string PercentNumber
		{
			// Free text, not computed from VotingValue; callers keep the two in step.
			get { return ValuePercentLabel.Text; }
			set { ValuePercentLabel.Text = value; }
		}

		public bool Disabled
		{
			get { return disabled; }

			set
			{
				disabled = value;

				// Disabled items use fixed grey colours; enabled ones get back the AppSettings
				// brushes applied in the constructors.
				if (disabled) {
					// Grey out the progress bar:
					ValueProgressBar.Background = AppSettings.bc.ConvertFrom("#AFAFAF") as System.Windows.Media.Brush;
					ValueProgressBar.Foreground = AppSettings.bc.ConvertFrom("#8D8D8D") as System.Windows.Media.Brush;
				}
				else {
					// Re-colour the progress bar:
					ValueProgressBar.Background = AppSettings.effectItemBackgroundBrush;
					ValueProgressBar.Foreground = AppSettings.effectItemFillBrush;
				}
			}
		}


		// Functions:

		// Perform an opacity animation:
		public void PerformFadeInAnimation(TimeSpan duration)
		{
			// Define the animation:
			DoubleAnimation opacityAnimation = new DoubleAnimation {
				From = 0,
				To = 1,
				FillBehavior = FillBehavior.HoldEnd,
				Duration = new Duration(duration)
			};

			// Define the storyboard:
			Storyboard sb = new Storyboard();
			// HoldEnd keeps the animated opacity after completion, overriding later direct Opacity
			// assignments.
			sb.Children.Add(opacityAnimation);

			// Set the targeted object and property to animate:
			Storyboard.SetTarget(opacityAnimation, this);
			Storyboard.SetTargetProperty(opacityAnimation, new System.Windows.PropertyPath(OpacityProperty));

			// Set method to run whenever the animation is done:
			sb.Completed += delegate (object sender, EventArgs e) {
				IsFadeInAnimComplete = true;
			};

			// FINALLY: Start the animation:
			sb.Begin();
		}

		// Perform an opacity animation:
		public void PerformFadeOutAnimation(TimeSpan duration)
		{
			// Define the animation:
			DoubleAnimation opacityAnimation = new DoubleAnimation {
				From = 1,
				To = 0,
				FillBehavior = FillBehavior.HoldEnd,
				Duration = new Duration(duration)
			};

			// Define the storyboard:
			Storyboard sb = new Storyboard();
			// Starts from 1 whatever the current opacity, so a row still fading in jumps to fully
			// visible.
			sb.Children.Add(opacityAnimation);

			// Set the targeted object and property to animate:
			Storyboard.SetTarget(opacityAnimation, this);
			Storyboard.SetTargetProperty(opacityAnimation, new System.Windows.PropertyPath(OpacityProperty));

			// Set method to run whenever the animation is done:
			sb.Completed += delegate (object sender, EventArgs e) {
				IsFadeOutAnimComplete = true;
			};

			// FINALLY: Start the animation:
			sb.Begin();
		}
	}
}

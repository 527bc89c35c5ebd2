/*
 * Shows a fixed-size, centred notice that another instance is already running, with one button
 * whose label counts down from 10 seconds. The dialog closes either when the user activates the
 * button or when the countdown reaches zero. It logs when it is shown and when it closes,
 * including how it was closed and how long it was visible.
 */
using Renmenia.Globals;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Renmenia.Views
{
	internal sealed class AlreadyRunningDialog : Window
	{
		private readonly Button close;
		/// <summary>
		/// Ticks only refresh the label; the remaining time comes from the stopwatch, so late ticks
		/// do not add drift.
		/// </summary>
		private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		/// <summary>
		/// Stays "window_close" unless the button or the countdown sets it first, so closing
		/// through the title bar logs that value.
		/// </summary>
		private string closeReason = "window_close";
		private readonly Stopwatch visibleTime = new Stopwatch();

		internal AlreadyRunningDialog()
		{
			Title = UiText.Get("startup_instance_title");
			Width = 400;
			Height = 250;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			ResizeMode = ResizeMode.NoResize;

			var stack = new StackPanel { Margin = new Thickness(22, 20, 22, 16) };
			stack.Children.Add(new TextBlock
			{
				Text = UiText.Get("startup_instance_body"),
				TextWrapping = TextWrapping.Wrap,
				TextAlignment = TextAlignment.Center,
				FontSize = 14,
				Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E))
			});
			close = new Button
			{
				Height = 40,
				Margin = new Thickness(0, 20, 0, 0),
				IsDefault = true,
				IsCancel = true,
				Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x59, 0x3D)),
				Foreground = Brushes.White
			};
			// IsDefault and IsCancel make Enter and Escape click this button too, so those keys
			// also log "button".
			close.Click += delegate { closeReason = "button"; Close(); };
			stack.Children.Add(close);
			Content = stack;

			ModernWindow.Apply(this, true, false);
			// Shows the full 10 seconds at once, because the first tick only comes after one
			// second.
			close.Content = UiText.Format("startup_instance_close", 10);
			timer.Tick += delegate { UpdateCountdown(); };
			Loaded += delegate
			{
				visibleTime.Restart();
				FileLogger.Log("Startup", "Already-running prompt shown; countdown_seconds=10; manual_close_available=true");
				timer.Start();
			};
			Closed += delegate
			{
				timer.Stop();
				FileLogger.Log("Startup", "Already-running prompt closed reason=" + closeReason
					+ " visible_ms=" + visibleTime.ElapsedMilliseconds);
			};
		}

		private void UpdateCountdown()
		{
			// The value is rounded up, so 3.2 s elapsed gives ceil(6.8) = 7, and at 10 s or more
			// it clamps to 0, which closes the dialog.
			int seconds = Math.Max(0, (int)Math.Ceiling(10 - visibleTime.Elapsed.TotalSeconds));
			close.Content = UiText.Format("startup_instance_close", seconds);
			if (seconds == 0)
			{
				closeReason = "countdown";
				timer.Stop();
				Close();
			}
		}
	}
}

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renmenia
{
    /// <summary>
    /// The floating traffic status: a small topmost bar the user can drag. Closing it (right-click
    /// or Alt+F4) turns the preference off; only Finish really closes it.
    /// </summary>
    internal sealed class TrafficStatusWindow : Window
    {
        private readonly TextBlock text = new TextBlock { Margin = new Thickness(10, 6, 10, 6), Foreground = Brushes.White, FontSize = 12 };
        private readonly Action userClosed;
        private bool finishing;

        internal TrafficStatusWindow(Action userClosed, Action moved)
        {
            this.userClosed = userClosed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1C, 0x1C, 0x1E));
            Content = text;
            // DragMove returns when the button is released, so the position is saved once per drag.
            MouseLeftButtonDown += delegate { DragMove(); moved(); };
            MouseRightButtonUp += delegate { Close(); };
        }

        /// <summary>
        /// Without a saved position the bar sits in the bottom-right corner of the work area.
        /// </summary>
        internal void Position(double? left, double? top)
        {
            Rect area = SystemParameters.WorkArea;
            Left = left ?? area.Right - ActualWidth - 12;
            Top = top ?? area.Bottom - ActualHeight - 12;
        }

        internal void SetText(string value) { text.Text = value; }

        internal void Finish()
        {
            finishing = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (finishing) return;
            e.Cancel = true;
            userClosed();
        }
    }
}

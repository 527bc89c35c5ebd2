using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// Shows the server's reason for refusing a connection. With an action, its button closes the
    /// dialog and then runs the action; without one, the button only closes it.
    /// </summary>
    internal sealed class ServerNoticeDialog : Window
    {
        internal ServerNoticeDialog(string message, Action okAction, string actionText = null)
        {
            Title = Global.GetTitle();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(22, 12, 22, 18) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E)) });
            var ok = new Button { Content = actionText ?? UiText.Get("btn_close"), Height = 40, Margin = new Thickness(0, 20, 0, 0), IsDefault = true, IsCancel = okAction == null, Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x59, 0x3D)), Foreground = Brushes.White };
            ok.Click += delegate { Close(); okAction?.Invoke(); };
            panel.Children.Add(ok);
            Content = panel;
            ModernWindow.Apply(this, true, true);
        }
    }
}

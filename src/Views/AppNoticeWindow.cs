using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// Shows one in-app notice in full: title, publication time and body. AppNoticeCenter.Show
    /// opens it modally and marks the notice read once it closes.
    /// </summary>
    internal sealed class AppNoticeWindow : Window
    {
        internal AppNoticeWindow(AppNotice notice)
        {
            Title = notice.Title;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 18) };
            // published_at is in Unix seconds; it is shown in local time.
            panel.Children.Add(new TextBlock { Text = DateTimeOffset.FromUnixTimeSeconds(notice.Published).LocalDateTime.ToString("g"), FontSize = 12, Foreground = ClientUi.Secondary });
            panel.Children.Add(new TextBlock { Text = notice.Body, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 12, 0, 18), Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E)) });
            var close = new Button { Content = UiText.Get("btn_close"), Height = 40, IsDefault = true, IsCancel = true, Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x59, 0x3D)), Foreground = Brushes.White };
            close.Click += delegate { Close(); };
            panel.Children.Add(close);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            ModernWindow.Apply(this, true, false);
        }
    }
}

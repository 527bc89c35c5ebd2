using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Renmenia.Globals;

namespace Renmenia.Views
{
    /// <summary>
    /// First-run guide laid over the splash while API discovery runs behind it. Its button calls
    /// onFinished, which removes it and lets the splash go on to sign-in.
    /// </summary>
    internal sealed class FirstRunOnboarding : Grid
    {
        internal FirstRunOnboarding(Action onFinished)
        {
            Background = Brushes.White;
            var panel = new StackPanel { Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = UiText.Get("onboarding_title"), FontSize = 22, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = UiText.Get("onboarding_body"), FontSize = 14, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 24), Foreground = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3C)) });
            var start = new Button { Content = UiText.Get("onboarding_start"), Height = 42, IsDefault = true, Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x59, 0x3D)), Foreground = Brushes.White };
            start.Click += delegate { onFinished(); };
            panel.Children.Add(start);
            Children.Add(panel);
        }
    }
}

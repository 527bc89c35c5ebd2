/*
 * A small fixed-size window that asks one question and keeps the answer in Confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Renmenia.Globals;

namespace Renmenia
{
    /// <summary>
    /// Asks before the logs are packed into a zip for a fault report; Confirmed tells the answer.
    /// </summary>
    public class FaultReportConfirmDialog : Window
    {
        /// <summary>
        /// Stays false unless OK is clicked; Cancel or the window's own close leaves it false.
        /// </summary>
        public bool Confirmed { get; private set; }

        public FaultReportConfirmDialog()
        {
            Title = UiText.Get("report_fault_title");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var panel = new StackPanel { Margin = new Thickness(18), MaxWidth = 340 };
            panel.Children.Add(new TextBlock { Text = UiText.Get("report_fault_confirm"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            panel.Children.Add(ClientUi.Primary(UiText.Get("report_fault_btn_ok"), () => { Confirmed = true; Close(); }));
            // The cancel button reuses the primary style inverted, white background with blue
            // text, so its Foreground is set after creation.
            var cancel = ClientUi.Primary(UiText.Get("report_fault_btn_cancel"), Close, Brushes.White);
            cancel.Foreground = ClientUi.Blue;
            panel.Children.Add(cancel);
            Content = panel;
        }
    }
}

using Renmenia.Globals;
using Renmenia.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renmenia.Views
{
    /// <summary>
    /// The plans of Global.ProductList with their pay links, which open in the browser. Refresh
    /// asks the server for the payment status, which then shows the records.
    /// </summary>
    public partial class SubscriptionWindow : Window
    {
        public SubscriptionWindow()
        {
            InitializeComponent();

            Global.SubscrWindow = this;
            Global.CURRENT_WINDOW = Global.SUBSCR_WIN;

            Title = UiText.Get("charge");
            RefreshButton.Content = UiText.Get("refresh");
            // Built each time it shows: ShowRecharge keeps the window across sign-out and sign-in.
            IsVisibleChanged += (s, e) =>
            {
                if (!IsVisible) return;
                Plans.Children.Clear();
                foreach (ProductData product in Global.ProductList)
                    Plans.Children.Add(Plan(product));
            };
            ModernWindow.Apply(this);
        }

        private static UIElement Plan(ProductData product)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = product.Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = UiText.Format("plan_price", product.MonthPriceUS, product.TotalPriceUS) });
            // Alipay and WeChat Pay charge the second price.
            if (!string.IsNullOrEmpty(product.MonthPriceCN))
                panel.Children.Add(new TextBlock { Text = UiText.Format("plan_price", product.MonthPriceCN, product.TotalPriceCN) });
            panel.Children.Add(new TextBlock { Text = UiText.Format("plan_devices", product.Devices) });
            panel.Children.Add(new TextBlock { Text = product.PriceDetail, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
            var links = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var methods = new[]
            {
                Tuple.Create("pay_card", product.URLCard), Tuple.Create("pay_paypal", product.URLPaypal),
                Tuple.Create("pay_alipay", product.URLAlipay), Tuple.Create("pay_wechatpay", product.URLWechatpay),
                Tuple.Create("pay_bitpay", product.URLBitpay), Tuple.Create("pay_kakaopay", product.URLKakaopay),
                Tuple.Create("pay_dana", product.URLDanapay), Tuple.Create("pay_applepay", product.URLApplepay),
                Tuple.Create("pay_googlepay", product.URLGooglepay)
            };
            // A method the server gives no link for is not offered.
            foreach (var method in methods)
            {
                if (string.IsNullOrEmpty(method.Item2)) continue;
                string url = method.Item2;
                var pay = new Button { Content = UiText.Get(method.Item1), Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 4, 10, 4) };
                pay.Click += (s, e) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                links.Children.Add(pay);
            }
            panel.Children.Add(links);
            return new Border
            {
                Child = panel,
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD7, 0xDB, 0xE1))
            };
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Resets the shared API failure counter before the check, as RecordWindow does.
            Global.isNotCallAPI = true;
            Global.apiFailedCount = 0;
            Communication.CheckPayStatus(DeviceIdentity.GetImei());
        }

        /// <summary>
        /// Called by Communication.CheckPayStatus once the account is read again: the records show
        /// the payment, and their back button returns to the main window.
        /// </summary>
        public void GoToRecord()
        {
            Global.PlusReturnToHome = false;
            Close();
            Global.IsFromSetting = false;
            new RecordWindow().Show();
        }

        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // As in RecordWindow, closing only hides, so Global.SubscrWindow stays usable for a
            // payment check still running. The main window's menu set PlusReturnToHome: return there.
            e.Cancel = true;
            Hide();
            if (Global.CURRENT_WINDOW == Global.SUBSCR_WIN) Global.CURRENT_WINDOW = Global.MAIN_WIN;
            if (Global.PlusReturnToHome)
            {
                Global.PlusReturnToHome = false;
                Application.Current.MainWindow = Global.ConnectWindow;
                Global.ConnectWindow.Show();
            }
        }
    }
}

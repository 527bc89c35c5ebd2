using Renmenia.Globals;
using System;
using System.ComponentModel;
using System.Windows;

namespace Renmenia.Views
{
    /// <summary>
    /// Settings window: hosts the account pane and the pages it opens. One instance lives per login
    /// in Global.ProfileWindow; closing only hides it so that instance can be shown again.
    /// </summary>
    public partial class ProfileWindow : Window
    {
        private readonly AccountManagementPane account;
        private Action back;

        public ProfileWindow()
        {
            InitializeComponent();
            account = new AccountManagementPane(this);
            ShowAccountManagement();
            IsVisibleChanged += delegate { if (IsVisible) Global.CURRENT_WINDOW = Global.SETTING_WIN; };
            ModernWindow.Apply(this);
        }

        /// <summary>
        /// Shows a page under the given title. The back button shows only when there is a back
        /// action.
        /// </summary>
        public void ShowAccountContent(UIElement content, string titleKey, Action back)
        {
            this.back = back;
            BackButton.Visibility = back == null ? Visibility.Collapsed : Visibility.Visible;
            AccountContent.Content = content;
            SetAccountTitle(titleKey);
        }

        public void ShowAccountManagement() => ShowAccountContent(account, "setting", null);

        public void SetAccountTitle(string key) => Title = UiText.Get(key);

        public void ShowNewTicket() => ShowAccountContent(new FaultReportPane(this, false), "auth_new_ticket", ShowMyTickets);

        public void ShowMyTickets() => account.ShowTickets();

        public void ShowPasswordSettings() => account.ShowPassword();

        internal void ShowNotice(AppNotice notice) => AppNoticeCenter.Show(this, notice);

        /// <summary>
        /// The daily check-in result: Communication.GetQianDao has stored the server's text.
        /// </summary>
        public void ShowQianDao() => ClientFeedbackOverlay.Show(this, Global.NOTICE_TEXT);

        public void goErrorWindow()
        {
            Global.ErrorWindow = new ErrorWindow();
            Global.ErrorWindow.Show();
            Close();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            back?.Invoke();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Opening it hid the main window, so closing returns there.
            e.Cancel = true;
            Global.CURRENT_WINDOW = Global.MAIN_WIN;
            Hide();
            Global.ConnectWindow?.Show();
        }
    }
}

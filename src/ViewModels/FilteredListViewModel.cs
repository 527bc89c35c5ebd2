using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;
using Renmenia.Models;
using Renmenia.Views;

namespace Renmenia.ViewModels
{
    /// <summary>
    /// The main window's server list and the one place a connect starts. Connection state is not
    /// kept here: ConnectionStatus reads and writes Global.IsConnect / Global.IsConnecting.
    /// </summary>
    public class FilteredListViewModel : INotifyPropertyChanged
    {
        private LocationDB locationDataStore;
        private string serverTestStatus = "";
        private string serverTestStatusVisibility = "Collapsed";
        // The server the live manual request was started for, so a second click on it is not a
        // second connect.
        private int targetServerId;

        public event PropertyChangedEventHandler PropertyChanged;

        public FilteredListViewModel(LocationDB store)
        {
            locationDataStore = store;
            SelectLocationCommand = new Command(SelectLocation);
            DisconnectCommand = new Command(_ => Disconnect());
            ShowRechargeCommand = new Command(_ => ShowRecharge());
            ShowRecordCommand = new Command(_ => ShowRecord());
            ViewProfileCommand = new Command(_ => ViewProfile());
            LogoutCommand = new Command(owner => Logout(owner as Window));
        }

        public LocationDB LocationDataStore
        {
            get { return locationDataStore; }
            set { locationDataStore = value; Changed(nameof(LocationDataStore)); }
        }

        public string ServerTestStatus
        {
            get { return serverTestStatus; }
            set { serverTestStatus = value; Changed(nameof(ServerTestStatus)); }
        }

        public string ServerTestStatusVisibility
        {
            get { return serverTestStatusVisibility; }
            set { serverTestStatusVisibility = value; Changed(nameof(ServerTestStatusVisibility)); }
        }

        public string CNConnectStatus { get; set; }
        public string SelectedLocation { get; set; }

        public ConnectionStatus ConnectionStatus
        {
            get { return Global.IsConnect ? ConnectionStatus.Connected : Global.IsConnecting ? ConnectionStatus.Connecting : ConnectionStatus.Disconnected; }
            set
            {
                Global.IsConnect = value == ConnectionStatus.Connected;
                Global.IsConnecting = value == ConnectionStatus.Connecting;
            }
        }

        public ICommand SelectLocationCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand ShowRechargeCommand { get; }
        public ICommand ShowRecordCommand { get; }
        public ICommand ViewProfileCommand { get; }
        public ICommand LogoutCommand { get; }

        /// <summary>
        /// True while an automatic region is kept: the next connect goes on choosing in it until
        /// the user picks a server.
        /// </summary>
        public bool CanResumeAutomaticSelection => Global.AutoConnectRegionKey != null;

        public void ConnectAutomaticFromTray()
        {
            LocationData server = Global.ServerLocation ?? FirstServer(LocationDataStore);
            Connect(server, AutomaticRegion(Global.AutoConnectRegionKey, server), false);
        }

        /// <summary>
        /// Continues the live automatic round with another node of its region; the server excludes
        /// the nodes the round has tried. False when the round is manual, over or refused.
        /// </summary>
        public bool TryNextAutoRegionServer()
        {
            var round = Global.ConnectionRound;
            if (round == null || !round.Automatic || round.RoundRemainingMilliseconds <= 0) return false;
            return Connect(Global.ServerLocation, round.Scope, true);
        }

        public void StopAutoRegionRetry()
        {
            Global.AutoConnectTriedServerIds.Clear();
        }

        public void UseManualSelection()
        {
            Global.AutoConnectRegionKey = null;
            StopAutoRegionRetry();
        }

        public void ReturnToLogin(Window from)
        {
            if (Global.IsConnect || Global.IsConnecting) Global.ConnectWindow?.PerformForceDisconnect(null, false);
            UseManualSelection();
            AppNoticeCenter.Retire();
            ClientV2Session.Shared.ResetToGuest();
            RegistryTools.SaveSetting("Zalrilio 20.20.0", "IsRemember", "No");
            Global.Password = "";
            // The login window's constructor registers itself as Global.LoginWindow.
            Global.LoginWindow = new LoginWindow(null, true);
            Global.LoginWindow.Show();
            Global.ConnectWindow?.Hide();
            Global.ProfileWindow?.Hide();
            if (from != null && !ReferenceEquals(from, Global.LoginWindow)) from.Hide();
        }

        /// <summary>
        /// The region an automatic connect from server chooses in: the kept one, else the server's
        /// own area when the server list groups by a selectable region. Null means a connect to
        /// the server itself.
        /// </summary>
        internal static string AutomaticRegion(string kept, LocationData server)
        {
            if (kept != null || string.IsNullOrEmpty(server?.Area)) return kept;
            try
            {
                ConnectionNodeSelection.Query(new ConnectionAttemptPolicy(true, server.Area), true);
                return server.Area;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        internal static LocationData FirstServer(LocationDB store)
        {
            return store?.LocationsList?.FirstOrDefault(location => !location.IsGroupHeader);
        }

        private void SelectLocation(object parameter)
        {
            var location = parameter as LocationData;
            if (location?.IsGroupHeader == true) return;
            // LocationBox_SelectionChanged and the row click both send a click on a new server;
            // the first starts the connect, the second finds it already under way.
            if ((Global.IsConnect || Global.IsConnecting) && Global.ConnectionRound?.Automatic == false
                && location != null && location.Location_Id == targetServerId) return;
            UseManualSelection();
            Connect(location, null, false);
        }

        /// <summary>
        /// Starts a request for server (a new round unless continueRound), shows it as connecting,
        /// then asks the server for its configuration. A manual request replaces a live one.
        /// </summary>
        private bool Connect(LocationData server, string region, bool continueRound)
        {
            if (ForceUpdatePolicy.BlockConnection()) return false;
            if (server == null)
            {
                MessageBox.Show((string)Application.Current.Resources["error_no_server"], (string)Application.Current.Resources["notice"], MessageBoxButton.OK);
                return false;
            }
            if (!continueRound && (Global.IsConnect || Global.IsConnecting)) Global.ConnectWindow.PerformForceDisconnect(null, false);
            Global.ServerLocation = server;
            Global.AutoConnectRegionKey = region;
            if (region != null && !continueRound) Global.StartConnectionRound(true, region);
            int requestId = Global.BeginConnectRequest(region != null);
            if (!Global.IsLiveConnectRequest(requestId)) return false;
            targetServerId = server.Location_Id;
            Global.ConnectWindow.ShowConnectingStatus(server.Location);
            if (string.IsNullOrEmpty(Global.IMEI)) Global.IMEI = DeviceIdentity.GetImei();
            Communication.GetConnectConfig(Global.LoggedUserId, Global.VPN_PROTOCOL, Global.IMEI);
            return true;
        }

        private void Disconnect()
        {
            StopAutoRegionRetry();
            Global.ConnectWindow?.PerformForceDisconnect(null, false);
        }

        private void ShowRecharge()
        {
            // The sharing pane's plans dialog also registers itself and is closed with the share
            // window that owns it; a closed window is no longer loaded and is created again.
            if (Global.SubscrWindow == null || !Global.SubscrWindow.IsLoaded) Global.SubscrWindow = new SubscriptionWindow();
            Global.CURRENT_WINDOW = Global.SUBSCR_WIN;
            Global.SubscrWindow.Show();
            Global.ConnectWindow?.Hide();
            Global.ProfileWindow?.Hide();
        }

        private void ViewProfile()
        {
            if (Global.ProfileWindow == null) Global.ProfileWindow = new ProfileWindow();
            Global.CURRENT_WINDOW = Global.SETTING_WIN;
            Global.ProfileWindow.Show();
            Global.ConnectWindow?.Hide();
        }

        private void ShowRecord()
        {
            // The record window's back button returns to the window it was opened from.
            Global.IsFromSetting = Global.ProfileWindow?.IsVisible == true;
            new RecordWindow().Show();
            Global.ProfileWindow?.Hide();
            Global.ConnectWindow?.Hide();
        }

        private void Logout(Window owner)
        {
            try
            {
                var session = ClientV2Session.Shared;
                // Best effort, as in DiscardQrAsync: the local sign-out does not wait for it.
                _ = session.DiscardQrAsync(Global.APP_API_URL, new JObject { ["access_token"] = session.State.AccessToken });
            }
            catch (Exception ex)
            {
                FileLogger.Error("Auth", "Logout: QR discard failed", ex);
            }
            ReturnToLogin(owner);
        }

        private void Changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private sealed class Command : ICommand
        {
            private readonly Action<object> run;

            internal Command(Action<object> run)
            {
                this.run = run;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => run(parameter);
        }
    }
}

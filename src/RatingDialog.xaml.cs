/*
 * Shows a rating prompt with the current score and lets the user pick a star or put it off. Either
 * choice is recorded once with PromptCooldown and the window closes. SubmitUserRating then sends
 * the choice, where 0 means later, for the account captured when the window was built. A thank-you
 * box appears only for a star rating that the server reports as a success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;

namespace Renmenia
{
    public partial class RatingDialog : Window
    {
        /// <summary>
        /// Captured at construction so that later checks can tell if a different user has logged
        /// in.
        /// </summary>
        private readonly string accountId = Global.LoggedUserId;
        /// <summary>
        /// Shared by Star_Click and Later_Click, so only the first choice is recorded and sent.
        /// </summary>
        private bool submitted;
        private bool recordedPresentation;
        private int selectedRating;

        public RatingDialog()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // Loaded can fire more than once, and each showing should count only once.
                if (recordedPresentation) return;
                recordedPresentation = true;
                PromptCooldown.Shared.DidShow(PromptKind.Rating, accountId);
            };
            string rating = Global.rating_num;
            if (string.IsNullOrEmpty(rating)) rating = "4.6";
            SubtitleLabel.Text = UiText.Format("rating_current_score", UiText.Ltr(rating));
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Star_Click(object sender, RoutedEventArgs e)
        {
            if (submitted) return;
            if (sender is Button btn && btn.Tag != null)
            {
                submitted = true;
                // Each star button's Tag holds its star number.
                selectedRating = Convert.ToInt32(btn.Tag);
                PromptCooldown.Shared.RecordRating(accountId, selectedRating);
                FileLogger.Log("UI", $"RatingDialog: Star_Click rating={selectedRating}");
                UpdateStarDisplay();
                RatingValueLabel.Text = UiText.Format("rating_you_selected", selectedRating);
                // The 400 ms delay leaves the filled stars visible before the window closes.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    int star = selectedRating;
                    // The window closes before the request runs, so the result can only be shown
                    // on the owner.
                    Close();
                    SubmitUserRating(star);
                };
                timer.Start();
            }
        }

        private void UpdateStarDisplay()
        {
            var starButtons = StarPanel.Children.OfType<Button>();
            foreach (var starButton in starButtons)
            {
                int star = Convert.ToInt32(starButton.Tag);
                // With selectedRating 3, buttons tagged 1 to 3 show filled stars and higher tags
                // show hollow ones.
                starButton.Content = star <= selectedRating ? "★" : "☆";
            }
        }

        private void Later_Click(object sender, MouseButtonEventArgs e)
        {
            if (submitted) return;
            submitted = true;
            // A rating of 0 records that the user chose later.
            PromptCooldown.Shared.RecordRating(accountId, 0);
            Close();
            SubmitUserRating(0);
        }

        private async void SubmitUserRating(int star)
        {
            if (Global.LoggedUserId != accountId) return;
            try
            {
				var result = await Communication.CallWebAPI(Global.APP_API_URL + "/api/user.ashx?enc=1&do=rating&userid=" + accountId + "&result=" + star.ToString(), "");
				result = Communication.AesCbcDecryptBase64(result);
				// The user is checked again after the await, since they may have switched accounts
				// during the request. A later choice never produces a thank-you.
				if (star > 0 && Global.LoggedUserId == accountId)
                {
                    var array = JArray.Parse(result);
                    // The decrypted reply is expected to be a JSON array whose first object has a
                    // "result" field.
                    string rs = array.First?["result"]?.ToString();
                    if (rs == "success")
                        ShowThankYou();
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so failures are logged here instead of escaping to the
                // dispatcher.
                Console.WriteLine("Rating API error: " + ex.Message);
                FileLogger.Error("UI", "RatingDialog SubmitUserRating failed", ex);
            }
        }

        private void ShowThankYou()
        {
            // The dialog is already closed, so thanks are shown only over an owner that is still
            // active.
            if (Owner == null || !Owner.IsActive) return;
            string thanks = UiText.Get("rating_thanks");
            string title = UiText.Get("rating_window_title");
            MessageBox.Show(Owner, thanks, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

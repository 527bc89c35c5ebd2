using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Renmenia.Globals;

namespace Renmenia {
    public partial class RatingDialog : Window {
        public static bool HasShownThisSession { get; set; }

        private int selectedRating = 0;

        public RatingDialog() {
            InitializeComponent();
            string ratingNum = Global.rating_num;
            // Shows a fixed score when no value has been loaded.
            if (string.IsNullOrEmpty(ratingNum)) ratingNum = "4.6";
            // The resource needs a {0} placeholder for the score, and the built-in text is used
            // when it is missing.
            string subtitleFormat = TryFindResource("rating_current_score") as string ?? "Current score ⭐ {0}";
            SubtitleLabel.Text = string.Format(subtitleFormat, ratingNum);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws unless the left button is still down, so this checks first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void Star_Click(object sender, RoutedEventArgs e) {
            if (sender is Button btn && btn.Tag != null) {
                selectedRating = Convert.ToInt32(btn.Tag);
                FileLogger.Log("UI", $"RatingDialog: Star_Click rating={selectedRating}");
                UpdateStarDisplay();
                var selectedFormat = TryFindResource("rating_you_selected") as string ?? "You selected {0} star(s)";
                RatingValueLabel.Text = string.Format(selectedFormat, selectedRating);

                // The 400 ms delay leaves the filled stars visible briefly before the window
                // closes and the rating is sent.
                var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
                timer.Tick += (s, args) => {
                    timer.Stop();
                    // Reads the rating when the timer fires, so it sends the latest star clicked.
                    int currentRating = selectedRating;
                    // Closes first; the submission and thank-you box run after the window is gone.
                    Close();
                    SubmitUserRating(currentRating);
                };
                timer.Start();
            }
        }

        // Update the visual display of stars
        private void UpdateStarDisplay() {
            foreach (Button btn in StarPanel.Children.OfType<Button>()) {
                int btnRating = Convert.ToInt32(btn.Tag);
                // Fills every star up to and including the chosen one, so rating 3 gives ★★★☆☆.
                btn.Content = btnRating <= selectedRating ? "★" : "☆";
            }
        }

        private void Later_Click(object sender, MouseButtonEventArgs e) {
            Close();
            // A score of 0 is sent when the user skips with Later.
            SubmitUserRating(0);
        }

        private async void SubmitUserRating(int star) {
            try {
                await Communication.CallWebAPI(Global.APP_API_URL + "/api/user.ashx?enc=1&do=rating&userid=" + Global.LoggedUserId + "&result=" + star.ToString(), "", 0);
            } catch (Exception error) {
                Console.WriteLine("Rating API error: " + error.Message);
                FileLogger.Error("UI", "RatingDialog SubmitUserRating failed", error);
            }
            // The thank-you box appears whether or not the call succeeded, because failures are
            // only logged.
            ShowThankYou();
        }

        private void ShowThankYou() {
            var thanks = TryFindResource("rating_thanks") as string ?? "Thanks for your rating";
            var title = TryFindResource("rating_window_title") as string ?? "Rating";
            MessageBox.Show(thanks, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

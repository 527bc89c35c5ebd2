/*
 * Copies the server's update policy into shared globals and blocks connecting while an update is
 * marked required, bringing the connect window forward with its update gate applied.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Windows;
using Renmenia.Views;

namespace Renmenia.Globals
{
    internal static class ForceUpdatePolicy
    {
        /// <summary>
        /// True only for "yes", ignoring case and surrounding spaces; null or any other value is
        /// false.
        /// </summary>
        internal static bool Required => string.Equals(Global.Update?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);

        internal static void Accept(JObject payload)
        {
            if (payload == null || payload["update"] == null) return;
            var username = (string)payload["username"];
            // Replies with these error usernames leave the policy unchanged.
            if (username == "user_erro" || username == "erro") return;
            var previous = Global.Update;
            // Optional texts are replaced only when present, and update is always replaced.
            if (payload["update_text"] != null) Global.Update_text = (string)payload["update_text"];
            if (payload["update_url"] != null) Global.Update_url = (string)payload["update_url"];
            if (payload["update_button_text"] != null) Global.Update_button_text = (string)payload["update_button_text"];
            Global.Update = (string)payload["update"];
            FileLogger.Log("Update", "Policy received: required=" + Required + ", previous=" + previous);
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Global.ConnectWindow?.ApplyForcedUpdateGate()));
        }

        /// <summary>
        /// Returns true when connecting must not go ahead, and shows the gated connect window on
        /// the dispatcher.
        /// </summary>
        internal static bool BlockConnection()
        {
            if (!Required) return false;
            FileLogger.Log("Update", "Connection blocked by required update");
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                var main = Global.ConnectWindow;
                if (main == null) return;
                main.ApplyForcedUpdateGate();
                main.Show();
                main.Activate();
            }));
            return true;
        }

        /// <summary>
        /// Uses the localized fallback when the value is blank, then turns escaped line breaks into
        /// real ones. "\\r\\n" is replaced first: for "a\\r\\nb" this gives "a\nb", while replacing
        /// "\\n" first would leave "\\r" to become a second newline.
        /// </summary>
        internal static string Text(string value, string fallback)
        {
            return (string.IsNullOrWhiteSpace(value) ? UiText.Get(fallback) : value)
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\\r", "\n");
        }
    }
}

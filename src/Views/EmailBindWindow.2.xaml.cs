using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Microsoft.Win32;
using Renmenia.Globals;

namespace Renmenia.Views
{
    public partial class EmailBindWindow : Window
    {
        /// <summary>
        /// When true this has no effect in the shown code; the prompt flow below never reads it.
        /// </summary>
        private const bool DebugForcePrompt = false;

        private const string RegPath = "SOFTWARE\\ZalrilioVPN";
        private const string PostponeKey = "EmailBindPostponeUntil";

        private readonly bool _hasEmail;
        private readonly string _maskedEmail;

        // ──────────────────────────────────────────
        // 静态触发入口：登录成功后调用，异步检查服务端绑定状态
        // ──────────────────────────────────────────
        public static void TriggerAfterLogin()
        {
            // Runs off the UI thread so the login path never waits on the delay, registry or
            // network calls; every failure inside is swallowed.
            Task.Run(async () =>
            {
                try
                {
                    FileLogger.Log("UI", "EmailBindWindow: TriggerAfterLogin");
                    // ① 主线路慢启动需要约3秒，先等完主线连接
                    await Task.Delay(5000);

                    var loginName = Global.LoggedInUser ?? string.Empty;
                    var userId = Global.LoggedUserId ?? string.Empty;

                    // Guest accounts are matched after trimming and lower-casing, so " Guest " is
                    // skipped too.
                    if (IsGuestAccount(loginName))
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(userId))
                    {
                        return;
                    }

                    // ③ 不影响正常状态：只有本地存在"暂不绑定"记录时，才允许后续弹窗检查。
                    //    无记录时只写入下次检查时间，不请求绑定状态接口，不弹窗。
                    if (!HasPostponeKey())
                    {
                        SetPostpone(1);
                        return;
                    }

                    // A stored time still in the future suppresses the prompt; an unparsable value
                    // counts as not postponed.
                    if (IsPostponed())
                    {
                        return;
                    }

                    var status = await Communication.CheckEmailStatusAsync(userId);

                    // API 调用失败 → 静默跳过
                    if (status == null)
                    {
                        return;
                    }

                    // 邮箱已验证且无需重新验证 → 不弹窗
                    if (status.EmailCheck == 1 && !status.NeedReverify)
                    {
                        return;
                    }

                    // The window must be created on the dispatcher thread; Invoke blocks this
                    // worker until ShowDialog returns.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // Falls back to the main window when no connect window is registered.
                            var owner = Global.ConnectWindow ?? Application.Current.MainWindow;
                            new EmailBindWindow(status.HasEmail, status.Email)
                            {
                                Owner = owner
                            }.ShowDialog();
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        // ──────────────────────────────────────────
        // 构造：hasEmail=true=邮箱未验证；hasEmail=false=没有邮箱要绑定
        // ──────────────────────────────────────────
        public EmailBindWindow(bool hasEmail, string maskedEmail)
        {
            InitializeComponent();
            _hasEmail = hasEmail;
            _maskedEmail = maskedEmail ?? string.Empty;
            InitUI();
        }

        // ──────────────────────────────────────────
        // UI 初始化
        // ──────────────────────────────────────────
        private void InitUI()
        {
            var lang = GetLang();
            if (!_hasEmail)
            {
                // 没有邮箱：要求用户绑定新邮箱
                TbTitle.Text = Res("email_dialog_title_no_email");
                TbBody.Text  = Res("email_dialog_body_no_email");
                BtnPrimary.Content = Res("email_dialog_btn_bind");
            }
            else
            {
                // 有邮箱但未验证：展示当前邮箱，提示重发验证邮件
                TbTitle.Text = Res("email_dialog_title_unconfirmed");
                TbBody.Text  = Res("email_dialog_body_unconfirmed");
                BtnPrimary.Content = Res("email_dialog_btn_send_confirm");
                if (!string.IsNullOrEmpty(_maskedEmail))
                {
                    TbCurrentEmail.Text = Res("email_dialog_current_email") + _maskedEmail;
                    TbCurrentEmail.Visibility = Visibility.Visible;
                    // The masked address is only shown, never prefilled, so the user must type the
                    // full address again.
                    TbEmail.Text = string.Empty; // 清空：重发同一邮箱时强制用户重新输入
                }
            }
            TbEmail.Tag          = Res("email_dialog_placeholder");
            BtnDelay7.Content    = Res("email_dialog_btn_delay_7");
            BtnDelay15.Content   = Res("email_dialog_btn_delay_15");
        }

        private void TbEmail_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TbEmail.Text))
                HideHint();
        }

        // ──────────────────────────────────────────
        // 主按钮：绑定 / 重发验证
        // ──────────────────────────────────────────
        private async void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            var email = TbEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowHint(Res("email_dialog_hint_empty"), true);
                TbEmail.Focus();
                return;
            }

            // All three buttons stay disabled for the whole request so a second click cannot send
            // a duplicate bind or postpone mid-request.
            BtnPrimary.IsEnabled = false;
            BtnDelay7.IsEnabled  = false;
            BtnDelay15.IsEnabled = false;

            var userId = Global.LoggedUserId;
            var lang   = GetLang();
            var curVer = "20.7.1";

            var result = await Communication.BindEmailAsync(userId, email, lang, curVer);

            BtnPrimary.IsEnabled = true;
            BtnDelay7.IsEnabled  = true;
            BtnDelay15.IsEnabled = true;

            switch (result)
            {
                case 0:
                    FileLogger.Log("UI", "EmailBindWindow: bind email success");
                    // Success removes the postpone value, so the next login finds no key and takes
                    // the first-run path again, writing a fresh one-day postpone.
                    ClearPostpone();
                    ShowHint(Res("email_dialog_hint_success"), false);
                    // Leaves the success hint visible for 1.8 s before the window closes.
                    await Task.Delay(1800);
                    Close();
                    break;
                case 400:
                    FileLogger.Log("UI", "EmailBindWindow: invalid email");
                    ShowHint(Res("email_dialog_hint_invalid"), true);
                    TbEmail.Focus();
                    break;
                case 404:
                    ShowHint(Res("email_dialog_hint_user_not_found"), true);
                    break;
                case 500:
                    FileLogger.Log("UI", "EmailBindWindow: bind email server error");
                    ShowHint(Res("email_dialog_hint_failed"), true);
                    break;
                default:
                    ShowHint(Res("email_dialog_hint_failed"), true);
                    break;
            }
        }

        private void BtnDelay7_Click(object sender, RoutedEventArgs e) { SetPostpone(7);  Close(); }
        private void BtnDelay15_Click(object sender, RoutedEventArgs e) { SetPostpone(15); Close(); }

        // ──────────────────────────────────────────
        // 工具方法
        // ──────────────────────────────────────────
        private void ShowHint(string msg, bool isError)
        {
            TbHint.Text       = msg;
            // Red for errors, green for success.
            TbHint.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x30, 0x25))  // 红
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x80, 0x38)); // 绿
            TbHint.Visibility = Visibility.Visible;
        }

        private void HideHint()
            => TbHint.Visibility = Visibility.Collapsed;

        // 注册表：HKCU\SOFTWARE\ZalrilioVPN\EmailBindPostponeUntil = Unix 毫秒时间戳（UTC）
        // 找不到键 → 写入记录，不弹窗；时间未到 → 不弹窗；时间已过 → 检查状态后弹窗
        private static bool HasPostponeKey()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath, false))
                {
                    if (key == null) return false;
                    return key.GetValue(PostponeKey) != null;
                }
            }
            catch { return false; }
        }

        private static bool IsPostponed()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath, false))
                {
                    if (key == null) return false;
                    var raw = key.GetValue(PostponeKey) as string;
                    // Value is stored as a decimal string; a DWORD or other non-string value reads
                    // as null and fails the parse.
                    if (long.TryParse(raw, out long ms))
                        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < ms;
                }
            }
            catch { }
            return false;
        }

        private static void SetPostpone(int days)
        {
            try
            {
                // Days become milliseconds with long arithmetic, e.g. 7 days = 7 × 86400 × 1000 =
                // 604,800,000 ms added to now.
                long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)days * 86400L * 1000L;
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                    key?.SetValue(PostponeKey, ms.ToString(), RegistryValueKind.String);
            }
            catch { }
        }

        private static void ClearPostpone()
        {
            try
            {
                // Opened writable; a missing key or value is ignored because DeleteValue is told
                // not to throw.
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath, true))
                    key?.DeleteValue(PostponeKey, false);
            }
            catch { }
        }

        private static bool IsGuestAccount(string userName)
        {
            var normalized = (userName ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "游客" || normalized == "guest";
        }

        private static string GetLang()
            => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en";

        private static string Res(string key)
        {
            // A missing resource yields null rather than the key; only a failed cast or lookup
            // falls back to the key text.
            try { return (string)Application.Current.Resources[key]; }
            catch { return key; }
        }
    }
}

/*
 * Shows a modal prompt asking a logged-in, non-guest user to bind a new email or confirm an
 * existing one, and records how long to wait before asking again. TriggerAfterLogin does the work
 * in the background, one check at a time. It waits, makes sure the same account is still logged in
 * and seeds the email cooldown from a registry value. It then asks PromptCooldown whether a prompt
 * may appear and fetches the email status, and only then opens the window on the dispatcher.
 * PromptCooldown is the shared state: Begin/End bracket each display, DidShow is recorded when the
 * window loads, and Postpone receives 7, 15 or 30 days depending on how the window ends.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Renmenia.Globals;

namespace Renmenia.Views
{
    public partial class EmailBindWindow : Window
    {
        // true: 显示确认邮箱弹窗("已填写但未验证"场景)
        // false: 显示绑定邮箱弹窗("从未填写过"场景)
        private readonly bool _hasEmail;
        /// <summary>
        /// Shown only in the confirm layout; the constructor turns null into an empty string so
        /// InitUI's emptiness check and UiText.Ltr always get a string.
        /// </summary>
        private readonly string _maskedEmail;
        /// <summary>
        /// Account the prompt was opened for; BtnPrimary_Click compares it with Global.LoggedUserId
        /// so a window that outlives a logout or account switch closes instead of binding.
        /// </summary>
        private readonly string _accountId;
        /// <summary>
        /// Guard flag holding 0 or 1, set with Interlocked.Exchange so only one TriggerAfterLogin
        /// check runs at a time; cleared in the background task's finally.
        /// </summary>
        private static int checking;

        // 注册表中旧版记录的邮箱提醒延后截止时间
        private const string RegPath = @"SOFTWARE\ZalrilioVPN";
        /// <summary>
        /// Read as a string and parsed as a long by PrepareEmailCooldown, which falls back to 0
        /// when the value is missing or not a number.
        /// </summary>
        private const string PostponeKey = "EmailBindPostponeUntil";

        #region 构造

        /// <summary>
        /// Loaded can fire more than once for a WPF window, so this flag keeps DidShow to a single
        /// call per window.
        /// </summary>
        private bool recordedPresentation;

        public EmailBindWindow(bool hasEmail, string maskedEmail, string accountId)
        {
            InitializeComponent();
            _hasEmail = hasEmail;
            _maskedEmail = maskedEmail ?? string.Empty;
            _accountId = accountId;
            // Runs after InitializeComponent because InitUI writes to the named XAML elements it
            // creates.
            InitUI();
            Loaded += (_, __) =>
            {
                if (recordedPresentation) return;
                recordedPresentation = true;
                // Records that the prompt was actually displayed; this is separate from the
                // Begin/End pair that TriggerAfterLogin wraps around ShowDialog.
                PromptCooldown.Shared.DidShow(PromptKind.Email, _accountId);
            };
        }

        #endregion

        #region 入口

        /// <summary>
        /// 登录/恢复成功后触发:
        /// 1. 拿到邮箱状态(API 调用,失败静默);
        /// 2. 状态命中(未填写或未验证)才在主线程弹出,否则静默跳过。
        /// </summary>
        public static void TriggerAfterLogin()
        {
            // Exchange returns the previous value; if it was already 1, another check is still
            // pending, so this call leaves the flag alone and only the task that set it clears it.
            if (Interlocked.Exchange(ref checking, 1) != 0)
            {
                return;
            }

            // Captured before the task starts and compared after the 5 s delay, so a logout or
            // account switch during the wait abandons this check.
            string requestedUserId = Global.LoggedUserId;
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    FileLogger.Log("UI", "EmailBindWindow: TriggerAfterLogin");
                    // 稍等片刻后再检查
                    await System.Threading.Tasks.Task.Delay(5000);
                    string name = Global.LoggedInUser ?? string.Empty;
                    string userId = Global.LoggedUserId ?? string.Empty;
                    if (userId != requestedUserId)
                    {
                        return;
                    }

                    if (IsGuestAccount(name))
                    {
                        return;
                    }
                    // An empty id means nobody is logged in, so there is no account to prompt for.
                    if (string.IsNullOrEmpty(userId)) return;

                    // Seeds the cooldown before CanAutomaticallyShow is asked, so any legacy
                    // postponement stored in the registry is taken into account.
                    PrepareEmailCooldown(userId);
                    if (!PromptCooldown.Shared.CanAutomaticallyShow(PromptKind.Email, userId)) return;

                    // A null status, such as from a failed request, ends the check without showing
                    // anything.
                    var status = await Communication.CheckEmailStatusAsync(userId);
                    if (status == null) return;

                    // 已验证且无需重新验证则不弹窗
                    if (status.EmailCheck == 1 && !status.NeedReverify) return;

                    // Invoke is synchronous and ShowDialog blocks inside it, so the guard flag
                    // stays at 1 while the dialog is open and a second trigger cannot stack
                    // another prompt.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        bool beganDisplay = false;
                        try
                        {
                            // 仅在同一账号且窗口可见并处于活动状态时弹出
                            var win = Global.ConnectWindow ?? Application.Current.MainWindow;
                            // The account is checked again on the UI thread because it may have
                            // changed while the status request was in flight.
                            if (Global.LoggedUserId != userId ||
                                win == null || !win.IsVisible || !win.IsActive)
                            {
                                return;
                            }

                            // Begin may refuse the display. End runs in finally only when Begin
                            // succeeded, so an exception from ShowDialog still closes the bracket.
                            beganDisplay = PromptCooldown.Shared.Begin(PromptKind.Email, userId, true);
                            if (!beganDisplay)
                            {
                                return;
                            }

                            new EmailBindWindow(status.HasEmail, status.Email, userId) { Owner = win }
                                .ShowDialog();
                        }
                        catch { /* 异常静默 */ }
                        finally
                        {
                            if (beganDisplay)
                            {
                                PromptCooldown.Shared.End(PromptKind.Email, userId);
                            }
                        }
                    });
                }
                catch { /* 全局吞掉,绝不影响登录,也不阻止后续提醒弹窗 */ }
                finally
                {
                    // Reached on every exit path, including the early returns and swallowed
                    // exceptions, so later logins can trigger a new check.
                    Interlocked.Exchange(ref checking, 0);
                }
            });
        }

        #endregion

        #region UI 初始化

        private void InitUI()
        {
            GetLang();

            // No email on record uses the bind layout; an existing but unverified email uses the
            // confirm layout.
            if (!_hasEmail)
            {
                TbTitle.Text = Res("email_dialog_title_no_email");
                TbBody.Text = Res("email_dialog_body_no_email");
                BtnPrimary.Content = Res("email_dialog_btn_bind");
            }
            else
            {
                TbTitle.Text = Res("email_dialog_title_unconfirmed");
                TbBody.Text = Res("email_dialog_body_unconfirmed");
                BtnPrimary.Content = Res("email_dialog_btn_send_confirm");
                // The masked current address is shown only when one was supplied. The input box is
                // cleared so the user types the address to confirm.
                if (!string.IsNullOrEmpty(_maskedEmail))
                {
                    TbCurrentEmail.Text = UiText.Ltr(_maskedEmail);
                    TbCurrentEmail.Visibility = Visibility.Visible;
                    TbEmail.Text = string.Empty;
                }
            }
            Title = TbTitle.Text;
            TbEmail.Tag = Res("email_dialog_placeholder");
            BtnDelay7.Content = Res("email_dialog_btn_delay_7");
            BtnDelay15.Content = Res("email_dialog_btn_delay_15");
        }

        /// <summary>
        /// This only hides the hint when the box becomes blank; typing non-empty text leaves any
        /// current hint visible.
        /// </summary>
        private void TbEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 输入清空时隐藏提示
            if (string.IsNullOrWhiteSpace(TbEmail.Text))
            {
                HideHint();
            }
        }

        #endregion

        #region 事件

        private async void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            // If the logged-in account changed since the window opened, it closes without sending
            // anything for the old account.
            if (Global.LoggedUserId != _accountId)
            {
                Close();
                return;
            }
            // Trimming makes whitespace-only input count as empty.
            string email = TbEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowHint(Res("email_dialog_hint_empty"), isError: true);
                TbEmail.Focus();
                return;
            }

            // All three buttons are disabled during the request, so the user cannot submit twice
            // or postpone while a bind is in flight.
            BtnPrimary.IsEnabled = false;
            BtnDelay7.IsEnabled = false;
            BtnDelay15.IsEnabled = false;

            string uid = _accountId;
            string lang = GetLang();
            string version = "20.20.0";

            // The result code picks the hint below: 0 is success, 2 is a rejected address, 404 is
            // an unknown user, and anything else is a general failure.
            int result = await Communication.BindEmailAsync(uid, email, lang, version);

            BtnPrimary.IsEnabled = true;
            BtnDelay7.IsEnabled = true;
            BtnDelay15.IsEnabled = true;

            // 2 (bad format) and 404 get their own hints. 4 and every other code show the generic failure
            // hint.
            switch (result)
            {
                case 0:
                    FileLogger.Log("UI", "EmailBindWindow: bind email success");
                    // A successful bind postpones the next automatic email prompt for this account
                    // by 30 days.
                    PromptCooldown.Shared.Postpone(PromptKind.Email, _accountId, 30);
                    // The buttons stay disabled until the window closes, so nothing is resent or
                    // postponed again during the delay.
                    BtnPrimary.IsEnabled = BtnDelay7.IsEnabled = BtnDelay15.IsEnabled = false;
                    ShowHint(Res("email_dialog_hint_success"), isError: false);
                    // Waits 1.8 s so the success hint can be read before the window closes itself.
                    await System.Threading.Tasks.Task.Delay(1800);
                    Close();
                    break;

                case 2:
                    FileLogger.Log("UI", "EmailBindWindow: invalid email");
                    ShowHint(Res("email_dialog_hint_invalid"), isError: true);
                    TbEmail.Focus();
                    break;

                case 404:
                    ShowHint(Res("email_dialog_hint_user_not_found"), isError: true);
                    break;

                case 4:
                    FileLogger.Log("UI", "EmailBindWindow: bind email server error");
                    ShowHint(Res("email_dialog_hint_failed"), isError: true);
                    break;

                default:
                    ShowHint(Res("email_dialog_hint_failed"), isError: true);
                    break;
            }
        }

        /// <summary>点"7天后再次提醒":延后 7 天并关闭弹窗</summary>
        private void BtnDelay7_Click(object sender, RoutedEventArgs e)
        {
            // Postpones the next automatic email prompt for this account by 7 days.
            PromptCooldown.Shared.Postpone(PromptKind.Email, _accountId, 7);
            Close();
        }

        /// <summary>点"15天后再次提醒"</summary>
        private void BtnDelay15_Click(object sender, RoutedEventArgs e)
        {
            // Postpones the next automatic email prompt for this account by 15 days.
            PromptCooldown.Shared.Postpone(PromptKind.Email, _accountId, 15);
            Close();
        }

        #endregion

        #region 工具方法



        /// <summary>
        /// Sets the text, picks the error or success brush, and makes the hint visible.
        /// </summary>
        private void ShowHint(string msg, bool isError)
        {
            TbHint.Text = msg;
            TbHint.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xD9, 0x30, 0x25))
                : new SolidColorBrush(Color.FromRgb(0x18, 0x80, 0x38));
            TbHint.Visibility = Visibility.Visible;
        }

        private void HideHint()
        {
            // Collapsed rather than Hidden, so the hint takes no layout space while it is not
            // shown.
            TbHint.Visibility = Visibility.Collapsed;
        }

        // ===== 读取注册表中旧版的延后设置 =====

        private static void PrepareEmailCooldown(string userId)
        {
            // until stays 0 when the key or value is missing, and TryParse also sets it to 0 when
            // the text is not a number. hasLegacy is still true when a value exists but fails to
            // parse.
            long until = 0;
            bool hasLegacy = false;
            try
            {
                // Opened read-only; OpenSubKey gives null when the subkey does not exist, which is
                // why the lookup uses ?.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath, false))
                {
                    string raw = key?.GetValue(PostponeKey) as string;
                    hasLegacy = raw != null;
                    long.TryParse(raw, out until);
                }
            }
            catch { }
            // Reached even if the registry read threw; the defaults are then passed on, or
            // whatever was set before the exception.
            PromptCooldown.Shared.PrepareEmail(userId, until, hasLegacy);
        }

        // ===== 语言 / 本地化 =====

        private static bool IsGuestAccount(string userName)
        {
            // Trimmed and lower-cased before comparing, so " Guest " matches "guest".
            var normalized = (userName ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "游客" || normalized == "guest";
        }

        private static string GetLang()
        {
            // TwoLetterISOLanguageName is "zh" for both zh-CN and zh-TW, so both map to "zh"; a
            // culture such as fr-FR maps to "en".
            var languageCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // 中文返回 "zh",其他统一 "en"
            return languageCode == "zh" ? "zh" : "en";
        }


        /// <summary>
        /// Looks up a localized string by key through UiText.
        /// </summary>
        private static string Res(string key)
            => UiText.Get(key);


        #endregion
    }
}

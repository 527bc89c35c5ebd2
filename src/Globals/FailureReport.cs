using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Renmenia.Globals
{
    /// <summary>
    /// The two ways to report a failure from screens where the client could not start or reach its
    /// servers: the support form with diagnostics, and a mail to support.
    /// </summary>
    internal static class FailureReport
    {
        /// <summary>
        /// Opens the support form in its own window; a startup report carries the diagnostic zip
        /// and asks for a contact address. The window closes once the report is accepted.
        /// </summary>
        internal static void ShowForm(bool startup)
        {
            var window = new Window { Title = UiText.Get("report_fault_title"), WindowStartupLocation = WindowStartupLocation.CenterScreen };
            window.Content = new FaultReportPane(null, startup, null, window.Close);
            ModernWindow.Apply(window, true, false);
            window.ShowDialog();
        }

        /// <summary>
        /// Opens a mail to support with the logs zipped beside it. A mailto link cannot attach
        /// files, so the body names the zip and Explorer shows it, ready to be attached.
        /// </summary>
        internal static void Compose(bool startup, string body)
        {
            string zip = FileLogger.ExportLogsToZip(Path.Combine(Path.GetTempPath(), "Zalrilio_FaultReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip"));
            string text = (body ?? UiText.Get(startup ? "fault_default_description" : "fault_manual_description")) + (zip == null ? "" : "\n\n" + zip);
            string mailto = "mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(UiText.Get("report_fault_title")) + "&body=" + Uri.EscapeDataString(text);
            try
            {
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                if (zip != null) Process.Start("explorer.exe", "/select,\"" + zip + "\"");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Support", "Mail fallback failed", ex);
                MessageBox.Show(UiText.Get("fault_no_mail"), Global.GetTitle());
            }
        }
    }
}

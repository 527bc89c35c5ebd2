/*
 * Keeps a single tray icon as the current one. Claim disposes any previous icon before showing the
 * new one. Release hides and disposes the given icon, and clears the current slot if that icon
 * held it.
 */
using System.Windows.Forms;

namespace Renmenia.Globals;

internal static class TrayIconLifetime {
    private static NotifyIcon? current;

    internal static void Claim(NotifyIcon icon) {
        // Claiming the icon that is already current does nothing.
        if (ReferenceEquals(current, icon)) {
            return;
        }
        DisposeCurrent();
        current = icon;
        icon.Visible = true;
        FileLogger.Log("Tray", "Created the single application tray entry");
    }

    internal static void Release(NotifyIcon? icon) {
        if (ReferenceEquals(current, icon)) {
            current = null;
        }
        if (icon == null) {
            return;
        }
        icon.Visible = false;
        icon.Dispose();
        FileLogger.Log("Tray", "Removed retired window tray entry");
    }

    internal static void DisposeCurrent() {
        var icon = current;
        current = null;
        if (icon != null) {
            Release(icon);
        }
    }
}

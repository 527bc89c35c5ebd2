using Microsoft.Win32;

namespace Renmenia
{
    /// <summary>Per-app settings under HKCU\Software\&lt;app&gt;; integers are stored as DWORD and come back as int.</summary>
    public static class RegistryTools
    {
        public static object GetSetting(string app, string key, object defaultValue)
        {
            using var sub = Registry.CurrentUser.OpenSubKey(@"Software\" + app);
            return sub?.GetValue(key, defaultValue) ?? defaultValue;
        }

        public static void SaveSetting(string app, string key, object value)
        {
            using var sub = Registry.CurrentUser.CreateSubKey(@"Software\" + app);
            sub.SetValue(key, value ?? "");
        }
    }
}

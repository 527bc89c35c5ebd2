using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Renmenia
{
    /// <summary>
    /// The user's system proxy (Internet Settings in HKCU). Each change is announced to WinINet so
    /// browsers pick it up without a restart.
    /// </summary>
    public class SysProxy
    {
        private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        // Local and private addresses are never sent through the proxy.
        private const string Bypass = "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>";
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39, INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public void RemoveProxy() { Apply(0, null, null); }

        public void SetPacProxy(string url) { Apply(0, null, url); }

        public void SetAllProxy(string hostPort) { Apply(1, hostPort, null); }

        /// <summary>
        /// The PAC address and the global proxy exclude each other, so setting one clears the other.
        /// </summary>
        private static void Apply(int enable, string server, string pacUrl)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("ProxyEnable", enable, RegistryValueKind.DWord);
                if (server != null)
                {
                    key.SetValue("ProxyServer", server);
                    key.SetValue("ProxyOverride", Bypass);
                }
                if (pacUrl != null) key.SetValue("AutoConfigURL", pacUrl);
                else key.DeleteValue("AutoConfigURL", false);
            }
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}

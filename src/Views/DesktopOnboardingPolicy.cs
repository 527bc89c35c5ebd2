/*
 * Decides whether desktop onboarding appears by comparing a per-user registry value with a fixed
 * version string, and writes that string once it is shown.
 */
using System.Windows;
using Microsoft.Win32;

namespace Renmenia.Views
{
    // The only thing remembered is that this desktop build's marketing
    // version has been presented.
    internal static class DesktopOnboardingPolicy
    {
        private const string Path = @"Software\Zalrilio\Onboarding";
        public static bool ShouldShow
        {
            get
            {
                // CreateSubKey also creates the key when reading, and a missing value reads as
                // empty, so onboarding shows.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path))
                    return (string)key.GetValue("SeenMarketingVersion", "") != "20.20.0";
            }
        }

        public static void RecordPresentation()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path))
                key.SetValue("SeenMarketingVersion", "20.20.0");
        }
    }
}

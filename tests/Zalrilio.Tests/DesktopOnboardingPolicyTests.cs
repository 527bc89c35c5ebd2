/*
 * Checks that the onboarding guide shows until RecordPresentation is called. It first deletes the
 * SeenMarketingVersion value under the current user's registry key, so the test starts as a first
 * run.
 */
using Microsoft.Win32;
using Renmenia.Views;
using Xunit;

namespace Zalrilio.Tests
{
    public class DesktopOnboardingPolicyTests
    {
        [Fact]
        public void GuideShowsOnFirstRunOnly()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Zalrilio\Onboarding"))
                key.DeleteValue("SeenMarketingVersion", false);
            Assert.True(DesktopOnboardingPolicy.ShouldShow);
            DesktopOnboardingPolicy.RecordPresentation();
            Assert.False(DesktopOnboardingPolicy.ShouldShow);
        }
    }
}

/*
 * Maps culture names to a supported locale. Traditional Chinese and Hong Kong names, with a hyphen
 * or underscore, go to zh-TW, and other Chinese names to zh-CN. Persian is kept, and anything else
 * or null goes to en-US.
 */
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class LocalePolicyTests
    {
        [Theory]
        [InlineData("zh-Hant-CN", "zh-TW")]
        [InlineData("zh_HK", "zh-TW")]
        [InlineData("zh", "zh-CN")]
        [InlineData("zh-x-tw", "zh-CN")]
        [InlineData("fa-IR", "fa-IR")]
        [InlineData("pt-BR", "en-US")]
        [InlineData(null, "en-US")]
        public void ResolvesCultureToSupportedLocale(string name, string expected) => Assert.Equal(expected, LocalePolicy.Resolve(name));
    }
}

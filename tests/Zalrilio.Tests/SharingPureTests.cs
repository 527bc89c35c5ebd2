/*
 * Checks two pure sharing helpers. SharingJson.Decimal accepts only canonical non-negative decimal
 * text that fits a long, and rejects zero when positive is set. SharingRequests.RetryDeadline
 * returns now plus the longest of the header, body and attempt delays.
 */
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using Xunit;

namespace Zalrilio.Tests
{
    public class SharingPureTests
    {
        [Theory]
        [InlineData("12", true, "12")]
        [InlineData("0", false, "0")]
        [InlineData("0", true, null)]
        [InlineData("012", false, null)]
        [InlineData("-1", false, null)]
        [InlineData("9223372036854775807", true, "9223372036854775807")]
        [InlineData("9223372036854775808", true, null)]
        public void DecimalAcceptsOnlyCanonicalLongs(string value, bool positive, string expected)
        {
            if (expected == null) Assert.Throws<SharingFailure>(() => SharingJson.Decimal(new JValue(value), positive));
            else Assert.Equal(expected, SharingJson.Decimal(new JValue(value), positive));
        }

        /// <summary>
        /// From now = 1000, attempt 3 adds 8000 and attempt 20 adds 256000, header "20" adds 20000
        /// and body 300 adds 300000. A header of long.MaxValue saturates at long.MaxValue instead
        /// of wrapping.
        /// </summary>
        [Theory]
        [InlineData(null, null, 3, 1000, 9000)]
        [InlineData("20", null, 3, 1000, 21000)]
        [InlineData(null, 300L, 0, 1000, 301000)]
        [InlineData(null, null, 20, 1000, 257000)]
        [InlineData("9223372036854775807", null, 1, 1000, long.MaxValue)]
        public void RetryDeadlineTakesTheLongestDelay(string header, long? body, int attempt, long now, long expected) =>
            Assert.Equal(expected, SharingRequests.RetryDeadline(header, body, attempt, now));
    }
}

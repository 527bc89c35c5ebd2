/*
 * Checks that AccountSharingSession refuses a saved sharing record that belongs to another user.
 * It reports a storage error and hides the pending operation instead of adopting that record.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renmenia.Globals.AccountSharing;
using Xunit;

namespace Zalrilio.Tests
{
    public class SharingSessionTests
    {
        private sealed class Storage : ISharingStorage
        {
            /// <summary>
            /// Holds the record in memory. Write ignores expectedVersion, so no version check can
            /// fail in this test.
            /// </summary>
            internal SharingSaved Record;
            public SharingSaved Read() => Record;
            public void Write(SharingSaved value, long expectedVersion) => Record = value;
        }

        [Fact]
        public async Task ForeignRecordIsNotExposed()
        {
            // The record is stored under "bob" but carries a token and a pending "leave"
            // operation, while the session is opened for "alice".
            var storage = new Storage { Record = new SharingSaved {
                Username = "bob",
                Token = new SharingToken { AccessToken = "rgas1." + new string('a', 64), ActorId = "7", IssuedAt = 0, ExpiresAt = 1000000 },
                Pending = new SharingOperation("7", new Dictionary<string, string> { ["action"] = "leave" })
            } };
            // The clock lambda always returns 1000, which lies inside the token's 0 to 1000000
            // window.
            var session = new AccountSharingSession("alice", new AccountSharingClient(null), storage, () => 1000);
            await session.RefreshAsync(CancellationToken.None);
            // Besides the error code, the session must drop the foreign pending operation and ask
            // for sign-in again.
            Assert.Equal("storage_error", session.Failure.Code);
            Assert.Null(session.Pending);
            Assert.True(session.NeedsAuthentication);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using Xunit;

namespace Zalrilio.Tests
{
    public class SharingPureTests
    {
        private static readonly string Token = "rgas1." + new string('a', 64);

        private static JObject State(string role = "owner", string actor = "7") => new JObject
        {
            ["role"] = role, ["actor_id"] = actor, ["owner_id"] = "7", ["revision"] = 3, ["enabled"] = true, ["reason"] = "ok",
            ["owner"] = new JObject { ["account_id"] = "7", ["username"] = "owner", ["code"] = "OWN" },
            ["permissions"] = new JObject { ["reason"] = "ok", ["can_search"] = true, ["can_bind"] = true, ["can_manage_members"] = true, ["can_toggle_pool"] = true, ["can_leave"] = true },
            ["usage"] = null, ["usage_status"] = "ready", ["effective"] = new JObject(),
            ["relation_id"] = "9", ["relation_revision"] = "1",
            ["members"] = role == "member" ? new JArray() : new JArray(new JObject
            {
                ["member_id"] = "8", ["relation_id"] = "9", ["revision"] = "1", ["enabled"] = 1, ["username"] = "m", ["code"] = "M", ["usage"] = null
            })
        };

        [Fact]
        public void StateMasksPermissionsByRole()
        {
            var owner = SharingState.Parse(State());
            Assert.True(owner.Search && owner.Bind && owner.Manage && owner.Toggle);
            Assert.False(owner.Leave);
            Assert.True(owner.Members[0].Enabled);
            var member = SharingState.Parse(State("member", "8"));
            Assert.False(member.Search || member.Bind || member.Manage || member.Toggle);
            Assert.True(member.Leave);
            Assert.Equal("9", member.RelationId);
        }

        [Theory]
        [InlineData("role", "admin")]
        [InlineData("actor_id", "8")]
        [InlineData("owner_id", "6")]
        [InlineData("member_enabled", "2")]
        [InlineData("member_in_member_state", "")]
        [InlineData("duplicate_relation", "")]
        public void StateRejectsInconsistentReplies(string change, string value)
        {
            var state = State();
            var members = (JArray)state["members"];
            if (change == "member_enabled") members[0]["enabled"] = value;
            else if (change == "member_in_member_state") { state["role"] = "member"; state["actor_id"] = "8"; }
            else if (change == "duplicate_relation") members.Add(members[0].DeepClone());
            else state[change] = value;
            Assert.Equal("invalid_response", Assert.Throws<SharingFailure>(() => SharingState.Parse(state)).Code);
        }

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

        [Theory]
        [InlineData("1234567890", "1.23", true)]
        [InlineData("999995000", "1000.00", false)]
        [InlineData("-1500000", "-1.50", false)]
        public void UsageRoundsToMegaOrGigabytes(string bytes, string expected, bool gigabytes)
        {
            Assert.Equal(expected, new SharingUsage { Bytes = bytes }.FormattedAmount(CultureInfo.InvariantCulture, out var unit));
            Assert.Equal(gigabytes, unit);
        }

        [Theory]
        [InlineData("username", " bob ", "bob")]
        [InlineData("email", "a@b.c", "a@b.c")]
        [InlineData("email", "not-an-email", null)]
        [InlineData("username", "", null)]
        [InlineData("username", "a\u0001", null)]
        [InlineData("phone", "123", null)]
        public void LookupInputIsTrimmedAndChecked(string type, string input, string expected)
        {
            if (expected == null) Assert.Equal("invalid_lookup", Assert.Throws<SharingFailure>(() => SharingConfirmation.Input(type, input)).Code);
            else Assert.Equal(expected, SharingConfirmation.Input(type, input));
        }

        [Theory]
        [InlineData(null, null, 3, 1000, 9000)]
        [InlineData("20", null, 3, 1000, 21000)]
        [InlineData(null, 300L, 0, 1000, 301000)]
        [InlineData(null, null, 20, 1000, 257000)]
        [InlineData("9223372036854775807", null, 1, 1000, long.MaxValue)]
        public void RetryDeadlineTakesTheLongestDelay(string header, long? body, int attempt, long now, long expected) =>
            Assert.Equal(expected, SharingRequests.RetryDeadline(header, body, attempt, now));

        [Theory]
        [InlineData("https://share.example", "https://share.example/api/account_share.ashx")]
        [InlineData("http://share.example", null)]
        [InlineData("https://share.example/path", null)]
        [InlineData("https://share.example/?", null)]
        public void EndpointNeedsABareHttpsOrigin(string origin, string expected) =>
            Assert.Equal(expected, SharingRequests.Endpoint(origin)?.ToString());

        [Fact]
        public async Task FormNeedsTheExactFieldsAndTheRightCredential()
        {
            var remove = new Dictionary<string, string> { ["action"] = "remove", ["relation_id"] = "9", ["request_id"] = Guid.NewGuid().ToString("D"), ["expected_revision"] = "3", ["expected_relation_revision"] = "1" };
            Assert.NotEmpty(await SharingRequests.FormAsync(remove, Token));
            Assert.Equal("auth_required", (await Assert.ThrowsAsync<SharingFailure>(() => SharingRequests.FormAsync(remove, null))).Code);
            remove["extra"] = "1";
            await Assert.ThrowsAsync<SharingFailure>(() => SharingRequests.FormAsync(remove, Token));
            var login = new Dictionary<string, string> { ["action"] = "authenticate", ["username"] = "bob", ["credential"] = "pw" };
            Assert.Equal("auth_required", (await Assert.ThrowsAsync<SharingFailure>(() => SharingRequests.FormAsync(login, Token))).Code);
        }

        [Theory]
        [InlineData("applied", "4", "2", true)]
        [InlineData("applied", "5", "2", false)]
        [InlineData("applied", "4", "1", false)]
        [InlineData("cancelled", null, null, true)]
        public void ReceiptMustAdvanceEachRevisionByOne(string state, string revision, string relationRevision, bool valid)
        {
            var operation = SharingOperation.Create("7", "remove", "3", new Dictionary<string, string> { ["relation_id"] = "9", ["expected_relation_revision"] = "1" });
            var result = state == "applied"
                ? new JObject { ["ok"] = true, ["code"] = "relation_updated", ["revision"] = revision, ["relation_id"] = "9", ["relation_revision"] = relationRevision, ["ended"] = true, ["enabled"] = false }
                : new JObject { ["ok"] = true, ["code"] = "operation_cancelled", ["operation_state"] = state, ["terminal"] = true, ["actor_id"] = "7", ["action"] = "remove", ["request_id"] = operation.Fields["request_id"] };
            var receipt = new JObject
            {
                ["ok"] = true, ["actor_id"] = "7", ["action"] = "remove", ["request_id"] = operation.Fields["request_id"], ["operation_state"] = state,
                ["terminal"] = true, ["code"] = state == "applied" ? "operation_resolved" : "operation_cancelled", ["result"] = result
            };
            if (valid) Assert.Equal(state, SharingResolution.Validate(receipt, operation));
            else Assert.Throws<SharingFailure>(() => SharingResolution.Validate(receipt, operation));
        }
    }
}

/*
 * Validates the JSON replies of an account-sharing service and builds its requests. SharingJson is
 * the base layer: every parser here reads fields through it, and any shape error becomes a
 * SharingFailure with the code "invalid_response". SharingState, SharingConfirmation and
 * SharingUsage turn replies into typed objects and cross-check fields that must agree.
 * SharingOperation holds a mutation's form fields. SharingResolution checks a receipt for an
 * operation against that form. SharingRequests.FormAsync is the one gate every outgoing form
 * passes through, and SharingResolution also calls it to check stored operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals.AccountSharing;

internal static class SharingJson
{
    /// <summary>
    /// Builds the shared failure that every shape check here throws, so callers see one code for
    /// any malformed reply.
    /// </summary>
    internal static SharingFailure Invalid() => new("invalid_response");
    internal static string Text(JToken obj, string key) =>
        obj[key] is { Type: JTokenType.String } value ? (string)value : throw Invalid();
    internal static bool Flag(JToken obj, string key) =>
        obj[key] is { Type: JTokenType.Boolean } value ? (bool)value : throw Invalid();
    internal static JObject Object(JToken obj, string key) =>
        obj[key] as JObject ?? throw Invalid();
    /// <summary>
    /// Returns the digits of a non-negative whole number that fits in a long, given as a JSON
    /// string or integer. With positive set, zero is also rejected. A 19-digit value is compared as
    /// text against long.MaxValue, which is valid because equal-length digit strings order like
    /// numbers: "9223372036854775808" is rejected. Missing or null tokens fail the first check.
    /// </summary>
    internal static string Decimal(JToken token, bool positive = false)
    {
        if (token is not { Type: JTokenType.String or JTokenType.Integer })
            throw Invalid();
        var value = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        if (!Regex.IsMatch(value, positive ? @"\A[1-9][0-9]*\z" : @"\A(?:0|[1-9][0-9]*)\z") ||
            value.Length > 19 || (value.Length == 19 && string.CompareOrdinal(value, "9223372036854775807") > 0))
            throw Invalid();
        return value;
    }
    internal static JObject Parse(string body)
    {
        // DateParseHandling.None keeps date-like strings such as as_of_utc as plain strings.
        // MaxDepth limits nesting.
        using var reader = new JsonTextReader(new StringReader(body))
        {
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 32
        };
        // Fails unless the root is a JSON object.
        var root = JObject.Load(reader);
        // Any token left after the root object means trailing content, which is rejected.
        if (reader.Read())
            throw Invalid();
        return root;
    }
}

internal sealed class SharingUsage
{
    internal string Bytes;
    internal string AsOfUtc;
    /// <summary>
    /// Returns null when usage is absent or JSON null. Any other non-object fails.
    /// </summary>
    internal static SharingUsage Parse(JToken value)
    {
        if (value is null || value.Type == JTokenType.Null)
            return null;
        if (value is not JObject)
            throw SharingJson.Invalid();
        var bytes = SharingJson.Text(value, "traffic_bytes");
        // traffic_bytes must be an integer string of at most 128 characters and may be negative.
        // window_hours must equal 24, given either as a string or as a number.
        if (bytes.Length > 128 || !Regex.IsMatch(bytes, @"\A-?(?:0|[1-9][0-9]*)\z") ||
            SharingJson.Decimal(value["window_hours"]) != "24")
            throw SharingJson.Invalid();
        return new SharingUsage
        {
            Bytes = bytes,
            AsOfUtc = SharingJson.Text(value, "as_of_utc")
        };
    }
    /// <summary>
    /// Rounds half up to two decimals. Below 10^9 bytes the step is 10^4 (unit 10^6); otherwise it
    /// is 10^7 (unit 10^9). Example: 1235000 gives 123 remainder 5000, which rounds up to 124 and
    /// prints "1.24". 1500000000 prints "1.50" with gigabytes set. The sign is applied to the
    /// absolute value afterwards, using the culture's symbols.
    /// </summary>
    internal string FormattedAmount(CultureInfo culture, out bool gigabytes)
    {
        var bytes = BigInteger.Parse(Bytes, CultureInfo.InvariantCulture);
        gigabytes = BigInteger.Abs(bytes) >= 1000000000L;
        var scale = gigabytes ? 10000000 : 10000;
        var units = BigInteger.DivRem(BigInteger.Abs(bytes), scale, out var remainder);
        if (remainder * 2 >= scale)
            units += 1;
        // Splits the hundredths count into a whole part and a two-digit fraction.
        var roundedUnits = BigInteger.DivRem(units, 100, out remainder);
        return (bytes.Sign < 0 ? culture.NumberFormat.NegativeSign : "") +
            roundedUnits.ToString("D", culture) + culture.NumberFormat.NumberDecimalSeparator +
            ((int)remainder).ToString("D2", culture);
    }
}

internal sealed class SharingProfile
{
    internal string Id, Username, Code;
    /// <summary>
    /// The account ID must be a positive decimal. Username and code must be strings.
    /// </summary>
    internal static SharingProfile Parse(JObject obj) => new()
    {
        Id = SharingJson.Decimal(obj["account_id"], true),
        Username = SharingJson.Text(obj, "username"),
        Code = SharingJson.Text(obj, "code")
    };
}

internal sealed class SharingMember
{
    internal string RelationId, Revision, Username, Code;
    internal bool Enabled;
    internal SharingUsage Usage;
}

internal sealed class SharingState
{
    internal string ActorId, Revision, Reason, PermissionReason;
    internal string RelationId, RelationRevision, Expiration;
    internal bool IsMember, Enabled, UsageReady, Search, Bind, Manage, Leave, Toggle;
    internal SharingProfile Owner;
    internal SharingUsage Usage;
    internal IReadOnlyList<SharingMember> Members;
    /// <summary>
    /// Parses the state reply, in which the role decides which fields and permissions make sense.
    /// </summary>
    internal static SharingState Parse(JObject obj)
    {
        var role = SharingJson.Text(obj, "role");
        if (role != "owner" && role != "member")
            throw SharingJson.Invalid();
        var permissions = SharingJson.Object(obj, "permissions");
        var state = new SharingState
        {
            IsMember = role == "member",
            ActorId = SharingJson.Decimal(obj["actor_id"], true),
            Revision = SharingJson.Decimal(obj["revision"]),
            Enabled = SharingJson.Flag(obj, "enabled"),
            Reason = SharingJson.Text(obj, "reason"),
            Owner = SharingProfile.Parse(SharingJson.Object(obj, "owner")),
            PermissionReason = SharingJson.Text(permissions, "reason"),
            Usage = SharingUsage.Parse(obj["usage"]),
            UsageReady = SharingJson.Text(obj, "usage_status") == "ready"
        };
        // The owner-side permissions are forced false for members, and leave is forced false for
        // owners, whatever the server sends.
        state.Search = SharingJson.Flag(permissions, "can_search") && !state.IsMember;
        state.Bind = SharingJson.Flag(permissions, "can_bind") && !state.IsMember;
        state.Manage = SharingJson.Flag(permissions, "can_manage_members") && !state.IsMember;
        state.Toggle = SharingJson.Flag(permissions, "can_toggle_pool") && !state.IsMember;
        state.Leave = SharingJson.Flag(permissions, "can_leave") && state.IsMember;
        // owner_id must match the nested owner. A member's actor must differ from the owner, while
        // an owner's actor must be the owner.
        if (SharingJson.Decimal(obj["owner_id"], true) != state.Owner.Id ||
            (state.IsMember ? state.ActorId == state.Owner.Id : state.ActorId != state.Owner.Id))
            throw SharingJson.Invalid();
        // Only members carry relation fields. For owners they stay null.
        if (state.IsMember)
        {
            state.RelationId = SharingJson.Decimal(obj["relation_id"], true);
            state.RelationRevision = SharingJson.Decimal(obj["relation_revision"]);
        }
        var effective = SharingJson.Object(obj, "effective");
        var expiration = effective["expiration"];
        // Expiration is optional: it may be missing or null, but if present it must be a string.
        if (expiration is not null && expiration.Type != JTokenType.Null)
        {
            if (expiration.Type != JTokenType.String)
                throw SharingJson.Invalid();
            state.Expiration = (string)expiration;
        }
        var members = obj["members"] as JArray ?? throw SharingJson.Invalid();
        // A member must receive an empty member list.
        if (state.IsMember && members.Count != 0)
            throw SharingJson.Invalid();
        var parsed = new List<SharingMember>();
        foreach (JToken entry in members)
        {
            var member = entry as JObject ?? throw SharingJson.Invalid();
            // member_id is checked but not stored.
            SharingJson.Decimal(member["member_id"], true);
            var enabled = member["enabled"];
            // enabled may be a boolean or the decimal 0 or 1. A decimal 2 passes Decimal but fails
            // the next check.
            var flag = enabled is { Type: JTokenType.Boolean } ? ((bool)enabled ? "1" : "0") : SharingJson.Decimal(enabled);
            if (flag is not "0" and not "1")
                throw SharingJson.Invalid();
            parsed.Add(new SharingMember
            {
                RelationId = SharingJson.Decimal(member["relation_id"], true),
                Revision = SharingJson.Decimal(member["revision"]),
                Username = SharingJson.Text(member, "username"),
                Code = SharingJson.Text(member, "code"),
                Enabled = flag == "1",
                Usage = SharingUsage.Parse(member["usage"])
            });
        }
        // Duplicate relation IDs among members make the whole reply invalid.
        if (parsed.Select(m => m.RelationId).Distinct().Count() != parsed.Count)
            throw SharingJson.Invalid();
        state.Members = parsed.AsReadOnly();
        return state;
    }
}

internal sealed class SharingConfirmation
{
    internal string Type, Value, Version, Reason;
    internal bool CanBind;
    internal SharingProfile Member;
    /// <summary>
    /// Normalises lookup input and counts characters by code point, so a surrogate pair counts
    /// once. Example: a single emoji is 1 character and 4 UTF-8 bytes. Control characters and
    /// unpaired surrogates are rejected. Null input trims to empty and fails the zero-length check.
    /// </summary>
    internal static string Input(string type, string input)
    {
        var value = (input ?? "").Trim();
        var characters = 0;
        for (var i = 0; i < value.Length; i++, characters++)
        {
            if (char.IsControl(value[i]))
                throw new SharingFailure("invalid_lookup");
            if (char.IsHighSurrogate(value[i]))
            {
                if (i + 1 == value.Length || !char.IsLowSurrogate(value[++i]))
                    throw new SharingFailure("invalid_lookup");
            }
            else if (char.IsLowSurrogate(value[i]))
                throw new SharingFailure("invalid_lookup");
        }
        if (new[] { "username", "email", "code" }.Contains(type) == false ||
            characters == 0 || characters > 100 || Encoding.UTF8.GetByteCount(value) > 400 ||
            (type == "email" && !Regex.IsMatch(value, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z")))
            throw new SharingFailure("invalid_lookup");
        return value;
    }
    internal static SharingConfirmation Parse(string type, string value, JObject obj)
    {
        // The server must confirm it matched on the same lookup type that was asked for.
        if (SharingJson.Text(obj, "matched_by") != type)
            throw SharingJson.Invalid();
        var result = new SharingConfirmation
        {
            Type = type,
            Value = value,
            Member = SharingProfile.Parse(obj),
            CanBind = SharingJson.Flag(obj, "can_bind"),
            Reason = SharingJson.Text(obj, "reason")
        };
        // A missing or null lookup_version leaves Version null. Any other non-string value fails.
        if (obj["lookup_version"] is { Type: not JTokenType.Null })
            result.Version = SharingJson.Text(obj, "lookup_version");
        // A bindable match needs a 64-character lowercase hex version.
        if (result.CanBind && (result.Version is null ||
            !Regex.IsMatch(result.Version, @"\A[a-f0-9]{64}\z")))
            throw SharingJson.Invalid();
        return result;
    }
}

internal sealed class SharingToken
{
    internal string AccessToken, ActorId;
    internal long IssuedAt, ExpiresAt;
    /// <summary>
    /// The window is half-open: a token is valid at IssuedAt but not at ExpiresAt. The access token
    /// must also match the prefixed 64-hex pattern.
    /// </summary>
    internal bool Valid(long now) => now >= IssuedAt && now < ExpiresAt &&
        Regex.IsMatch(AccessToken ?? "", @"\Argas1\.[a-f0-9]{64}\z");
    /// <summary>
    /// Returns a fixed string so that formatting the object never prints the token.
    /// </summary>
    public override string ToString() => "SharingToken(redacted)";
}

internal sealed class SharingOperation
{
    internal string ActorId { get; private set; }
    internal IReadOnlyDictionary<string, string> Fields { get; private set; }
    internal SharingOperation(string actor, IDictionary<string, string> fields)
    {
        ActorId = actor;
        // Copies the caller's dictionary, so later changes to it do not reach this operation.
        Fields = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(fields));
    }
    internal static SharingOperation Create(string actor, string action, string revision, IDictionary<string, string> fields)
    {
        // The entries set here overwrite any same-named keys in fields. The GUID in "D" form is 36
        // characters and fits FormAsync's request_id pattern.
        var result = new Dictionary<string, string>(fields)
        {
            ["action"] = action,
            ["expected_revision"] = revision,
            ["request_id"] = Guid.NewGuid().ToString("D")
        };
        return new SharingOperation(actor, result);
    }
    public override string ToString() => "SharingOperation(redacted)";
}

internal sealed class SharingSaved
{
    internal string Username;
    internal SharingToken Token;
    internal SharingOperation Pending;
    internal bool PendingNeedsReceipt;
    internal long RetryAt, Version;
    public override string ToString() => "SharingSaved(redacted)";
}

internal static class SharingResolution
{
    /// <summary>
    /// Reshapes a mutation reply into receipt form, then runs Validate on it. The reply's
    /// operation_receipt is cloned so that the added keys do not change the original. ok and
    /// refresh_required must both be true, and version must be the integer 1.
    /// </summary>
    internal static string ValidateMutation(JObject response, SharingOperation operation)
    {
        var copy = (JObject)SharingJson.Object(response, "operation_receipt").DeepClone();
        if (!SharingJson.Flag(response, "ok") || !SharingJson.Flag(response, "refresh_required") ||
            copy["version"] is not { Type: JTokenType.Integer } ||
            SharingJson.Decimal(copy["version"]) != "1")
            throw SharingJson.Invalid();
        // The receipt's actor_id is a string, so it is wrapped in a JValue to reuse the
        // positive-decimal check.
        SharingJson.Decimal(new JValue(SharingJson.Text(copy, "actor_id")), true);
        var state = SharingJson.Text(copy, "operation_state");
        if (!SharingJson.Flag(copy, "terminal") || state is not "applied" and not "cancelled")
            throw SharingJson.Invalid();
        copy["ok"] = SharingJson.Flag(response, "ok");
        copy["code"] = state == "applied" ? "operation_resolved" : "operation_cancelled";
        // The whole reply becomes result, so in the cancelled branch Validate reads the reply's
        // own code, state and identity fields.
        copy["result"] = response.DeepClone();
        return Validate(copy, operation);
    }
    /// <summary>
    /// Rebuilds the form of a stored operation without credential-bearing keys and checks that the
    /// action is one of the five mutations.
    /// </summary>
    internal static Dictionary<string, string> Form(SharingOperation operation)
    {
        var form = operation.Fields.Where(p => !new[] { "access_token", "token", "credential", "username", "Authorization" }.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        if (!new[] { "add", "set_enabled", "set_member_enabled", "remove", "leave" }.Contains(form["action"]))
            throw SharingJson.Invalid();
        SharingJson.Decimal(new JValue(operation.ActorId), true);
        // Blocks on FormAsync only for its checks (exact key set, sizes, numeric formats), passing
        // a token of the required shape. The encoded bytes are discarded.
        SharingRequests.FormAsync(form, "rgas1." + new string('0', 64)).GetAwaiter().GetResult();
        return form;
    }
    internal static Dictionary<string, string> Fields(
        SharingOperation operation, string username, string credential, bool cancel)
    {
        // The operation is sent as compact JSON of its filtered form, next to the login fields.
        return new Dictionary<string, string>
        {
            ["action"] = cancel ? "cancel_operation" : "resolve_operation",
            ["username"] = username,
            ["credential"] = credential,
            ["operation"] = JObject.FromObject(Form(operation)).ToString(Formatting.None)
        };
    }
    /// <summary>
    /// Returns "unknown", "cancelled" or "applied", or throws when the receipt does not match the
    /// operation's actor, action and request_id.
    /// </summary>
    internal static string Validate(JObject receipt, SharingOperation operation)
    {
        var form = Form(operation);
        if (!SharingJson.Flag(receipt, "ok") ||
            SharingJson.Decimal(receipt["actor_id"], true) != operation.ActorId ||
            SharingJson.Text(receipt, "action") != form["action"] ||
            SharingJson.Text(receipt, "request_id") != form["request_id"])
            throw SharingJson.Invalid();
        var state = SharingJson.Text(receipt, "operation_state");
        // An unknown outcome must be non-terminal, carry code operation_unknown and have a null
        // result.
        if (state == "unknown")
        {
            if (SharingJson.Flag(receipt, "terminal") || SharingJson.Text(receipt, "code") != "operation_unknown" ||
                receipt["result"] is not { Type: JTokenType.Null })
                throw SharingJson.Invalid();
            return state;
        }
        if (!SharingJson.Flag(receipt, "terminal"))
            throw SharingJson.Invalid();
        var result = SharingJson.Object(receipt, "result");
        if (!SharingJson.Flag(result, "ok"))
            throw SharingJson.Invalid();
        // A cancellation must echo the operation's identity inside result as well.
        if (state == "cancelled")
        {
            if (SharingJson.Text(receipt, "code") != "operation_cancelled" ||
                SharingJson.Text(result, "code") != "operation_cancelled" ||
                SharingJson.Text(result, "operation_state") != state ||
                !SharingJson.Flag(result, "terminal") ||
                SharingJson.Decimal(result["actor_id"], true) != operation.ActorId ||
                SharingJson.Text(result, "action") != form["action"] ||
                SharingJson.Text(result, "request_id") != form["request_id"])
                throw SharingJson.Invalid();
            return state;
        }
        if (state != "applied" || SharingJson.Text(receipt, "code") != "operation_resolved")
            throw SharingJson.Invalid();
        // An applied mutation must advance the pool revision by exactly one.
        Next(form, result, "expected_revision", "revision");
        var action = form["action"];
        switch (action)
        {
            case "add":
                // A new relation starts at revision 1 and must have a positive ID.
                if (SharingJson.Text(result, "code") != "added" ||
                    SharingJson.Decimal(result["relation_revision"]) != "1")
                    throw SharingJson.Invalid();
                SharingJson.Decimal(result["relation_id"], true);
                break;
            case "set_enabled":
                if (SharingJson.Text(result, "code") != "pool_updated" ||
                    SharingJson.Flag(result, "enabled") != (form["enabled"] == "1"))
                    throw SharingJson.Invalid();
                break;
            case "set_member_enabled":
            case "remove":
            case "leave":
                // remove and leave must end the relation and report it disabled.
                // set_member_enabled must keep it and report the requested enabled value.
                var ended = action != "set_member_enabled";
                if (SharingJson.Text(result, "code") != "relation_updated" ||
                    SharingJson.Decimal(result["relation_id"], true) != form["relation_id"] ||
                    SharingJson.Flag(result, "ended") != ended ||
                    SharingJson.Flag(result, "enabled") != (!ended && form.ContainsKey("enabled") && form["enabled"] == "1"))
                    throw SharingJson.Invalid();
                Next(form, result, "expected_relation_revision", "relation_revision");
                break;
            default:
                throw SharingJson.Invalid();
        }
        return state;
    }
    private static void Next(Dictionary<string, string> form, JObject result, string key, string resultKey)
    {
        // Example: an expected value of "41" requires the result to hold "42". long.MaxValue is
        // rejected first so that the increment cannot overflow.
        long expected = long.Parse(SharingJson.Decimal(new JValue(form[key])), CultureInfo.InvariantCulture);
        if (expected == long.MaxValue ||
            SharingJson.Decimal(result[resultKey]) != (expected + 1).ToString(CultureInfo.InvariantCulture))
            throw SharingJson.Invalid();
    }
}

internal static class SharingFeedback
{
    /// <summary>
    /// Maps a status code to a message key. Aliases collapse together, for example pool_paused and
    /// member_paused both give account_share_paused. The listed codes pass through with the prefix,
    /// so rate_limited gives account_share_rate_limited. Any other code, including null, gives
    /// account_share_unavailable.
    /// </summary>
    internal static string Key(string code)
    {
        switch (code)
        {
            case "own": case "own_pool": case "shared": case "ok": return "account_share_ok";
            case "invalid_token": return "account_share_auth_required";
            case "member_identity_not_ready": return "account_share_account_identity_bootstrap_required";
            case "bootstrap_failed": case "feature_disabled": case "lookup_index_required":
            case "revocation_hook_required": case "strict_sql_mode_required":
            case "revocation_not_durable":
                return "account_share_bootstrap_required";
            case "revision_conflict": case "operation_conflict": case "relation_ended":
                return "account_share_conflict";
            case "lookup_ambiguous": return "account_share_lookup_changed";
            case "invalid_lookup_confirmation": return "account_share_invalid_lookup";
            case "member_paused": case "pool_paused": return "account_share_paused";
            case "not_paid": case "owner_expired": case "owner_expiration_invalid":
            case "owner_entitlement_denied": case "quota_exceeded": case "owner_not_paid":
            case "account_expired": case "expired": case "owner_quota_exceeded":
            case "owner_paid_entitlement_required": case "owner_traffic_limit":
                return "account_share_entitlement_unavailable";
            case "owner_not_allowlisted": case "member_limit_exceeded": case "pool_identity_mismatch":
            case "identity_mismatch": case "relation_forbidden": case "account_frozen":
            case "owner_account_frozen": case "owner_frozen": case "account_not_allowlisted":
                return "account_share_forbidden";
            case "conflict": case "auth_required": case "storage_error": case "network_error":
            case "invalid_response": case "lookup_not_found": case "account_already_bound":
            case "operation_applied": case "bootstrap_required": case "invalid_lookup":
            case "lookup_changed": case "member_has_paid_entitlement":
            case "receipt_resolution_required": case "unavailable": case "member_is_owner":
            case "node_unverified": case "pending": case "invalid_credentials":
            case "rate_limited": case "self_binding": case "entitlement_unavailable":
            case "account_identity_bootstrap_required":
            case "forbidden": case "cancelled":
                return "account_share_" + code;
            default:
                return "account_share_unavailable";
        }
    }
}

internal static class SharingRequests
{
    /// <summary>
    /// Accepts only an https origin with a host, a nonzero port and no user info, query, fragment
    /// or path beyond "/". It returns null otherwise. The raw text is also scanned for '?' and '#'.
    /// A valid origin gets the fixed API path appended.
    /// </summary>
    internal static Uri Endpoint(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !(uri.AbsolutePath == "/" || uri.AbsolutePath == "") || uri.Port == 0 ||
            origin.IndexOf('?') >= 0 || origin.IndexOf('#') >= 0)
            return null;
        return new Uri(uri, "/api/account_share.ashx");
    }
    /// <summary>
    /// Each action has a fixed set of fields, and the keys must equal that set plus action exactly.
    /// Extra or missing keys fail.
    /// </summary>
    internal static async Task<byte[]> FormAsync(IReadOnlyDictionary<string, string> fields, string token)
    {
        if (!fields.TryGetValue("action", out var action))
            throw SharingJson.Invalid();
        string[] names;
        switch (action)
        {
            case "authenticate": names = new[] { "username", "credential" }; break;
            case "resolve_operation": case "cancel_operation":
                names = new[] { "username", "credential", "operation" }; break;
            case "revoke_token": case "rotate_token": case "state": names = Array.Empty<string>(); break;
            case "lookup": names = new[] { "member_type", "member_value" }; break;
            case "add": names = new[] { "member_type", "member_value", "expected_member_id", "expected_lookup_version", "request_id", "expected_revision" }; break;
            case "set_enabled": names = new[] { "enabled", "request_id", "expected_revision" }; break;
            case "set_member_enabled": names = new[] { "relation_id", "enabled", "request_id", "expected_revision", "expected_relation_revision" }; break;
            case "leave": case "remove": names = new[] { "relation_id", "request_id", "expected_revision", "expected_relation_revision" }; break;
            default: throw SharingJson.Invalid();
        }
        // Values must be non-null and at most 4096 UTF-8 bytes each. Keys plus values must total
        // at most 8192 bytes.
        if (!new HashSet<string>(names.Concat(new[] { "action" })).SetEquals(fields.Keys) ||
            fields.Any(p => p.Value is null || Encoding.UTF8.GetByteCount(p.Value) > 4096) ||
            fields.Sum(p => Encoding.UTF8.GetByteCount(p.Key) + Encoding.UTF8.GetByteCount(p.Value)) > 8192)
            throw SharingJson.Invalid();
        // Login-style actions must not carry a token and need a non-blank username and a non-empty
        // credential. Every other action needs a token in the prefixed 64-hex form.
        if (action is "authenticate" or "resolve_operation" or "cancel_operation")
        {
            if (token is not null || string.IsNullOrWhiteSpace(fields["username"]) || fields["credential"].Length == 0)
                throw new SharingFailure("auth_required");
        }
        else if (!Regex.IsMatch(token ?? "", @"\Argas1\.[a-f0-9]{64}\z"))
            throw new SharingFailure("auth_required");
        // Fields ending in _id must be positive decimals. Revisions may be zero.
        foreach (var key in new[] { "expected_revision", "expected_relation_revision", "relation_id", "expected_member_id" })
            if (fields.ContainsKey(key))
                SharingJson.Decimal(new JValue(fields[key]), key.EndsWith("_id", StringComparison.Ordinal));
        if (fields.ContainsKey("enabled") && fields["enabled"] is not "0" and not "1")
            throw SharingJson.Invalid();
        if (fields.ContainsKey("request_id") && !Regex.IsMatch(fields["request_id"], @"\A[A-Za-z0-9][A-Za-z0-9_.:\-]{7,127}\z"))
            throw SharingJson.Invalid();
        if (fields.ContainsKey("expected_lookup_version") && !Regex.IsMatch(fields["expected_lookup_version"], @"\A[a-f0-9]{64}\z"))
            throw SharingJson.Invalid();
        // Keys are sorted ordinally, so the same fields always encode to the same bytes.
        using var content = new FormUrlEncodedContent(fields.OrderBy(p => p.Key, StringComparer.Ordinal));
        var bytes = await content.ReadAsByteArrayAsync().ConfigureAwait(false);
        if (bytes.Length > 8192)
        {
            // The oversized buffer is zeroed before throwing so its contents are not left in
            // memory.
            Array.Clear(bytes, 0, bytes.Length);
            throw SharingJson.Invalid();
        }
        return bytes;
    }
    /// <summary>
    /// Returns the Unix millisecond time at which a retry may happen. The base delay is 2^attempt
    /// seconds, with attempt clamped to 1–8: attempt 3 gives 8000 ms, 0 gives 2000 ms and 20 gives
    /// 256000 ms. A Retry-After header, as plain seconds or an RFC 1123 date, and a body value in
    /// seconds can only lengthen the delay.
    /// </summary>
    internal static long RetryDeadline(string header, long? bodySeconds, int attempt, long now)
    {
        long delay = (1L << Math.Max(1, Math.Min(8, attempt))) * 1000L;
        // NumberStyles.None accepts digits only, with no sign or spaces. Other headers are tried
        // as a date.
        if (long.TryParse(header, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) &&
            seconds >= 0)
            delay = Math.Max(delay, Milliseconds(seconds));
        else if (DateTimeOffset.TryParseExact(header, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var retryAt))
            delay = Math.Max(delay, Math.Max(0, retryAt.ToUnixTimeMilliseconds() - now));
        if (bodySeconds is not null && bodySeconds.Value >= 0)
            delay = Math.Max(delay, Milliseconds(bodySeconds.Value));
        // The sum is clamped to long.MaxValue instead of overflowing.
        return delay <= long.MaxValue - now ? now + delay : long.MaxValue;
    }
    /// <summary>
    /// 9223372036854775 seconds is the largest value whose product with 1000 still fits a long.
    /// Anything larger clamps.
    /// </summary>
    private static long Milliseconds(long seconds) =>
        seconds <= 9223372036854775L ? seconds * 1000L : long.MaxValue;
}

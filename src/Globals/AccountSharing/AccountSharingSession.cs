/*
 * Runs a signed-in session against an account sharing service, keeping a persisted record of
 * token, pending operation, cooldown and version in storage. Each public action runs inside
 * WorkAsync under a one-slot semaphore. WorkAsync rereads the record, restores the client's
 * cooldown, runs the action and turns any exception into Failure instead of rethrowing it. Changes
 * to the sharing setup go through BeginAsync, which saves a pending operation before
 * PerformPendingAsync sends it. That operation is cleared only after the reply checks out and the
 * stored record is unchanged; otherwise it waits for ResolvePendingAsync. State and Confirmation
 * hold the last fetched view and are cleared whenever a step fails or the token changes.
 */
namespace Renmenia.Globals.AccountSharing
{
    internal sealed class AccountSharingSession
    {
        private readonly string username;
        private readonly AccountSharingClient client;
        private readonly ISharingStorage storage;
        private readonly System.Func<long> clock;
        private readonly System.Func<bool> identityCurrent;
        /// <summary>
        /// One permit shared by every public action, RequireReauthenticationAsync and the invite
        /// lease, so saved, State and Confirmation are changed by only one of them at a time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim serial = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// In-memory copy of the storage record, reread at the start of each action and replaced
        /// only by Save. It is null before the first action and after a username mismatch.
        /// </summary>
        private SharingSaved saved;
        internal SharingState State { get; private set; }
        internal SharingConfirmation Confirmation { get; private set; }
        internal SharingFailure Failure { get; private set; }
        internal string Notice { get; private set; }
        internal string Username { get { return username; } }
        internal SharingOperation Pending { get { return saved == null ? null : saved.Pending; } }
        internal bool PendingNeedsReceipt { get { return saved != null && saved.Pending != null && saved.PendingNeedsReceipt; } }
        internal bool Configured { get { return client.Configured; } }
        internal long RetryAt { get { return client.RetryAt; } }
        /// <summary>
        /// True before any action has loaded the record, when there is no token, or when the token
        /// is no longer valid at the current clock time.
        /// </summary>
        internal bool NeedsAuthentication { get { return saved == null || saved.Token == null || !saved.Token.Valid(clock()); } }

        /// <summary>
        /// A null username becomes empty, which AuthenticateAsync rejects. The default clock gives
        /// UTC Unix milliseconds; a supplied clock must use the same unit, because token expiry
        /// adds expires_in * 1000 to it.
        /// </summary>
        internal AccountSharingSession(string username, AccountSharingClient client, ISharingStorage storage, System.Func<long> clock = null, System.Func<bool> identityCurrent = null)
        {
            this.username = username ?? "";
            this.client = client;
            this.storage = storage;
            this.clock = clock ?? delegate { return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); };
            this.identityCurrent = identityCurrent ?? delegate { return true; };
        }

        /// <summary>
        /// Builds a new record instead of changing the old one, and requires saved to be loaded. A
        /// null needsReceipt keeps the previous flag, while a null pending always clears it.
        /// Version goes up by one, with a checked overflow. The previous version is passed to
        /// Write. saved is replaced only after Write returns, so a throwing write leaves the
        /// in-memory record as it was.
        /// </summary>
        private void Save(SharingToken token, SharingOperation pending, bool? needsReceipt = null)
        {
            SharingSaved next = new SharingSaved {
                Username = username,
                Token = token,
                Pending = pending,
                PendingNeedsReceipt = pending != null && (needsReceipt ?? saved.PendingNeedsReceipt),
                RetryAt = client.RetryAt,
                Version = checked(saved.Version + 1)
            };
            storage.Write(next, saved.Version);
            saved = next;
        }

        /// <summary>
        /// Returns the saved token or throws auth_required. When an expired token is found, the
        /// view is cleared and the token is removed from storage while the pending operation is
        /// kept. With no token at all, nothing is written.
        /// </summary>
        private SharingToken Token()
        {
            if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
            if (saved.Token == null || !saved.Token.Valid(clock())) {
                State = null;
                Confirmation = null;
                if (saved.Token != null) Save(null, saved.Pending);
                throw new SharingFailure("auth_required", 0);
            }
            return saved.Token;
        }

        /// <summary>
        /// Callers never see an exception from the work. It ends up in Failure, which, like Notice,
        /// is reset at the start of every action.
        /// </summary>
        private async System.Threading.Tasks.Task WorkAsync(System.Func<System.Threading.Tasks.Task> work, System.Threading.CancellationToken cancellation)
        {
            await serial.WaitAsync().ConfigureAwait(false);
            try {
                Failure = null;
                Notice = null;
                try {
                    cancellation.ThrowIfCancellationRequested();
                    if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                    // Reread on every action, so records written between calls are picked up
                    // before any decision is made.
                    saved = storage.Read();
                    // Nulling saved here makes the catch block below skip every save, so a record
                    // for another username is never written over.
                    if (saved.Username != username) { saved = null; throw new SharingFailure("storage_error", 0); }
                    // Save stores client.RetryAt, and this puts it back into the client, so a
                    // cooldown outlasts a new session object.
                    client.RestoreCooldown(saved.RetryAt);
                    await work().ConfigureAwait(false);
                } catch (System.Exception exception) {
                    // Exceptions other than SharingFailure become cancelled for
                    // OperationCanceledException and invalid_response for anything else, both with
                    // status 0.
                    SharingFailure failure = exception as SharingFailure ?? new SharingFailure(
                        exception is System.OperationCanceledException ? "cancelled" : "invalid_response", 0);
                    State = null;
                    Confirmation = null;
                    // A storage_error is not followed by another write. On a 401 the token is
                    // dropped, and any pending operation is marked as needing a receipt. Otherwise
                    // the record is saved again only while a cooldown is running, so that RetryAt
                    // is kept. If that save fails, the reported failure becomes storage_error.
                    if (saved != null && failure.Code != "storage_error") {
                        try {
                            if (failure.Status == 401) Save(null, saved.Pending, saved.Pending != null);
                            else if (client.RetryAt > clock()) Save(saved.Token, saved.Pending);
                        } catch { failure = new SharingFailure("storage_error", 0); }
                    }
                    Failure = failure;
                }
            } finally {
                serial.Release();
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> Fields(string action)
        {
            return new System.Collections.Generic.Dictionary<string, string> { ["action"] = action };
        }

        /// <summary>
        /// Both the credential array and its string copy in the request are cleaned up, the array
        /// in the outer finally even when the work fails early. An empty username or "imei" is
        /// rejected before anything is sent.
        /// </summary>
        internal async System.Threading.Tasks.Task AuthenticateAsync(char[] credential, System.Threading.CancellationToken cancellation)
        {
            try {
                await WorkAsync(async () => {
                    if (string.IsNullOrWhiteSpace(username) || username == "imei")
                        throw new SharingFailure("account_identity_bootstrap_required", 0);
                    System.Collections.Generic.Dictionary<string, string> fields = Fields("authenticate");
                    fields["username"] = username;
                    fields["credential"] = new string(credential);
                    Newtonsoft.Json.Linq.JObject response;
                    try { response = await client.SendAsync(fields, null, cancellation).ConfigureAwait(false); }
                    finally { fields.Remove("credential"); }
                    SharingToken token = ReadTokenResponse(response, "authenticated");
                    if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                    // A token for a different actor than the pending operation's is not saved,
                    // since the operation must be sent under the actor that created it.
                    if (saved.Pending != null && saved.Pending.ActorId != token.ActorId)
                        throw new SharingFailure("operation_conflict", 409);
                    // Any pending operation left from earlier is flagged as needing a receipt, so
                    // PerformPendingAsync refuses to send it until ResolvePendingAsync settles it.
                    Save(token, saved.Pending, saved.Pending != null);
                    await FetchStateAsync(cancellation).ConfigureAwait(false);
                }, cancellation).ConfigureAwait(false);
            }
            finally {
                if (credential != null) System.Array.Clear(credential, 0, credential.Length);
            }
        }

        /// <summary>
        /// Accepts only the expected code with refresh_required set, a lifetime of 60 to 3600
        /// seconds, a Bearer type and the fixed audience. Expiry is counted from the local clock:
        /// now 1,000,000 ms with expires_in 600 gives ExpiresAt 1,600,000.
        /// </summary>
        private SharingToken ReadTokenResponse(Newtonsoft.Json.Linq.JObject response, string expectedCode)
        {
            if (SharingJson.Text(response, "code") != expectedCode || !SharingJson.Flag(response, "refresh_required"))
                throw SharingJson.Invalid();
            Newtonsoft.Json.Linq.JObject token = SharingJson.Object(response, "token");
            long expiresIn = long.Parse(SharingJson.Decimal(token["expires_in"], true), System.Globalization.CultureInfo.InvariantCulture);
            if (expiresIn < 60 || expiresIn > 3600 || SharingJson.Text(token, "token_type") != "Bearer" ||
                SharingJson.Text(token, "audience") != "zalrilio.account-sharing") throw SharingJson.Invalid();
            long now = clock();
            SharingToken value = new SharingToken {
                AccessToken = SharingJson.Text(token, "access_token"),
                ActorId = SharingJson.Decimal(token["actor_id"], true),
                IssuedAt = now,
                ExpiresAt = checked(now + expiresIn * 1000)
            };
            if (!value.Valid(now)) throw SharingJson.Invalid();
            return value;
        }

        /// <summary>
        /// The current token is checked, and the cooldown too, before anything changes. A throttled
        /// rotation therefore keeps its token.
        /// </summary>
        internal System.Threading.Tasks.Task RotateTokenAsync(System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                SharingToken previous = Token();
                if (!client.Configured) throw new SharingFailure("bootstrap_required", 0);
                if (clock() < client.RetryAt) throw new SharingFailure("rate_limited", 429);
                // The old token is removed from storage before the request is sent. Any failure
                // from here on leaves the session needing authentication rather than holding a
                // token the server may already have replaced.
                Save(null, saved.Pending);
                State = null;
                Confirmation = null;
                SharingToken rotated;
                try {
                    Newtonsoft.Json.Linq.JObject response = await client.SendAsync(Fields("rotate_token"), previous.AccessToken, cancellation).ConfigureAwait(false);
                    rotated = ReadTokenResponse(response, "token_rotated");
                    // The rotated token must belong to the same actor and must differ from the old
                    // one.
                    if (rotated.ActorId != previous.ActorId || rotated.AccessToken == previous.AccessToken) throw SharingJson.Invalid();
                    if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                    if (saved.Pending != null && saved.Pending.ActorId != rotated.ActorId) throw new SharingFailure("operation_conflict", 409);
                }
                catch (SharingFailure failure) {
                    // The old token is already gone, so a lost or cancelled request is reported as
                    // auth_required.
                    if (failure.Code == "network_error" || failure.Code == "cancelled") throw new SharingFailure("auth_required", 0);
                    throw;
                }
                Save(rotated, saved.Pending);
                await FetchStateAsync(cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        internal System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                Confirmation = null;
                await FetchStateAsync(cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        /// <summary>
        /// Does not use WorkAsync, so a storage read failure or username mismatch reaches the
        /// caller. Failure is still set to auth_required first.
        /// </summary>
        internal async System.Threading.Tasks.Task RequireReauthenticationAsync()
        {
            await serial.WaitAsync().ConfigureAwait(false);
            try {
                State = null;
                Confirmation = null;
                Failure = new SharingFailure("auth_required", 0);
                saved = storage.Read();
                if (saved.Username != username) { saved = null; throw new SharingFailure("storage_error", 0); }
                // Drops the token, and flags any pending operation as needing a receipt, the same
                // as a 401 does in WorkAsync.
                Save(null, saved.Pending, saved.Pending != null);
            } finally {
                serial.Release();
            }
        }

        /// <summary>
        /// On success the semaphore stays held by the returned lease, and every other action waits
        /// until it is disposed. The record is read only for checking, and saved is left unchanged.
        /// Every failure releases the semaphore before rethrowing.
        /// </summary>
        internal async System.Threading.Tasks.Task<System.IDisposable> PrepareInviteChangeAsync()
        {
            await serial.WaitAsync().ConfigureAwait(false);
            try {
                if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                SharingSaved current = storage.Read();
                if (current.Username != username) throw new SharingFailure("storage_error", 0);
                if (current.Pending != null) throw new SharingFailure("resolve_account_operation_first", 0);
                return new InviteLease(serial);
            } catch { serial.Release(); throw; }
        }

        /// <summary>
        /// Interlocked.Exchange makes Dispose release the semaphore at most once, even if it is
        /// called twice.
        /// </summary>
        private sealed class InviteLease : System.IDisposable
        {
            private System.Threading.SemaphoreSlim semaphore;

            internal InviteLease(System.Threading.SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                System.Threading.SemaphoreSlim current = System.Threading.Interlocked.Exchange(ref semaphore, null);
                if (current != null) current.Release();
            }
        }

        /// <summary>
        /// State is cleared first, so a failed fetch leaves no view behind. A fetched state is
        /// accepted only for the token's actor and, when there is one, the pending operation's
        /// actor.
        /// </summary>
        private async System.Threading.Tasks.Task FetchStateAsync(System.Threading.CancellationToken cancellation)
        {
            State = null;
            SharingToken token = Token();
            Newtonsoft.Json.Linq.JObject response = await client.SendAsync(Fields("state"), token.AccessToken, cancellation).ConfigureAwait(false);
            if (SharingJson.Text(response, "code") != "ok") throw SharingJson.Invalid();
            SharingState state = SharingState.Parse(response);
            if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
            if (state.ActorId != token.ActorId || saved.Pending != null && saved.Pending.ActorId != state.ActorId)
                throw new SharingFailure("operation_conflict", 409);
            State = state;
        }

        /// <summary>
        /// Allowed only with no pending operation and a loaded state that permits search.
        /// Confirmation is cleared first, so a failed lookup leaves none. The value from
        /// SharingConfirmation.Input is both sent and kept in the confirmation.
        /// </summary>
        internal System.Threading.Tasks.Task LookupAsync(string type, string input, System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                Confirmation = null;
                if (Pending != null || State == null || !State.Search) throw new SharingFailure("forbidden", 0);
                string value = SharingConfirmation.Input(type, input);
                System.Collections.Generic.Dictionary<string, string> fields = Fields("lookup");
                fields["member_type"] = type;
                fields["member_value"] = value;
                Newtonsoft.Json.Linq.JObject response = await client.SendAsync(fields, Token().AccessToken, cancellation).ConfigureAwait(false);
                if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                Confirmation = SharingConfirmation.Parse(type, value, SharingJson.Object(response, "member"));
            }, cancellation);
        }

        internal System.Threading.Tasks.Task BindAsync(SharingConfirmation confirmed, System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                // Requires the very object from the last lookup. Any later lookup, refresh or
                // failure clears Confirmation, so binding always needs a fresh lookup.
                if (State == null || !State.Bind || !object.ReferenceEquals(Confirmation, confirmed) || !confirmed.CanBind || confirmed.Version == null) throw new SharingFailure("lookup_changed", 409);
                await BeginAsync("add", new System.Collections.Generic.Dictionary<string, string> {
                    ["member_type"] = confirmed.Type,
                    ["member_value"] = confirmed.Value,
                    ["expected_member_id"] = confirmed.Member.Id,
                    ["expected_lookup_version"] = confirmed.Version
                }, cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        internal System.Threading.Tasks.Task SetPoolAsync(bool enabled, System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                if (State == null || !State.Toggle) throw new SharingFailure("forbidden", 0);
                await BeginAsync("set_enabled", new System.Collections.Generic.Dictionary<string, string> { ["enabled"] = enabled ? "1" : "0" }, cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        internal System.Threading.Tasks.Task SetMemberAsync(SharingMember member, bool enabled, System.Threading.CancellationToken cancellation)
        {
            return MemberAsync("set_member_enabled", member, new System.Collections.Generic.Dictionary<string, string> {
                ["enabled"] = enabled ? "1" : "0"
            }, cancellation);
        }

        internal System.Threading.Tasks.Task RemoveAsync(SharingMember member, System.Threading.CancellationToken cancellation)
        {
            return MemberAsync("remove", member, new System.Collections.Generic.Dictionary<string, string>(), cancellation);
        }

        /// <summary>
        /// The member must be found in the current State.Members using default equality. The
        /// caller's dictionary is filled in place with the relation id and revision.
        /// </summary>
        private System.Threading.Tasks.Task MemberAsync(string action, SharingMember member, System.Collections.Generic.Dictionary<string, string> fields, System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                if (State == null || !State.Manage || !System.Linq.Enumerable.Contains(State.Members, member))
                    throw new SharingFailure("forbidden", 0);
                fields["relation_id"] = member.RelationId;
                fields["expected_relation_revision"] = member.Revision;
                await BeginAsync(action, fields, cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        /// <summary>
        /// Sends the caller's own relation id and revision from the current state.
        /// </summary>
        internal System.Threading.Tasks.Task LeaveAsync(System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                if (State == null || !State.IsMember || !State.Leave) throw new SharingFailure("forbidden", 0);
                await BeginAsync("leave", new System.Collections.Generic.Dictionary<string, string> {
                    ["relation_id"] = State.RelationId,
                    ["expected_relation_revision"] = State.RelationRevision
                }, cancellation).ConfigureAwait(false);
            }, cancellation);
        }

        /// <summary>
        /// Only one pending operation may exist at a time. It is saved, with the current state
        /// revision, before being sent, so a lost reply or a crash leaves a record for
        /// ResolvePendingAsync.
        /// </summary>
        private async System.Threading.Tasks.Task BeginAsync(string action, System.Collections.Generic.IDictionary<string, string> fields, System.Threading.CancellationToken cancellation)
        {
            if (saved.Pending != null) throw new SharingFailure("pending", 0);
            SharingToken token = Token();
            if (State == null || State.ActorId != token.ActorId) throw new SharingFailure("operation_conflict", 409);
            Save(token, SharingOperation.Create(token.ActorId, action, State.Revision, fields));
            Confirmation = null;
            await PerformPendingAsync(saved.Pending, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Always fails with receipt_resolution_required. Because it runs through WorkAsync, it
        /// still reloads storage, may save the cooldown again and sets Failure.
        /// </summary>
        internal System.Threading.Tasks.Task RetryAsync(System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(() => { throw new SharingFailure("receipt_resolution_required", 0); }, cancellation);
        }

        internal async System.Threading.Tasks.Task ResolvePendingAsync(char[] credential, bool cancel, System.Threading.CancellationToken cancellation)
        {
            try {
                await WorkAsync(async () => {
                    // A local check sends nothing, so it carries no 401 and WorkAsync keeps the token.
                    if (string.IsNullOrWhiteSpace(username) || username == "imei" || credential == null || credential.Length == 0)
                        throw new SharingFailure("invalid_credentials", 0);
                    // With nothing pending the action ends without a notice.
                    SharingOperation operation = saved.Pending;
                    if (operation == null) return;
                    System.Collections.Generic.Dictionary<string, string> fields =
                        SharingResolution.Fields(operation, username, new string(credential), cancel);
                    Newtonsoft.Json.Linq.JObject response;
                    try { response = await client.SendAsync(fields, null, cancellation).ConfigureAwait(false); }
                    finally { fields.Remove("credential"); }
                    cancellation.ThrowIfCancellationRequested();
                    if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
                    string result = SharingResolution.Validate(response, operation);
                    // The reply is applied only if the pending record is still the one that was
                    // sent.
                    if (!object.ReferenceEquals(saved.Pending, operation)) throw new SharingFailure("operation_conflict", 409);
                    State = null;
                    Confirmation = null;
                    // An unknown result keeps the pending operation, and only reports it through
                    // Notice.
                    if (result == "unknown") { Notice = "pending"; return; }
                    Save(saved.Token, null, false);
                    Notice = result == "cancelled" ? "cancelled" : "operation_applied";
                }, cancellation).ConfigureAwait(false);
            }
            finally {
                if (credential != null) System.Array.Clear(credential, 0, credential.Length);
            }
        }

        /// <summary>
        /// Sends the stored fields with the current token. It then rereads storage and requires the
        /// record to be unchanged: same version, same token, no receipt flag and a pending
        /// operation with identical key/value fields. Any difference throws operation_conflict and
        /// leaves the operation pending.
        /// </summary>
        private async System.Threading.Tasks.Task PerformPendingAsync(SharingOperation operation, System.Threading.CancellationToken cancellation)
        {
            if (operation == null || !object.ReferenceEquals(saved.Pending, operation)) throw new SharingFailure("operation_conflict", 409);
            if (saved.PendingNeedsReceipt) throw new SharingFailure("membership_receipt_required", 0);
            SharingToken first = Token();
            string originalProof = first.AccessToken;
            if (operation.ActorId != first.ActorId) throw new SharingFailure("operation_conflict", 409);
            Newtonsoft.Json.Linq.JObject response = await client.SendAsync(operation.Fields, first.AccessToken, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (!identityCurrent()) throw new SharingFailure("auth_required", 0);
            string code = SharingResolution.ValidateMutation(response, operation);
            SharingSaved current = storage.Read();
            if (!object.ReferenceEquals(saved.Pending, operation) ||
                saved.PendingNeedsReceipt ||
                saved.Token == null || saved.Token.AccessToken != originalProof ||
                current.Username != username || current.Version != saved.Version ||
                current.PendingNeedsReceipt ||
                current.Token == null || current.Token.AccessToken != originalProof ||
                current.Token.ActorId != operation.ActorId ||
                current.Pending == null ||
                current.Pending.ActorId != operation.ActorId ||
                current.Pending.Fields.Count != operation.Fields.Count ||
                System.Linq.Enumerable.Any(operation.Fields, delegate(System.Collections.Generic.KeyValuePair<string, string> pair) {
                    return !current.Pending.Fields.ContainsKey(pair.Key) || current.Pending.Fields[pair.Key] != pair.Value;
                })) {
                throw new SharingFailure("operation_conflict", 409);
            }
            // The revocation state is read from the reply before the view is replaced.
            string revocation = (string)response["revocation"]?["state"];
            // Pending is cleared before the state fetch. A failing fetch still leaves the
            // operation recorded as applied, with Notice kept and Failure set.
            Save(saved.Token, null, false);
            State = null;
            Notice = code == "cancelled" ? "cancelled" : "operation_applied";
            await FetchStateAsync(cancellation).ConfigureAwait(false);
            // Set only after a successful fetch, and replaces the applied or cancelled notice.
            if (revocation == "queued" || revocation == "auth_revoked_node_unverified") Notice = "node_unverified";
        }

        /// <summary>
        /// The token is removed only after the server answers token_revoked. The pending operation
        /// is kept.
        /// </summary>
        internal System.Threading.Tasks.Task RevokeAsync(System.Threading.CancellationToken cancellation)
        {
            return WorkAsync(async () => {
                Newtonsoft.Json.Linq.JObject response = await client.SendAsync(Fields("revoke_token"), Token().AccessToken, cancellation).ConfigureAwait(false);
                if (SharingJson.Text(response, "code") != "token_revoked") throw SharingJson.Invalid();
                Save(null, saved.Pending);
                State = null;
                Confirmation = null;
            }, cancellation);
        }
    }
}

using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renmenia.Globals
{
    sealed partial class DesktopSocialLogin
    {
        /// <summary>
        /// Exchanges the provider evidence for credentials. The server answers with credentials
        /// (signed in), with the matched account to verify (bind or independent), or as pending while
        /// the Apple web callback has not reached it yet, in which case the exchange is asked again
        /// after the interval it gives.
        /// </summary>
        private async Task ExchangeAsync(JObject payload, TimeSpan? wait, CancellationToken cancel)
        {
            if (wait != null) await Task.Delay(wait.Value, cancel);
            JObject fields = (JObject)attempt.Identity.DeepClone();
            fields["provider"] = attempt.Provider;
            fields["challenge_id"] = attempt.Id;
            fields["creation_proof"] = attempt.Proof;
            fields["exchange_id"] = attempt.ExchangeId;
            fields.Merge(payload);
            JObject data = await ClientV2Session.Shared.CallAsync(attempt.Origin, "auth_social_exchange", fields, "POST", true, CancellationToken.None);
            cancel.ThrowIfCancellationRequested();
            if (data["credentials"] is JObject credentials)
            {
                ClientV2Session.Shared.AcceptExternal(credentials);
                Finish(null);
                SignedIn?.Invoke();
            }
            else if (data["matched_account"] is JObject matched)
            {
                linkingPayload = payload;
                MatchedAccount = matched;
                CanBind = (bool?)data["can_bind"] == true;
                working = false;
                Busy?.Invoke(false);
                AccountVerificationRequired?.Invoke();
            }
            else if ((string)data["status"] == "pending")
            {
                await ExchangeAsync(payload, TimeSpan.FromSeconds(Math.Max(1, (int?)data["interval"] ?? 2)), cancel);
            }
            else throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");
        }
    }
}

/*
 * Startup helpers: one applies the newest TLS protocol set the runtime accepts, the other turns
 * the account response into JSON, decrypting it when it is not plain JSON, and checks that it
 * holds account data and a server list.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    internal static class StartupTlsPolicy
    {
        /// <summary>
        /// Returns the set that was applied. If apply rejects 1.2 plus 1.3 with
        /// NotSupportedException or ArgumentException, it falls back to 1.2 alone, and any other
        /// exception propagates.
        /// </summary>
        internal static SecurityProtocolType Configure(Action<SecurityProtocolType> apply, Action<string> log)
        {
            if (apply == null) throw new ArgumentNullException(nameof(apply));
            var modern = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            try
            {
                apply(modern);
                log?.Invoke("TLS 1.2/1.3 policy enabled");
                return modern;
            }
            // Runtimes that reject the TLS 1.3 flag fall back to TLS 1.2 only.
            catch (NotSupportedException)
            {
                return ApplyTls12(apply, log);
            }
            catch (ArgumentException)
            {
                return ApplyTls12(apply, log);
            }
        }

        /// <summary>
        /// If apply also rejects TLS 1.2, that exception propagates to the caller of Configure.
        /// </summary>
        private static SecurityProtocolType ApplyTls12(Action<SecurityProtocolType> apply, Action<string> log)
        {
            apply(SecurityProtocolType.Tls12);
            log?.Invoke("TLS 1.3 flag unsupported by this runtime; startup safely uses TLS 1.2 only");
            return SecurityProtocolType.Tls12;
        }
    }

    internal static class AccountPayload
    {
        internal static JObject Parse(string raw)
        {
            // Null counts as empty, and a byte-order mark is removed after trimming.
            var plain = (raw ?? "").Trim().TrimStart('\uFEFF');
            // Any text that does not start with a brace is treated as an encrypted Base64 payload.
            if (!plain.StartsWith("{", StringComparison.Ordinal))
            {
                plain = Communication.AesCbcDecryptBase64(plain, "YOUR_AES_KEY_16B", "YOUR_AES_IV_16BY");
            }
            // An empty decryption result is reported as a JsonReaderException, the same type as a
            // JSON parse failure.
            if (string.IsNullOrWhiteSpace(plain)) throw new JsonReaderException("Account response was not valid JSON or an encrypted account payload");
            var data = JObject.Parse(plain);
            // "sys" must be a non-empty array whose first entry is an object.
            if (!(data["sys"] is JArray sys) || sys.Count == 0 || !(sys[0] is JObject)) throw new JsonReaderException("Account response is missing its account data");
            var username = (string)sys[0]["username"];
            // The error usernames are exempt, and any other account must come with a non-empty
            // server.serverList array.
            if (username != "user_erro" && username != "erro" && !(data["server"]?["serverList"] is JArray list && list.Count > 0)) throw new JsonReaderException("Account response is missing its server list");
            return data;
        }
    }
}

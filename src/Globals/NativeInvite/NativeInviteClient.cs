/*
 * Sends one checked invite action to a remote endpoint as a URL-encoded POST and returns the
 * "data" object of a successful JSON reply. SendAsync first checks the enabled flag, the shared
 * cooldown, the credential and the extra fields allowed for the action. It may then fetch a bearer
 * token, and it posts with a 15-second deadline and a 512 KiB cap on the response. A 429 or 503
 * reply pushes the cooldown timestamp forward, and RestoreCooldown lets a caller reinstate a saved
 * timestamp without ever moving it backward. Each failure surfaces as an InviteFailure carrying a
 * code and a status.
 */
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Renmenia.Globals.NativeInvite {
    internal sealed class NativeInviteClient : IDisposable {
        private readonly HttpClient http;
        private readonly Func<CancellationToken, Task<string>> deviceTokenProvider;
        private readonly bool enabled;
        private readonly Func<long> clock;
        private readonly string account, language, app, source, version, serial;
        /// <summary>
        /// Unix milliseconds before which SendAsync refuses with rate_limited; it is read and
        /// replaced through Interlocked so a 64-bit value is never seen half-written.
        /// </summary>
        private long retryAt;
        /// <summary>
        /// Count of consecutive throttled replies fed to RetryDeadline; it is set back to zero only
        /// when a reply succeeds.
        /// </summary>
        private int attempts;
        internal long RetryAt => Interlocked.Read(ref retryAt);
        internal string CacheLanguage => language;
        internal bool Configured => enabled;
        internal void RestoreCooldown(long saved) {
            long current;
            // Compare-and-swap loop that only ever raises retryAt: with current 1000 and saved
            // 5000 it stores 5000, and with saved 500 it returns unchanged. If another thread
            // changes the value between the read and the swap, the loop reads it again.
            do {
                current = RetryAt;
                if (current >= saved) return;
            } while (Interlocked.CompareExchange(ref retryAt, saved, current) != current);
        }
        internal NativeInviteClient(string account,string language,string app,string source,string version,string serial,bool enabled=false,HttpMessageHandler handler=null,Func<long> clock=null,Func<CancellationToken,Task<string>> deviceTokenProvider=null){
            // The account goes through the same id check used for JSON input, and the language
            // must be in InviteJson.Languages; otherwise construction throws.
            InviteJson.Id(new JObject{["id"]=account},"id");if(!InviteJson.Languages.Contains(language))throw InviteJson.Invalid();
            this.account=account;this.language=language;this.app=app;this.source=source;this.version=version;this.serial=serial;this.deviceTokenProvider=deviceTokenProvider;this.enabled=enabled;this.clock=clock??(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // A handler built here disables redirects, cookies and default credentials; the
            // HttpClient takes whichever handler it gets, and Dispose releases both.
            var owned=handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false};
            // There is no client-wide timeout because SendAsync sets its own 15-second deadline on
            // each request.
            http=new HttpClient(owned){Timeout=Timeout.InfiniteTimeSpan};
        }
        internal async Task<JObject> SendAsync(string action,char[] credential,IReadOnlyDictionary<string,string> extra,CancellationToken cancellation){
            // A disabled client reports unavailable with status 0, and an active cooldown reports
            // 429. A credential must be 1 to 4096 chars, and the listed placeholder values or the
            // account id itself count as a missing login (401).
            if(!enabled)throw new InviteFailure("unavailable",0);if(clock()<RetryAt)throw new InviteFailure("rate_limited",429);if(credential==null||credential.Length<1||credential.Length>4096)throw new InviteFailure("reauthentication_required",401);string proof=new string(credential);if(new[]{"temp","imei","google"}.Contains(proof,StringComparer.OrdinalIgnoreCase)||proof==account)throw new InviteFailure("reauthentication_required",401);
            // Each action has a fixed key set and unknown keys are rejected; every action except
            // history must supply exactly its set (summary supplies none). Codes are checked
            // through InviteJson.Code or the InviteOperation constructor and the results are
            // discarded. For history, limit may only be "20" and cursor at most 2048 UTF-8 bytes.
            string[] allowed;switch(action){case"summary":allowed=new string[0];break;case"history":allowed=new[]{"cursor","limit"};break;case"qr":allowed=new[]{"expected_code"};break;case"update_code":allowed=new[]{"expected_code","new_code","request_id"};break;case"cancel_code":allowed=new[]{"expected_code","new_code","request_id"};break;default:throw new InviteFailure("invalid_request",0);}if(extra.Keys.Any(k=>!allowed.Contains(k)))throw new InviteFailure("invalid_request",0);if(action!="history"&&!new HashSet<string>(allowed).SetEquals(extra.Keys))throw new InviteFailure("invalid_request",0);if(action=="qr")InviteJson.Code(new JObject{["code"]=extra["expected_code"]},"code",false);if(action=="update_code"||action=="cancel_code")new InviteOperation(extra["expected_code"],extra["new_code"],extra["request_id"]);if(action=="history"&&(extra.ContainsKey("limit")&&extra["limit"]!="20"||extra.ContainsKey("cursor")&&Encoding.UTF8.GetByteCount(extra["cursor"])>2048))throw new InviteFailure("invalid_request",0);
            string deviceToken=null;
            // The literal credential "device-auth-v2" switches to bearer-token authentication; the
            // token must be non-blank, at most 8192 chars and free of control characters.
            if(proof=="device-auth-v2"){
                if(deviceTokenProvider==null)throw new InviteFailure("reauthentication_required",401);
                deviceToken=await deviceTokenProvider(cancellation).ConfigureAwait(false);
                // Cancellation is checked again after the await, so a token obtained after the
                // caller cancelled is never sent.
                cancellation.ThrowIfCancellationRequested();
                if(string.IsNullOrWhiteSpace(deviceToken)||deviceToken.Length>8192||deviceToken.Any(char.IsControl))throw new InviteFailure("reauthentication_required",401);
            }
            // The fixed fields go in first and the extras are added after them. The form is
            // encoded to a byte array once, so the finally block in the send step can zero the
            // copy holding the credential.
            var fields=new Dictionary<string,string>{["action"]=action,["vpsid"]=account,["cred"]=proof,["lang"]=language,["app"]=app,["source"]=source,["ver"]=version,["ser"]=serial};foreach(var p in extra)fields.Add(p.Key,p.Value);byte[] body;using(var form=new FormUrlEncodedContent(fields))body=await form.ReadAsByteArrayAsync().ConfigureAwait(false);fields.Remove("cred");
            // A 401 fails at once without reading the body. On 429 or 503 the Retry-After header
            // sets the cooldown before the body is read, and a non-negative integer retry_after in
            // the body can only extend it through Math.Max. The body is capped at 524288 bytes by
            // both Content-Length and the streaming loop, and it is decoded with a UTF-8 decoder
            // that throws on invalid bytes. Success needs status 200, ok true, code "ready" and a
            // data object. Caller cancellation maps to cancelled, while the deadline and other
            // errors map to network_error.
            try{using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){deadline.CancelAfter(TimeSpan.FromSeconds(15));using(var request=new HttpRequestMessage(HttpMethod.Post,"https://service.example/ext/referral/native.php")){if(deviceToken!=null){request.Headers.Add("X-Zalrilio-Auth-Version","2");request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",deviceToken);}request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));request.Headers.CacheControl=new CacheControlHeaderValue{NoStore=true};request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/x-www-form-urlencoded");using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false)){var status=(int)response.StatusCode;if(status==401)throw new InviteFailure("reauthentication_required",401);var retry=response.Headers.RetryAfter==null?null:response.Headers.RetryAfter.ToString();if(status==429||status==503)Interlocked.Exchange(ref retryAt,SharingRequests.RetryDeadline(retry,null,++attempts,clock()));if(response.Content==null||response.Content.Headers.ContentLength>524288)throw InviteJson.Invalid();JObject document;using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var memory=new MemoryStream()){var buffer=new byte[8192];int count;while((count=await stream.ReadAsync(buffer,0,buffer.Length,deadline.Token).ConfigureAwait(false))!=0){if(memory.Length+count>524288)throw InviteJson.Invalid();memory.Write(buffer,0,count);}try{document=SharingJson.Parse(new UTF8Encoding(false,true).GetString(memory.ToArray()));}catch{throw InviteJson.Invalid();}}cancellation.ThrowIfCancellationRequested();if(status==429||status==503){long? bodySeconds=null;if(document["retry_after"]!=null&&document["retry_after"].Type==JTokenType.Integer){long value=(long)document["retry_after"];if(value>=0)bodySeconds=value;}Interlocked.Exchange(ref retryAt,Math.Max(RetryAt,SharingRequests.RetryDeadline(retry,bodySeconds,attempts,clock())));}bool ok=InviteJson.Flag(document,"ok");string code=InviteJson.Text(document,"code",64,false);if(status!=200||!ok||code!="ready")throw new InviteFailure(SafeCode(code),status);JObject result=document["data"] as JObject;if(result==null)throw InviteJson.Invalid();attempts=0;return result;}}}}catch(InviteFailure){throw;}catch(OperationCanceledException){throw new InviteFailure(cancellation.IsCancellationRequested?"cancelled":"network_error",0);}catch{throw new InviteFailure("network_error",0);}finally{System.Array.Clear(body,0,body.Length);}
        }
        /// <summary>
        /// Server codes outside this list, null included, become invalid_response, so callers only
        /// ever see known codes.
        /// </summary>
        internal static string SafeCode(string code){return new[]{"invalid_credentials","reauthentication_required","invite_disabled","code_change_used","code_in_use","code_conflict","rate_limited","unavailable","invalid_request"}.Contains(code)?code:"invalid_response";}
        public void Dispose(){http.Dispose();}
    }
}

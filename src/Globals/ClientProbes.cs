/*
 * Records network reachability probes in JSON reports, saves them to a local file and uploads
 * finished ones. BeginAPI and BeginServers create a report: a metadata header plus a "_plans" list
 * of targets. RequestAPI and Schedule start one HTTP measurement per plan, and MeasureAPI appends
 * each result row. BeginTLS and RecordTLS log TLS attempts that callers run themselves, and
 * SealServers closes a server batch. All shared state is guarded by Gate, most changes are
 * followed by Persist, and Flush uploads complete reports one at a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace Renmenia.Globals
{
    // Does not own TLS, retries, routing, fallback, or account state.
    static class ClientProbes
    {
        /// <summary>
        /// Lock for Reports, Active, Requests and Uploading; members that read or change them take
        /// it first.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Shared by measurements and uploads: redirects and cookies are off, requests time out
        /// after 12 seconds, and response bodies are capped at 256 KiB.
        /// </summary>
        static readonly HttpClient Transport = new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(12),MaxResponseContentBufferSize=256*1024};
        static readonly string StorePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zalrilio","client-probes.json");
        /// <summary>
        /// Running or finished measurement tasks, keyed by report id followed by plan key. A plan
        /// with an entry counts as started.
        /// </summary>
        static readonly Dictionary<string,System.Threading.Tasks.Task<Reply>> Requests=new Dictionary<string,System.Threading.Tasks.Task<Reply>>();
        /// <summary>
        /// Report id mapped to report object. Fields starting with "_" are local bookkeeping that
        /// Wire strips before upload.
        /// </summary>
        static JObject Reports=Load();
        /// <summary>
        /// Id of the current api_startup report, or null before the first BeginAPI. Persist never
        /// prunes it.
        /// </summary>
        static string Active;
        /// <summary>
        /// True while an upload is in flight, so only one Flush posts at a time.
        /// </summary>
        static bool Uploading;

        /// <summary>
        /// Fixed-width UTC text, so ordinal string order matches time order; Persist and Snapshot
        /// rely on this.
        /// </summary>
        static string Now(){return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",CultureInfo.InvariantCulture);}

        internal static JObject ParseStoredReports(string text)
        {
            // DateParseHandling.None keeps started_at as plain strings, so the ordinal comparisons
            // still see the exact stored text. A null deserialization result becomes an empty
            // store.
            return JsonConvert.DeserializeObject<JObject>(text,new JsonSerializerSettings{DateParseHandling=DateParseHandling.None})??new JObject();
        }
        static JObject Load()
        {
            // Reports left open by an earlier run are closed; unfinished rows become "interrupted".
            try
            {
                // A missing file, bad JSON or a non-object report lands in the catch and starts an
                // empty store.
                var stored=ParseStoredReports(File.ReadAllText(StorePath));
                foreach(var entry in stored.Properties())
                {
                    var report=(JObject)entry.Value;
                    var results=report["results"] as JArray??new JArray();
                    foreach(var plan in (report["_plans"] as JArray??new JArray()).OfType<JObject>())
                    {
                        // A plan already has a result when a row carries the same key; only plans
                        // without one get an interrupted row.
                        if(!results.OfType<JObject>().Any(r=>(string)r["key"]==(string)plan["key"]))
                        {
                            var row=(JObject)plan.DeepClone();
                            row.Remove("base");
                            row["status"]="interrupted";
                            row["elapsed_ms"]=null;
                            results.Add(row);
                        }
                    }
                    // Marked complete so Flush can upload these reports in this run.
                    report["results"]=results; report["_complete"]=true;
                }
                return stored;
            }catch{return new JObject();}
        }

        internal static void CacheIdentity(string accountId,string accountUuid)
        {
            // A blank account id is ignored. A null UUID is stored as an empty string, and save
            // failures are swallowed.
            if(string.IsNullOrWhiteSpace(accountId)){return;}
            try{RegistryTools.SaveSetting("Zalrilio 20.20.0","ProbeLastIdentity",new JObject{{"userid",accountId},{"user_uuid",accountUuid??""}}.ToString(Formatting.None));}catch{}
        }
        static JObject CachedIdentity()
        {
            try
            {
                var cached=JObject.Parse(Convert.ToString(RegistryTools.GetSetting("Zalrilio 20.20.0","ProbeLastIdentity","{}")));
                // The cached identity is used only when nobody is logged in or it belongs to the
                // logged-in user. Otherwise an empty object is returned, so no other account's
                // UUID is attached.
                return string.IsNullOrEmpty(Global.LoggedUserId)||(string)cached["userid"]==Global.LoggedUserId?cached:new JObject();
            }catch{return new JObject();}
        }
        internal static JObject Metadata()
        {
            var account=CachedIdentity();
            // When no user is logged in, userid falls back to the cached id, then "0". device_id
            // and imei both come from GetImei.
            return new JObject{
                {"schema",2},{"platform","windows"},{"device_id",DeviceIdentity.GetImei()??""},{"user_uuid",(string)account["user_uuid"]??""},{"imei",DeviceIdentity.GetImei()??""},
                {"userid",string.IsNullOrEmpty(Global.LoggedUserId)?((string)account["userid"]??"0"):Global.LoggedUserId},{"ver","20.20.0"},{"ser","2500"},
                {"lang",CultureInfo.CurrentUICulture.Name},{"timezone",TimeZoneInfo.Local.Id},
                {"context",new JObject{{"network_type","unknown"},{"vpn_state","unknown"},{"location_permission","unsupported"}}}
            };
        }

        // Start the setup baseline. No network operation or shell wait.
        internal static void BeginAPI(IEnumerable<string> candidates)
        {
            lock(Gate)
            {
                var report=Metadata();
                var planned=new JArray();
                // A new id replaces Active, so the previous startup report becomes subject to
                // pruning.
                Active=Guid.NewGuid().ToString();
                // Duplicates are dropped and at most 256 candidates are kept.
                foreach(var baseUrl in candidates.Distinct().Take(256))
                {
                    Uri uri;
                    if(Uri.TryCreate(baseUrl,UriKind.Absolute,out uri)&&(uri.Scheme=="http"||uri.Scheme=="https"))
                    {
                        planned.Add(new JObject{{"key",Guid.NewGuid().ToString()},{"target_type","api"},{"addr",uri.Host},{"port",uri.Port},{"sni",uri.Scheme=="https"?uri.Host:""},{"method","http_api"},{"base",baseUrl}});
                    }
                }
                // Nothing is scheduled here; measurements start only through RequestAPI.
                report["report_id"]=Active; report["kind"]="api_startup"; report["started_at"]=Now(); report["results"]=new JArray(); report["_plans"]=planned;
                Reports[Active]=report; Persist();
            }
        }

        internal static bool Usable(string text)
        {
            // Accepts an object or an array, whose first element is checked. An empty array, bad
            // JSON or a missing field makes the lookup throw, which returns false.
            try
            {
                var document=JToken.Parse(text);
                var first=document is JArray? document.First : document;
                return (string)first["username"]=="url"&&!string.IsNullOrWhiteSpace((string)first["api_url"]);
            }catch{return false;}
        }

        // Worker code may call this directly. UI code must not block on it.
        internal static System.Threading.Tasks.Task<Reply> RequestAPI(string endpoint)
        {
            lock(Gate)
            {
                // The first request lazily starts a startup report from the primary and fallback
                // URL lists.
                if(Active==null){BeginAPI(Global.apiURLList.Cast<string>().Concat(Global.apiFallbackURLList.Cast<string>()));}
                var report=(JObject)Reports[Active];
                // Plans are matched on the exact base string. An unknown endpoint is appended as a
                // new plan and then counts toward the report's completion.
                var plan=((JArray)report["_plans"]).OfType<JObject>().FirstOrDefault(p=>(string)p["base"]==endpoint);
                if(plan==null)
                {
                    plan=new JObject{{"key",Guid.NewGuid().ToString()},{"target_type","api"},{"addr",new Uri(endpoint).Host},{"port",new Uri(endpoint).Port},{"sni",new Uri(endpoint).Scheme=="https"?new Uri(endpoint).Host:""},{"method","http_api"},{"base",endpoint}};
                    ((JArray)report["_plans"]).Add(plan);
                }
                // A plan that was already scheduled returns its existing task, so repeated calls
                // share one request.
                return Schedule(Active,plan);
            }
        }
        static System.Threading.Tasks.Task<Reply> Schedule(string id,JObject plan)
        {
            string key=id+(string)plan["key"]; System.Threading.Tasks.Task<Reply> task;
            if(Requests.TryGetValue(key,out task)){return task;}
            // The clone lets the worker read the plan without holding Gate. Task.Run only queues
            // work, so the lock is not held during the request.
            task=System.Threading.Tasks.Task.Run(()=>MeasureAPI(id,(JObject)plan.DeepClone()));
            Requests[key]=task; return task;
        }

        /// <summary>
        /// Body is the raw response text. Usable is true only for a "success" status.
        /// </summary>
        internal sealed class Reply{internal string Body; internal bool Usable;}
        static async System.Threading.Tasks.Task<Reply> MeasureAPI(string id,JObject plan)
        {
            // Status starts as "connect_error", which is what an exception other than a timeout
            // leaves in place.
            var watch=System.Diagnostics.Stopwatch.StartNew(); string at=Now(); var reply=new Reply(); string status="connect_error",observation="",error=""; int httpStatus=0;
            try
            {
                // The plan key is sent as diag_id so server-side records can be matched to this
                // row.
                using(var response=await Transport.GetAsync((string)plan["base"]+"/api/user.ashx?do=url&ser=2500&phone=windows&diag_v=2&diag_id="+(string)plan["key"]).ConfigureAwait(false))
                {
                    httpStatus=(int)response.StatusCode;
                    System.Collections.Generic.IEnumerable<string> values; if(response.Headers.TryGetValues("X-Zalrilio-Observation",out values)){observation=values.FirstOrDefault()??"";}
                    reply.Body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A non-2xx status, including any 3xx because redirects are off, gives
                    // "http_error". A 2xx response whose body fails Usable gives
                    // "invalid_response".
                    status=!response.IsSuccessStatusCode?"http_error":Usable(reply.Body)?"success":"invalid_response";
                    reply.Usable=status=="success";
                }
            }
            catch(System.Threading.Tasks.TaskCanceledException){status="timeout";error="deadline";}
            catch(Exception ex){error=ex.GetType().Name;}
            watch.Stop();
            var outcome=(JObject)plan.DeepClone();
            outcome.Remove("base");
            // elapsed_ms includes reading the body, and measured_at is the start time.
            outcome["status"]=status; outcome["elapsed_ms"]=watch.Elapsed.TotalMilliseconds; outcome["measured_at"]=at; outcome["http_status"]=httpStatus; outcome["error_code"]=error; outcome["observation"]=observation;
            lock(Gate)
            {
                var report=Reports[id] as JObject;
                if(report!=null)
                {
                    var completed=(JArray)report["results"];
                    completed.Add(outcome);
                    // In a server_refresh report the API probe is the only background row. It
                    // marks the source done, and the report is complete only if SealServers
                    // already ran. Startup reports are complete when there are as many results as
                    // plans.
                    if((string)report["kind"]=="server_refresh"){report["_source_done"]=true;report["_complete"]=(bool?)report["_sealed"]==true;}
                    else{report["_complete"]=completed.Count==((JArray)report["_plans"]).Count;}
                    FileLogger.Log("Probe","report="+id+" node="+(string)outcome["addr"]+":"+(string)outcome["port"]+" status="+status+" elapsed_ms="+watch.Elapsed.TotalMilliseconds.ToString("F1",CultureInfo.InvariantCulture));
                    Persist();
                    // Expand only once. Do not wait for concurrent results.
                    if((string)report["kind"]=="api_startup"&&(reply.Usable||((JArray)report["_plans"]).OfType<JObject>().All(p=>!Requests.ContainsKey(id+(string)p["key"])||completed.OfType<JObject>().Any(r=>(string)r["key"]==(string)p["key"]))))
                    {
                        // Schedule returns existing tasks, so only plans not yet started are
                        // launched. For example, with plans A, B and C, if A fails and is the only
                        // one started, every started plan has a result, so B and C start now.
                        foreach(var next in ((JArray)report["_plans"]).OfType<JObject>()){Schedule(id,next);}
                    }
                }
            }
            // Called after Gate is released, because Flush takes the lock itself.
            Flush(); return reply;
        }

        /// <summary>
        /// Returns the new report id. Each target's fields are kept, while key, target_type and
        /// method are overwritten.
        /// </summary>
        internal static string BeginServers(JArray targets)
        {
            lock(Gate)
            {
                string id=Guid.NewGuid().ToString();
                var report=Metadata();
                var planned=new JArray();
                foreach(var target in targets.OfType<JObject>())
                {
                    // Bind the server list at click time. Targets are exact endpoints.
                    var plan=(JObject)target.DeepClone();
                    plan["key"]=Guid.NewGuid().ToString(); plan["target_type"]="vpn_access"; plan["method"]="tcp_tls"; planned.Add(plan);
                }
                // The source counts as done unless an API probe is added below.
                report["report_id"]=id; report["kind"]="server_refresh"; report["started_at"]=Now(); report["results"]=new JArray(); report["_plans"]=planned; report["_source_done"]=true;
                Uri apiUri;
                if(Uri.TryCreate(Global.APP_API_URL,UriKind.Absolute,out apiUri))
                {
                    // Also identify the API node used for account identity and service management.
                    var apiPlan=new JObject{{"key",Guid.NewGuid().ToString()},{"target_type","api"},{"addr",apiUri.Host},{"port",apiUri.Port},{"sni",apiUri.Scheme=="https"?apiUri.Host:""},{"method","http_api"},{"base",Global.APP_API_URL}};
                    // The report is stored before Schedule so MeasureAPI can find it. It then
                    // completes only after both the API row arrives and SealServers runs.
                    planned.Add(apiPlan); report["_source_done"]=false; Reports[id]=report; Schedule(id,apiPlan);
                }
                else{Reports[id]=report;}
                Persist(); return id;
            }
        }
        /// <summary>
        /// Returns the plan key to pass to RecordTLS, or null for an unknown report.
        /// </summary>
        internal static string BeginTLS(string id,string serverId,string addr,int port,string sni,int attempt)
        {
            lock(Gate)
            {
                var report=Reports[id] as JObject; if(report==null){return null;}
                var planned=(JArray)report["_plans"];
                // Distinct per-attempt ID marks each synchronous TLS request.
                var plan=planned.OfType<JObject>().FirstOrDefault(p=>(string)p["target_type"]=="vpn_access"&&(string)p["server_id"]==serverId&&((int?)p["attempt"]??1)==attempt);
                if(plan==null)
                {
                    plan=new JObject{{"key",Guid.NewGuid().ToString()},{"target_type","vpn_access"},{"server_id",serverId},{"addr",addr},{"port",port},{"sni",sni},{"method","tcp_tls"},{"attempt",attempt}};
                    planned.Add(plan);
                }
                Persist(); return (string)plan["key"];
            }
        }
        /// <summary>
        /// Unknown reports or keys are ignored. Each call appends a row, and completion is left to
        /// SealServers.
        /// </summary>
        internal static void RecordTLS(string id,string key,bool ok,double elapsed,double? tcp,double? tls,string status,string error)
        {
            lock(Gate)
            {
                var report=Reports[id] as JObject; if(report==null){return;}
                var plan=((JArray)report["_plans"]).OfType<JObject>().FirstOrDefault(p=>(string)p["key"]==key);
                if(plan==null){return;}
                var outcome=(JObject)plan.DeepClone();
                // Missing TCP or TLS timings are stored as JSON null.
                outcome["status"]=status;outcome["elapsed_ms"]=elapsed;outcome["tcp_ms"]=tcp.HasValue?new JValue(tcp.Value):JValue.CreateNull();outcome["tls_ms"]=tls.HasValue?new JValue(tls.Value):JValue.CreateNull();outcome["error_code"]=error;
                ((JArray)report["results"]).Add(outcome);
                Persist();
                FileLogger.Log("Probe","report="+id+" server="+(string)outcome["server_id"]+" target="+(string)outcome["addr"]+":"+(string)outcome["port"]+" status="+status+" elapsed_ms="+elapsed.ToString("F1",CultureInfo.InvariantCulture));
            }
        }
        internal static void SealServers(string id)
        {
            lock(Gate)
            {
                var report=Reports[id] as JObject;
                if(report==null){return;}
                report["_sealed"]=true;
                // BeginTLS may legitimately create no probe rows.
                report["_complete"]=(bool?)report["_source_done"]==true;
                Persist();
            }
            Flush();
        }

        static JObject Wire(JObject report)
        {
            // Underscore fields stay local. Clone before transmission.
            var wire=(JObject)report.DeepClone();
            // ToList materialises the names before removal, so the property collection is not
            // changed while it is enumerated.
            foreach(var item in wire.Properties().Where(p=>p.Name.StartsWith("_",StringComparison.Ordinal)).ToList())
            {item.Remove();}
            return wire;
        }
        /// <summary>
        /// Adds placeholder rows for plans without results. They are "pending" for server batches
        /// or started plans, else "not_started". It also records whether the batch is complete.
        /// </summary>
        static JObject DiagnosticWire(JObject report)
        {
            var wire=Wire(report);
            var results=(JArray)wire["results"];
            foreach(var plan in (report["_plans"] as JArray??new JArray()).OfType<JObject>())
            {
                if(!results.OfType<JObject>().Any(r=>(string)r["key"]==(string)plan["key"]))
                {
                    var row=(JObject)plan.DeepClone();
                    row.Remove("base");
                    row["status"]=(string)report["kind"]=="server_refresh"||Requests.ContainsKey((string)report["report_id"]+(string)plan["key"])?"pending":"not_started";
                    row["elapsed_ms"]=null;
                    results.Add(row);
                }
            }
            ((JObject)wire["context"])["batch_state"]=(bool?)report["_complete"]==true?"complete":"in_progress";
            return wire;
        }
        internal static JArray Snapshot()
        {
            lock(Gate)
            {
                // The newest four reports by start time, each rendered for diagnostics.
                return new JArray(Reports.Properties().OrderByDescending(p=>(string)p.Value["started_at"]).Take(4).Select(p=>(JToken)DiagnosticWire((JObject)p.Value)));
            }
        }
        internal static string Summary()
        {
            // Output is capped at 9000 UTF-8 bytes, with each line counted plus two for CRLF.
            var lines = new List<string>();
            int bytes = 0;
            foreach(var report in Snapshot())
            {
                var header = "Probe report: " + (string)report["report_id"] + " " + (string)report["kind"] + " " + (string)report["started_at"];
                int headerBytes = System.Text.Encoding.UTF8.GetByteCount(header) + 2;
                // If a header does not fit, output stops before that report.
                if(bytes + headerBytes > 9000){break;}
                lines.Add(header); bytes += headerBytes;
                // Keep the account identifiers with every truncated report.
                var identity="User ID="+(string)report["userid"]+" UUID="+(string)report["user_uuid"]+" Device="+(string)report["device_id"]+" IMEI="+(string)report["imei"]+" Version="+(string)report["ver"]+" ("+(string)report["ser"]+")";
                int identityBytes=System.Text.Encoding.UTF8.GetByteCount(identity)+2;
                // An identity line that does not fit is skipped, but rows may still follow.
                if(bytes+identityBytes<=9000){lines.Add(identity);bytes+=identityBytes;}
                foreach(var row in (JArray)report["results"])
                {
                    string source="unavailable";
                    // The observation is read as dot-separated segments. The first segment is
                    // base64url-decoded after padding, parsed as JSON, and its "ip" is used. For
                    // example, a length of 10 pads to 12 with two '='. Any failure leaves
                    // "unavailable".
                    try{var body=((string)row["observation"]??"").Split('.')[0].Replace('-','+').Replace('_','/');body=body.PadRight((body.Length+3)/4*4,'=');source=(string)JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body)))["ip"]??source;}catch{}
                    // Rows that are interrupted, pending or not started have a null elapsed time
                    // and show "n/a".
                    var elapsed = row["elapsed_ms"]==null || row["elapsed_ms"].Type == JTokenType.Null ? "n/a" : ((double)row["elapsed_ms"]).ToString("F1", CultureInfo.InvariantCulture);
                    var line = (string)row["addr"] + ":" + (string)row["port"] + " id=" + (string)row["server_id"] + " " + (string)row["method"] + " " + (string)row["status"] + " ms=" + elapsed + " http=" + (string)row["http_status"] + " error=" + (string)row["error_code"] + " source_ip=" + source;
                    int rowBytes = System.Text.Encoding.UTF8.GetByteCount(line) + 2;
                    // The first row that would pass the limit ends the output with a marker line,
                    // which is not counted.
                    if(bytes + rowBytes > 9000){return string.Join("\r\n", lines) + "\r\n[Further results omitted; full diagnostics attached to ticket]";}
                    lines.Add(line); bytes += rowBytes;
                }
            }
            return string.Join("\r\n", lines);
        }

        static void Persist()
        {
            try
            {
                string cutoff = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                // This keeps the newest 20 reports and drops any started more than 30 days ago.
                // Ordinal comparison works because timestamps are fixed-width UTC text. A pruned
                // report may still be uploading, so Flush checks that it still exists.
                // The active startup report is kept too, because RequestAPI still reads it.
                foreach(var stale in Reports.Properties().Where(p=>p.Name!=Active).OrderByDescending(p=>(string)p.Value["started_at"]).Select((p,i)=>new{p,i}).Where(v=>v.i>=20||string.CompareOrdinal((string)v.p.Value["started_at"],cutoff)<0).ToList()){stale.p.Remove();}
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                string temporary=StorePath+".tmp";
                // Writing to a temporary file first and then replacing the store means a failed
                // write leaves the previous file intact.
                File.WriteAllText(temporary,Reports.ToString(Formatting.None));
                if(File.Exists(StorePath)){File.Replace(temporary,StorePath,null);}
                else{File.Move(temporary,StorePath);}
            }
            catch(Exception ex){FileLogger.Log("Probe","Outbox save failed: "+ex.GetType().Name);}
        }

        /// <summary>
        /// Uploads one complete report that is neither sent nor rejected, then calls itself again
        /// for the next. Exceptions inside the try are swallowed, so failures become retries.
        /// </summary>
        internal static async void Flush()
        {
            string id; JObject payload;
            lock(Gate)
            {
                if(Uploading){return;}
                var complete=Reports.Properties().FirstOrDefault(p=>(bool?)p.Value["_complete"]==true&&(bool?)p.Value["_sent"]!=true&&p.Value["_rejected"]==null);
                if(complete==null){return;}
                // The payload is built from a clone taken under the lock, so later changes do not
                // affect the upload.
                id=complete.Name; payload=Wire((JObject)complete.Value); Uploading=true;
            }
            bool accepted=false; int rejected=0;
            try
            {
                using(var request=new HttpRequestMessage(HttpMethod.Post,"https://probes.example/api/server_test.ashx"))
                {
                    request.Content=new StringContent(payload.ToString(Formatting.None),System.Text.Encoding.UTF8,"application/json");
                    request.Headers.Add("X-Zalrilio-Probe-Schema","2");
                    using(var response=await Transport.SendAsync(request).ConfigureAwait(false))
                    {
                        // These statuses mark the report as permanently rejected, so it is not
                        // picked again. Other failures leave it eligible.
                        if(new[]{400,409,413,415,422}.Contains((int)response.StatusCode)){rejected=(int)response.StatusCode;}
                        var reply=JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        // Accepted only if the server echoes the same report id and stored exactly
                        // as many results as were sent.
                        accepted=response.IsSuccessStatusCode&&(bool?)reply["accepted"]==true&&(string)reply["report_id"]==id&&(int?)reply["stored_results"]==((JArray)payload["results"]).Count;
                    }
                }
            }catch{}
            lock(Gate)
            {
                Uploading=false;
                // The report may have been pruned by Persist while the upload ran.
                if(Reports[id]!=null)
                {
                    if(accepted){Reports[id]["_sent"]=true;}
                    if(rejected!=0){Reports[id]["_rejected"]=rejected;}
                    if(accepted||rejected!=0){Persist();}
                }
            }
            // After an acceptance or rejection the next report is tried at once. Otherwise the
            // same report is retried after 60 seconds.
            if(accepted||rejected!=0)
            {
                Flush();
            }
            else
            {
                await System.Threading.Tasks.Task.Delay(60000).ConfigureAwait(false);
                Flush();
            }
        }
    }
}

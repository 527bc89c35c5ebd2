/*
 * Runs one account's invite tab and shares its results with the rest of the app.
 * NativeInviteSession keeps a private copy of the credential and uses the client to load the
 * invite summary, history pages and QR image. It also runs code changes that are journaled through
 * the store. The usual call order is Activate, then AuthenticateAsync, which calls RefreshAsync
 * and through it InitializeAsync; history, QR and ChangeAsync need a confirmed summary first.
 * NativeInvitePublicCache copies a summary into the Global share fields.
 * NativeInviteEntryAuthentication captures a proof at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
namespace Renmenia.Globals.NativeInvite
{
 /// <summary>
 /// All mutable state is read and written under sync. Each async operation records generation as
 /// its ticket, and most also record revision, before awaiting. Results are dropped once Live fails
 /// or revision has moved, so work started before a Deactivate or a newer refresh cannot overwrite
 /// newer state.
 /// </summary>
 internal sealed class NativeInviteSession : IDisposable
 {
  /// <summary>
  /// The current callback is the identity check that every Live call consults; when it turns false,
  /// all pending results are discarded.
  /// </summary>
  private readonly NativeInviteClient client; private readonly IInvitePendingStore store; private readonly Func<bool>current;
  internal InviteSummary Summary { get; private set; } internal InviteRecord[] History { get; private set; } = new InviteRecord[0];
  /// <summary>
  /// History and QR errors go to their own fields, so a failed page or image load leaves the main
  /// Failure code untouched.
  /// </summary>
  internal byte[] Qr { get; private set; } internal string Failure { get; private set; } internal string HistoryFailure { get; private set; } internal string QrFailure { get; private set; }
  internal string Cursor { get; private set; }
  internal bool HistoryStarted { get; private set; }
  /// <summary>
  /// Capped means 100 rows or 5 pages are loaded while the server still offers a cursor. For
  /// example, five pages of 20 rows give 100 rows with Cursor set, so the session stops. With a
  /// null Cursor it is not capped, because there is nothing more to fetch.
  /// </summary>
  internal bool HistoryCapped=>(History.Length >= 100 || pages >= 5)&&Cursor != null;
  internal bool HistoryRefreshRequired { get; private set; }
  internal bool SummaryConfirmed { get; private set; }
  internal bool SummaryLoading { get { lock (sync) return summaryBusy; } } internal bool HistoryLoading { get { lock (sync) return historyBusy; } }
  internal bool NeedsAuthentication { get { lock (sync) return credential == null; } }
  internal bool Busy { get { lock (sync) return summaryBusy || mutationBusy; } } internal bool Mutating { get { lock (sync) return mutationBusy; } }
  /// <summary>
  /// Pending stays null until InitializeAsync has loaded the journal. RetryAt is in Unix
  /// milliseconds and is compared against DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().
  /// </summary>
  internal InviteOperation Pending { get { lock (sync) return journal == null ? null : journal.Pending; } } internal bool Configured => client.Configured; internal long RetryAt => client.RetryAt;
  /// <summary>
  /// retireSharing receives the new summary, or null when an interrupted retirement is replayed.
  /// prepareSharing yields a lease that is held while a new code change is sent.
  /// </summary>
  private readonly object sync = new object(); private readonly Func<InviteSummary,Task> retireSharing; private readonly Func<Task<IDisposable>> prepareSharing;
  /// <summary>
  /// Deactivate bumps generation to invalidate all in-flight work. Revision is also bumped by every
  /// refresh and mutation, so older results of the same tab are dropped too. pages and cursors
  /// track history paging and detect cursor loops.
  /// </summary>
  private CancellationTokenSource tab; private HashSet<string>cursors = new HashSet<string>(); private int generation, revision, pages; private char[] credential;
  private readonly string account; private InviteJournal journal; private bool disposed, summaryBusy, mutationBusy, historyBusy, qrBusy;
  internal NativeInviteSession(string account,NativeInviteClient client,IInvitePendingStore store,Func<bool>current,Func<InviteSummary,Task>retireSharing,Func<Task<IDisposable>>prepareSharing){this.account=account;this.client=client;this.store=store;this.current=current;this.retireSharing=retireSharing;this.prepareSharing=prepareSharing;}
  /// <summary>
  /// A ticket is live only while the session is not disposed, a tab is active, no Deactivate has
  /// happened since the ticket was taken, and the identity is still current.
  /// </summary>
  private bool Live(int ticket)=> !disposed && tab != null && ticket == generation && current();
  private void ClearCredential(){if(credential!=null)Array.Clear(credential,0,credential.Length);credential=null;}
  /// <summary>
  /// Only cached read results are reset here; the credential, Failure and the journal are kept.
  /// </summary>
  private void ClearReadState(){SummaryConfirmed=false;Summary=null;History=new InviteRecord[0];HistoryStarted=false;Cursor=null;pages=0;cursors.Clear();Qr=null;HistoryFailure=QrFailure=null;historyBusy=qrBusy=false;}
  /// <summary>
  /// Calls Deactivate first so that work from any previous tab is cancelled. Failure is preset to
  /// "unavailable" when the client is unconfigured, or to "reauthentication_required" when no
  /// credential is held yet.
  /// </summary>
  internal void Activate(){Deactivate();lock(sync){if(!disposed&&current()){tab=new CancellationTokenSource();Failure=!Configured?"unavailable":credential==null?"reauthentication_required":null;}}}
  /// <summary>
  /// The credential and read state are wiped only on request or when the identity changed, so
  /// re-activating for the same account keeps its data. The token is cancelled outside the lock.
  /// </summary>
  internal void Deactivate(bool clearProof=false){CancellationTokenSource old;lock(sync){generation++;revision++;old=tab;tab=null;if(clearProof||!current()){ClearCredential();ClearReadState();}SummaryConfirmed=false;summaryBusy=mutationBusy=historyBusy=qrBusy=false;}if(old!=null){old.Cancel();old.Dispose();}}
  /// <summary>
  /// Ignored unless a tab is active. A proof that differs from the stored one wipes the old read
  /// state, and a clone is stored so the caller keeps its own array. A cached summary is then
  /// tried.
  /// </summary>
  internal void PrepareAuthentication(char[] proof){lock(sync){if(tab==null||disposed||!current())return;if(credential==null||!credential.SequenceEqual(proof)){ClearReadState();ClearCredential();credential=(char[])proof.Clone();}RestoreSummary();}}
  internal async Task AuthenticateAsync(char[] proof){PrepareAuthentication(proof);await RefreshAsync().ConfigureAwait(false);}
  /// <summary>
  /// Stale errors are ignored. When a journal exists and the client's cooldown lies in the future,
  /// the cooldown is persisted; a failed write turns the error into storage_error. A 401 drops the
  /// cached summary, credential and read state. A 403 on the summary drops the cache and read state
  /// but keeps the credential.
  /// </summary>
  private void Failed(InviteFailure error,int ticket,string area,int?version=null){lock(sync){if(!Live(ticket)||(version.HasValue&&version.Value!=revision))return;if(journal!=null&&client.RetryAt>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()){try{journal=store.Write(journal.Pending,journal.RetireSharing,journal.Version,client.RetryAt);}catch{error=new InviteFailure("storage_error",0);}}if(error.Status==401){(store as IInviteSummaryCache)?.RemoveSummary(credential,client.CacheLanguage);ClearCredential();ClearReadState();Failure="reauthentication_required";return;}if(area=="summary"&&error.Status==403){(store as IInviteSummaryCache)?.RemoveSummary(credential,client.CacheLanguage);ClearReadState();}if(area=="history"){HistoryFailure=error.Code;return;}if(area=="qr"){QrFailure=error.Code;return;}Failure=error.Code;}}
  /// <summary>
  /// Maps any exception to an InviteFailure. SharingFailure "auth_required" becomes
  /// reauthentication_required with status 401, and InviteFailure passes through. The two listed
  /// sharing codes keep their code with status 0. Everything else becomes invalid_response, so raw
  /// exception text never reaches Failure.
  /// </summary>
  private static InviteFailure Safe(Exception e){SharingFailure f=e as SharingFailure;if(f!=null&&f.Code=="auth_required")return new InviteFailure("reauthentication_required",401);return e as InviteFailure??new InviteFailure(f!=null&&new[]{"resolve_account_operation_first","storage_error"}.Contains(f.Code)?f.Code:"invalid_response",0);}
  /// <summary>
  /// Loads the journal and restores the client cooldown. If the saved journal shows an interrupted
  /// retirement, retireSharing(null) is rerun and the flag is then cleared, keeping the same
  /// pending operation. Returns false when the session is stale, a mutation is running, or an error
  /// occurs; errors are reported under the summary area.
  /// </summary>
  internal async Task<bool> InitializeAsync(){int ticket;int version;lock(sync){ticket=generation;version=revision;if(!Live(ticket)||mutationBusy)return false;}try{InviteJournal saved=store.Read();lock(sync){if(!Live(ticket)||version!=revision||mutationBusy)return false;journal=saved;client.RestoreCooldown(saved.RetryAt);}if(saved.RetireSharing){await retireSharing(null).ConfigureAwait(false);lock(sync)if(Live(ticket)&&version==revision)journal=store.Write(saved.Pending,false,saved.Version,0);}lock(sync)return Live(ticket);}catch(Exception e){Failed(Safe(e),ticket,"summary",version);return false;}}
  /// <summary>
  /// Bumping revision discards any older refresh, history or QR result. knownCode comes from the
  /// current or cached summary so that a changed code can be detected. The proof is cloned so the
  /// credential can change mid-request; the clone is wiped in finally.
  /// </summary>
  internal async Task RefreshAsync(){int ticket,version;char[] proof;CancellationToken cancellation;string knownCode;lock(sync){ticket=generation;if(!Live(ticket)||summaryBusy||mutationBusy)return;RestoreSummary();knownCode=Summary==null?null:Summary.Code;SummaryConfirmed=false;historyBusy=qrBusy=false;version=++revision;if(credential==null){Failure=Configured?"reauthentication_required":"unavailable";return;}summaryBusy=true;Failure=null;proof=(char[])credential.Clone();cancellation=tab.Token;}
   // A mismatch occurs when the server code differs from the pending operation's expected code or
   // from the known code. The journal sets the retirement flag before retireSharing runs and
   // clears it afterwards, so a crash in between is replayed by InitializeAsync. Read state is
   // cleared only when the summary JSON changed, and the next history load restarts at page one.
   try{if(!await InitializeAsync().ConfigureAwait(false))return;lock(sync)if(!Live(ticket)||journal==null)return;JObject s=await client.SendAsync("summary",proof,new Dictionary<string,string>(),cancellation).ConfigureAwait(false);InviteSummary summary=InviteSummary.Parse(s,account);bool mismatch;lock(sync){if(!Live(ticket)||version!=revision)return;mismatch=journal.Pending!=null&&summary.Code!=journal.Pending.ExpectedCode||knownCode!=null&&knownCode!=summary.Code;if(mismatch)journal=store.Write(journal.Pending,true,journal.Version,0);}if(mismatch){await retireSharing(summary).ConfigureAwait(false);lock(sync)if(Live(ticket)&&version==revision)journal=store.Write(journal.Pending,false,journal.Version,0);}lock(sync)if(Live(ticket)&&version==revision){if(Summary==null||!JToken.DeepEquals(Summary.Json(),summary.Json()))ClearReadState();Summary=summary;SummaryConfirmed=true;HistoryRefreshRequired=true;(store as IInviteSummaryCache)?.SaveSummary(summary,credential,client.CacheLanguage);}}catch(Exception e){Failed(Safe(e),ticket,"summary",version);}finally{Array.Clear(proof,0,proof.Length);lock(sync){if(Live(ticket))summaryBusy=false;}}}
  /// <summary>
  /// Requests 20 rows, starting from a null cursor when a refresh is required. A page is rejected
  /// if its cursor repeats the request cursor or an earlier one, if ids repeat within the page, or
  /// if a continuation overlaps ids already loaded. The merged list is cut to 100 rows.
  /// </summary>
  internal async Task LoadHistoryAsync(){int ticket,version;char[] proof;string cursor;CancellationToken cancellation;lock(sync){ticket=generation;version=revision;if(!Live(ticket)||Summary==null||!SummaryConfirmed||credential==null||historyBusy||HistoryCapped&&!HistoryRefreshRequired||HistoryStarted&&Cursor==null&&!HistoryRefreshRequired)return;historyBusy=true;HistoryFailure=null;cursor=HistoryRefreshRequired?null:Cursor;proof=(char[])credential.Clone();cancellation=tab.Token;}try{Dictionary<string,string>query=new Dictionary<string,string>{["limit"]="20"};if(cursor!=null)query["cursor"]=cursor;InviteHistory h=InviteHistory.Parse(await client.SendAsync("history",proof,query,cancellation).ConfigureAwait(false));lock(sync){if(!Live(ticket)||version!=revision||Summary==null)return;if(h.Cursor!=null&&(h.Cursor==cursor||(cursor!=null&&cursors.Contains(h.Cursor)))||h.Rows.Select(r=>r.Id).Distinct().Count()!=h.Rows.Count||(cursor!=null&&h.Rows.Any(r=>History.Any(p=>p.Id==r.Id))))throw InviteJson.Invalid();if(cursor==null){cursors.Clear();pages=0;}if(h.Cursor!=null)cursors.Add(h.Cursor);History=(cursor==null?h.Rows:History.Concat(h.Rows)).Take(100).ToArray();HistoryRefreshRequired=false;Cursor=h.Cursor;HistoryStarted=true;pages++;}}catch(Exception e){Failed(Safe(e),ticket,"history",version);}finally{Array.Clear(proof,0,proof.Length);lock(sync)if(Live(ticket)&&version==revision)historyBusy=false;}}
  /// <summary>
  /// The code is sent as expected_code and also passed to InviteJson.Png. The image is kept only if
  /// the summary code has not changed since the request. A code_conflict failure triggers a full
  /// refresh once qrBusy is cleared.
  /// </summary>
  internal async Task LoadQrAsync(){int ticket,version;char[] proof;string code;CancellationToken cancellation;lock(sync){ticket=generation;version=revision;if(!Live(ticket)||Summary==null||!SummaryConfirmed||credential==null||qrBusy)return;qrBusy=true;QrFailure=null;Qr=null;code=Summary.Code;proof=(char[])credential.Clone();cancellation=tab.Token;}bool conflict=false;try{byte[]bytes=InviteJson.Png(await client.SendAsync("qr",proof,new Dictionary<string,string>{["expected_code"]=code},cancellation).ConfigureAwait(false),code);lock(sync)if(Live(ticket)&&version==revision&&Summary!=null&&Summary.Code==code)Qr=bytes;}catch(Exception e){InviteFailure f=Safe(e);Failed(f,ticket,"qr",version);conflict=f.Code=="code_conflict";}finally{Array.Clear(proof,0,proof.Length);lock(sync)if(Live(ticket)&&version==revision)qrBusy=false;}lock(sync)if(!Live(ticket)||version!=revision)return;if(conflict)await RefreshAsync().ConfigureAwait(false);}
  /// <summary>
  /// When resolve is set, the journal's pending operation is replayed, and cancelPending requires
  /// resolve. A new change needs a confirmed summary that can still change, a code that differs
  /// ignoring case, no pending operation and an elapsed cooldown. The operation is journaled before
  /// sending, so an interrupted request can be resolved with the same request_id. The outcome must
  /// agree with requires_reauthentication and with the returned code. An outcome that is not
  /// applied clears the pending operation and fetches the summary again. The lease is disposed
  /// before retireSharing runs.
  /// </summary>
  internal async Task ChangeAsync(string newCode,bool resolve,bool cancelPending=false,InviteSummary confirmed=null,InviteOperation confirmedOperation=null){IDisposable lease=null;int ticket;char[] proof;CancellationToken cancellation;InviteOperation operation;lock(sync){ticket=generation;if(!Configured){Failure="unavailable";return;}if(cancelPending&&!resolve){Failure="invalid_request";return;}if(!Live(ticket)||credential==null||Busy||journal==null||(!resolve&&(Summary==null||!SummaryConfirmed)))return;if(confirmed!=null&&confirmed!=Summary){Failure="code_conflict";return;}if(resolve){if(journal.Pending==null)return;operation=journal.Pending;if(confirmedOperation!=null&&(operation.RequestId!=confirmedOperation.RequestId||operation.ExpectedCode!=confirmedOperation.ExpectedCode||operation.NewCode!=confirmedOperation.NewCode)){Failure="code_conflict";return;}}else{if(journal.Pending!=null){Failure="pending";return;}if(!Summary.CanChange||Summary.Changed){Failure="code_change_used";return;}if(string.Equals(Summary.Code,newCode,StringComparison.OrdinalIgnoreCase)){Failure="same_code";return;}operation=new InviteOperation(Summary.Code,newCode,Guid.NewGuid().ToString("D"));}if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()<RetryAt){Failure="rate_limited";return;}mutationBusy=true;revision++;ClearReadState();Failure=null;proof=(char[])credential.Clone();cancellation=tab.Token;}try{if(!cancelPending)lease=await prepareSharing().ConfigureAwait(false);lock(sync){if(!Live(ticket))return;journal=store.Write(operation,false,journal.Version,0);}cancellation.ThrowIfCancellationRequested();Dictionary<string,string>p=new Dictionary<string,string>{["expected_code"]=operation.ExpectedCode,["new_code"]=operation.NewCode,["request_id"]=operation.RequestId};JObject b=await client.SendAsync(cancelPending?"cancel_code":"update_code",proof,p,cancellation).ConfigureAwait(false);InviteSummary summary=InviteSummary.Parse(b,account);InviteJson.Flag(b,"replayed");string outcome=InviteJson.Text(b,"mutation_state",16,false);bool applied=outcome=="applied";bool reauth=InviteJson.Flag(b,"requires_reauthentication");if(!new[]{"applied","cancelled","rejected"}.Contains(outcome)||reauth!=applied||(applied&&(summary.Code!=operation.NewCode||!summary.Changed||summary.CanChange))||(!applied&&string.Equals(summary.Code,operation.NewCode,StringComparison.OrdinalIgnoreCase)))throw InviteJson.Invalid();if(b["failure_code"]!=null){if(outcome!="rejected"||!Regex.IsMatch(InviteJson.Text(b,"failure_code",64,false),"\\A[a-z][a-z0-9_]{0,63}\\z"))throw InviteJson.Invalid();}if(!applied){lock(sync){if(!Live(ticket))return;journal=store.Write(null,false,journal.Version,0);}JObject s=await client.SendAsync("summary",proof,new Dictionary<string,string>(),cancellation).ConfigureAwait(false);summary=InviteSummary.Parse(s,account);}bool sharingChanged=applied||summary.Code!=operation.ExpectedCode;lock(sync){if(!Live(ticket))return;journal=store.Write(null,sharingChanged,journal.Version,0);}lease?.Dispose();lease=null;if(sharingChanged)await retireSharing(summary).ConfigureAwait(false);lock(sync){if(!Live(ticket))return;journal=store.Write(null,false,journal.Version,0);Summary=summary;SummaryConfirmed=true;(store as IInviteSummaryCache)?.SaveSummary(summary,credential,client.CacheLanguage);Failure=applied?"changed_reauthenticate":outcome=="cancelled"?"operation_cancelled":"operation_rejected";}}catch(Exception e){Failed(Safe(e),ticket,"summary");}finally{lease?.Dispose();Array.Clear(proof,0,proof.Length);lock(sync){if(Live(ticket))mutationBusy=false;}}}
  /// <summary>
  /// Uses the cache only when no operation is pending, reading the journal from the store if it is
  /// not yet loaded. Any error is ignored and leaves Summary null.
  /// </summary>
  private void RestoreSummary(){if(Summary==null&&credential!=null&&current())try{if((journal??store.Read()).Pending==null)Summary=(store as IInviteSummaryCache)?.ReadSummary(credential,client.CacheLanguage);}catch{}}
  /// <summary>
  /// Uses reference equality, so a summary that was replaced after the caller read it returns
  /// false.
  /// </summary>
  internal bool CanCopy(InviteSummary expected){lock(sync)return Live(generation)&&credential!=null&&!mutationBusy&&Summary!=null&&Summary==expected;}
  /// <summary>
  /// Deactivates with the credential wiped, then marks the session disposed so that Live stays
  /// false, and finally disposes the client.
  /// </summary>
  public void Dispose(){Deactivate(true);lock(sync)disposed=true;client.Dispose();}
 }
 /// <summary>
 /// Holds one account's share values. They are treated as authoritative only while that account is
 /// logged in and its identity callback still returns true.
 /// </summary>
 internal static class NativeInvitePublicCache
 {
  private static readonly object Sync = new object();
  private static string account;
  private static string code;
  private static string url;
  private static string message;
  private static Func<bool> current;
  private static bool authoritative;

  internal static void Publish(InviteSummary summary, Func<bool> identityCurrent)
  {
   lock (Sync)
   {
    // Ignores a null summary, a summary for an account other than Global.LoggedUserId, or an
    // identity that is no longer current.
    if (summary == null || summary.AccountId != Global.LoggedUserId || !identityCurrent())
    {
     return;
    }
    account = summary.AccountId;
    current = identityCurrent;
    code = summary.Code;
    url = summary.Url;
    message = summary.ShareText;
    authoritative = true;
    Project();
   }
  }

  internal static void Invalidate(string accountId, Func<bool> identityCurrent)
  {
   lock (Sync)
   {
    if (accountId != Global.LoggedUserId || !identityCurrent())
    {
     return;
    }
    account = accountId;
    current = identityCurrent;
    // Stores empty strings rather than null and stays authoritative, so Read keeps projecting
    // blanks for this account.
    url = code = message = "";
    authoritative = true;
    Project();
   }
  }

  /// <summary>
  /// SHARE_TEXT and SHARE_RAW both receive the message, and SHARE_DESC and SHARE_TITLE are always
  /// blanked.
  /// </summary>
  private static void Project()
  {
   Global.SHARE_URL = url;
   string text = message;
   Global.SHARE_TEXT = text;
   Global.SHARE_RAW = text;
   Global.SHARE_DESC = Global.SHARE_TITLE = "";
  }

  internal static void Read(out string publicCode, out string shareUrl, out string shareText)
  {
   lock (Sync)
   {
    // Re-projecting here restores the Global fields if something else overwrote them after
    // Publish.
    if (authoritative && account == Global.LoggedUserId && current != null && current())
    {
     Project();
     publicCode = code;
     shareUrl = url;
     shareText = message;
     return;
    }
    // The Global fields are cleared only while SHARE_URL still holds the value this cache wrote,
    // so values set elsewhere survive.
    if (authoritative && Global.SHARE_URL == url)
    {
     Global.SHARE_URL = Global.SHARE_TEXT = Global.SHARE_RAW = Global.SHARE_DESC = Global.SHARE_TITLE = "";
    }
    authoritative = false;
    current = null;
    message = url = code = account = null;
    publicCode = "";
    shareUrl = Global.SHARE_URL;
    // Prefers SHARE_TEXT, then SHARE_RAW, and falls back to SHARE_URL when both are blank or
    // whitespace.
    shareText = string.IsNullOrWhiteSpace(Global.SHARE_TEXT)?
     (string.IsNullOrWhiteSpace(Global.SHARE_RAW)?
      Global.SHARE_URL:Global.SHARE_RAW):Global.SHARE_TEXT;
   }
  }
 }

 internal sealed class NativeInviteEntryAuthentication
 {
  private int attempted;
  /// <summary>
  /// Interlocked.Exchange lets captureCurrent run at most once per instance, even across threads.
  /// Later calls, and calls made while disabled, return null.
  /// </summary>
  internal char[] Take(bool enabled, Func<char[]> captureCurrent) => !enabled || Interlocked.Exchange(ref attempted, 1) != 0 ? null : captureCurrent();
  internal static char[] Capture(string account, Func<bool> current)
  {
   // Returns null unless the identity is current, the logged user matches, LoginStatus is 201 or
   // 204, and a non-guest has usable names. An enrolled session yields the fixed "device-auth-v2"
   // characters only for a matching non-guest with credentials. Otherwise the password is used,
   // rejecting listed values, and the identity is checked again before the copy is returned to the
   // caller.
   if(!current()||Global.LoggedUserId!=account||(Global.LoginStatus!=201&&Global.LoginStatus!=204)||(!Global.AuthenticatedGuest&&(string.IsNullOrWhiteSpace(Global.LoggedInUser)||string.IsNullOrWhiteSpace(Global.LoggedShowInUser)||Global.LoggedInUser==Global.IMEI||Global.LoggedShowInUser=="imei")))return null;try{ClientV2State session=ClientV2Session.Shared.State;if(session.Enrolled)return!Global.AuthenticatedGuest&&session.HasCredentials&&session.UserId==account?"device-auth-v2".ToCharArray():null;}catch{return null;}string value=Global.Password;if(string.IsNullOrEmpty(value)||value.Length>4096||value==account||value==Global.IMEI||new[]{"temp","imei","google","google_login","google_password"}.Contains(value,StringComparer.OrdinalIgnoreCase))return null;char[]copy=value.ToCharArray();if (current()&&Global.LoggedUserId==account)return copy; Array.Clear(copy,0,copy.Length);return null;}
 }
 /// <summary>
 /// The invite tab works only when the login reply's show_invite is "1".
 /// </summary>
 internal static class NativeInviteConfiguration
 {
  /// <summary>
  /// Any other value, including null, reads as disabled.
  /// </summary>
  internal static bool Enabled => Global.ShowInvite == "1";
 }
}

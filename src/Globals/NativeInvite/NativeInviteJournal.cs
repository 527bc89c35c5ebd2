/*
 * Keeps per-account invite state on disk, encrypted through ISharingProtection with entropy
 * derived from the account and principal. The journal holds a version counter, a cooldown
 * timestamp, an optional pending code change and a retire flag. Write is an optimistic update
 * under an exclusive lock file that succeeds only when the caller's expected version matches the
 * stored one. Summary caching uses a separate encrypted file per credential hash and language, and
 * its methods swallow errors, so a broken cache reads as absent.
 */
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Renmenia.Globals.NativeInvite {
    /// <summary>
    /// A fresh instance (version 0, no pending, retry 0) stands for a journal file that does not
    /// exist yet.
    /// </summary>
    internal sealed class InviteJournal {internal long Version;internal long RetryAt;internal InviteOperation Pending;internal bool RetireSharing;}
    internal sealed class NativeInvitePendingStore : IInvitePendingStore,IInviteSummaryCache {
        private readonly string account,principal,path;private readonly byte[] entropy;private readonly ISharingProtection protection;
        /// <summary>
        /// SHA-256 over a label, the account and the principal (null becomes empty) yields the
        /// encryption entropy, and its 64 hex digits name the .bin file, giving each
        /// account/principal pair its own journal.
        /// </summary>
        internal NativeInvitePendingStore(string account,string principal,string directory=null,ISharingProtection protection=null){InviteJson.Id(new JObject{["id"]=account},"id");this.account=account;this.principal=principal??"";this.protection=protection??new SharingDpapi();using(var hash=SHA256.Create())entropy=hash.ComputeHash(Encoding.UTF8.GetBytes("zalrilio.native-invite.v1\n"+account+"\n"+this.principal));path=Path.Combine(directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zalrilio","NativeInvite","v1"),string.Concat(entropy.Select(b=>b.ToString("x2",CultureInfo.InvariantCulture)))+".bin");}
        /// <summary>
        /// The cache path is the journal path plus the language and a hex SHA-256 of the
        /// credential, so different credentials never share a cache file. The UTF-8 copy of the
        /// credential is zeroed after hashing.
        /// </summary>
        private string SummaryPath(char[] proof,string language){if(proof==null||proof.Length==0||!InviteJson.Languages.Contains(language))throw InviteJson.Invalid();var bytes=Encoding.UTF8.GetBytes(proof);byte[] key;try{using(var h=SHA256.Create())key=h.ComputeHash(bytes);}finally{System.Array.Clear(bytes,0,bytes.Length);}return path+".summary.v1."+language+"."+string.Concat(key.Select(b=>b.ToString("x2",CultureInfo.InvariantCulture)));}
        /// <summary>
        /// Returns null when the file is missing or over 128 KiB, the plaintext is over 64 KiB, the
        /// version is not 1, saved_at is non-positive or more than a minute ahead, or the language
        /// differs. It also returns null on any exception.
        /// </summary>
        public InviteSummary ReadSummary(char[] proof,string language){try{string location=SummaryPath(proof,language);if(!File.Exists(location)||new FileInfo(location).Length>131072)return null;byte[] plain=protection.Unprotect(File.ReadAllBytes(location),entropy);try{if(plain.Length>65536)return null;var document=SharingJson.Parse(Encoding.UTF8.GetString(plain));long saved=(long)document["saved_at"];if((int)document["version"]!=1||saved<=0||saved>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+60000)return null;var summary=InviteSummary.Parse((JObject)document["summary"],account);return summary.Language==language?summary:null;}finally{System.Array.Clear(plain,0,plain.Length);}}catch{return null;}}
        /// <summary>
        /// The summary is re-parsed against the account before saving, and nothing is written if
        /// the language differs or the JSON exceeds 64 KiB. A temp file is then replaced or moved
        /// into place so readers never see a partial file.
        /// </summary>
        public void SaveSummary(InviteSummary summary,char[] proof,string language){string temp=null;try{InviteSummary.Parse(summary.Json(),account);if(summary.Language!=language)return;string location=SummaryPath(proof,language);Directory.CreateDirectory(Path.GetDirectoryName(location));temp=location+"."+Guid.NewGuid().ToString("N")+".tmp";var document=new JObject{["version"]=1,["saved_at"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),["summary"]=summary.Json()};byte[] bytes=Encoding.UTF8.GetBytes(document.ToString(Newtonsoft.Json.Formatting.None));byte[] encrypted;try{if(bytes.Length>65536)return;encrypted=protection.Protect(bytes,entropy);}finally{System.Array.Clear(bytes,0,bytes.Length);}File.WriteAllBytes(temp,encrypted);if(File.Exists(location))File.Replace(temp,location,null);else File.Move(temp,location);}catch{}finally{if(temp!=null)try{File.Delete(temp);}catch{}}}
        public void RemoveSummary(char[] proof,string language){try{File.Delete(SummaryPath(proof,language));}catch{}}
        /// <summary>
        /// FileShare.None makes the lock exclusive across processes until the stream is disposed; a
        /// contended lock throws, and callers turn that into storage_error without retrying.
        /// </summary>
        private FileStream Lock(){Directory.CreateDirectory(Path.GetDirectoryName(path));return new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        public InviteJournal Read(){try{using(var gate=Lock())return ReadLocked();}catch{throw new InviteFailure("storage_error",0);}}
        /// <summary>
        /// The caller must hold the lock. The stored account and principal must match this store,
        /// version and retry_at are decimal strings (a missing retry_at reads as 0), and the
        /// plaintext is zeroed afterwards.
        /// </summary>
        private InviteJournal ReadLocked(){if(!File.Exists(path))return new InviteJournal();if(new FileInfo(path).Length>16384)throw new InviteFailure("storage_error",0);byte[] plain=protection.Unprotect(File.ReadAllBytes(path),entropy);try{var document=SharingJson.Parse(Encoding.UTF8.GetString(plain));if(InviteJson.Id(document,"account")!=account||InviteJson.Text(document,"principal",1024,true)!=principal)throw InviteJson.Invalid();var journal=new InviteJournal{Version=long.Parse(SharingJson.Decimal(document["version"],false),CultureInfo.InvariantCulture),RetireSharing=InviteJson.Flag(document,"retire_sharing"),RetryAt=document["retry_at"]==null?0:long.Parse(SharingJson.Decimal(document["retry_at"],false),CultureInfo.InvariantCulture)};if(document["pending"] is JObject p)journal.Pending=new InviteOperation(InviteJson.Code(p,"expected",false),InviteJson.Code(p,"next",true),InviteJson.Text(p,"request_id",36,false));return journal;}finally{System.Array.Clear(plain,0,plain.Length);}}
        /// <summary>
        /// Fails unless the stored version equals expectedVersion: a caller that read 3 writes 4,
        /// but fails if another writer already wrote 4 and must read again. RetryAt never decreases
        /// (stored 9000 with 0 passed stays 9000), a null pending clears it, and the data is
        /// flushed to disk before the file is swapped in.
        /// </summary>
        public InviteJournal Write(InviteOperation pending,bool retireSharing,long expectedVersion,long retryAt=0){string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var gate=Lock()){var current=ReadLocked();if(current.Version!=expectedVersion||retryAt<0)throw new InviteFailure("storage_error",0);var next=new InviteJournal{Pending=pending,RetireSharing=retireSharing,Version=checked(expectedVersion+1),RetryAt=Math.Max(current.RetryAt,retryAt)};var document=new JObject{["account"]=account,["principal"]=principal,["version"]=next.Version.ToString(CultureInfo.InvariantCulture),["retire_sharing"]=retireSharing,["retry_at"]=next.RetryAt.ToString(CultureInfo.InvariantCulture)};if(pending!=null)document["pending"]=new JObject{["expected"]=pending.ExpectedCode,["next"]=pending.NewCode,["request_id"]=pending.RequestId};byte[] bytes=Encoding.UTF8.GetBytes(document.ToString(Newtonsoft.Json.Formatting.None));byte[] encrypted;try{encrypted=protection.Protect(bytes,entropy);}finally{System.Array.Clear(bytes,0,bytes.Length);}using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(encrypted,0,encrypted.Length);output.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);return next;}}catch{throw new InviteFailure("storage_error",0);}finally{if(File.Exists(temp))try{File.Delete(temp);}catch{}}}
    }
}

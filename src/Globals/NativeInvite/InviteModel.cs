using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace Renmenia.Globals.NativeInvite {
    internal interface IInvitePendingStore {
        InviteJournal Read();
        InviteJournal Write(InviteOperation pending,bool retireSharing,long expectedVersion,long retryAt);
    }
    internal interface IInviteSummaryCache {
        InviteSummary ReadSummary(char[] proof,string language);
        void SaveSummary(InviteSummary summary,char[] proof,string language);
        void RemoveSummary(char[] proof,string language);
    }
    /// <summary>
    /// Code doubles as the exception message; Status defaults to zero.
    /// </summary>
    internal sealed class InviteFailure:Exception {
        internal InviteFailure(string code,int status=0):base(code){Code=code;Status=status;}
        internal string Code{get;private set;}
        internal int Status{get;private set;}
    }
    /// <summary>
    /// A code change as journaled and sent. The constructor refuses a value the server could never
    /// accept, so a bad journal or request fails before any write or send.
    /// </summary>
    internal sealed class InviteOperation {
        internal string ExpectedCode{get;private set;}
        internal string NewCode{get;private set;}
        internal string RequestId{get;private set;}
        internal InviteOperation(string expectedCode,string newCode,string requestId){
            var codes=new JObject{["expected"]=expectedCode,["next"]=newCode};Guid id;
            ExpectedCode=InviteJson.Code(codes,"expected",false);NewCode=InviteJson.Code(codes,"next",true);
            if(requestId==null||!Guid.TryParseExact(requestId,"D",out id))throw new InviteFailure("invalid_request",0);
            RequestId=requestId;
        }
    }
    internal sealed class InviteReward {internal string Plan;internal int ReferrerDays;internal int ReferredDays;}
    /// <summary>
    /// The invite state of one account. Json() writes back the fields Parse reads, so a cached
    /// summary parses to the same values.
    /// </summary>
    internal sealed class InviteSummary {
        /// <summary>
        /// Each plan has a native_share_plan_ text; a reward for any other plan rejects the reply.
        /// </summary>
        internal static readonly string[] Plans={"monthly","quarterly","yearly"};
        internal string AccountId,Language,Code,Url,ShareText,Terms;
        internal bool CanChange,Changed;
        internal IReadOnlyList<InviteReward> Rewards;
        internal static InviteSummary Parse(JObject data,string account){
            if(data==null||account==null||InviteJson.Id(data,"account_id")!=account)throw InviteJson.Invalid();
            var summary=new InviteSummary{AccountId=account,Language=InviteJson.Text(data,"language",16,false),Code=InviteJson.Code(data,"code",false),Url=InviteJson.Text(data,"url",2048,false),ShareText=InviteJson.Text(data,"share_text",4096,false),Terms=InviteJson.Text(data,"terms",4096,false),CanChange=InviteJson.Flag(data,"can_change"),Changed=InviteJson.Flag(data,"changed")};
            if(!InviteJson.Languages.Contains(summary.Language)||!(data["rewards"] is JArray rewards)||rewards.Count>16)throw InviteJson.Invalid();
            summary.Rewards=rewards.Select(r=>{if(!(r is JObject o)||!Plans.Contains(InviteJson.Text(o,"plan",32,false)))throw InviteJson.Invalid();return new InviteReward{Plan=(string)o["plan"],ReferrerDays=InviteJson.Days(o,"referrer_days"),ReferredDays=InviteJson.Days(o,"referred_days")};}).ToList();
            return summary;
        }
        internal JObject Json()=>new JObject{["account_id"]=AccountId,["language"]=Language,["code"]=Code,["url"]=Url,["share_text"]=ShareText,["terms"]=Terms,["can_change"]=CanChange,["changed"]=Changed,["rewards"]=new JArray(Rewards.Select(r=>new JObject{["plan"]=r.Plan,["referrer_days"]=r.ReferrerDays,["referred_days"]=r.ReferredDays}))};
    }
    internal sealed class InviteRecord {internal string Id,Username,JoinedAt,Status;internal bool Paid;internal int Days;}
    /// <summary>
    /// One page of invited accounts, at most the 20 a request asks for. Cursor is null on the last
    /// page.
    /// </summary>
    internal sealed class InviteHistory {
        internal string Cursor;
        internal List<InviteRecord> Rows;
        internal static InviteHistory Parse(JObject data){
            if(data==null||!(data["rows"] is JArray rows)||rows.Count>20)throw InviteJson.Invalid();
            var cursor=data["cursor"];
            return new InviteHistory{Cursor=cursor==null||cursor.Type==JTokenType.Null?null:InviteJson.Text(data,"cursor",2048,false),Rows=rows.Select(r=>{if(!(r is JObject o))throw InviteJson.Invalid();return new InviteRecord{Id=InviteJson.Id(o,"id"),Username=InviteJson.Text(o,"username",256,false),JoinedAt=InviteJson.Text(o,"joined_at",64,false),Status=InviteJson.Text(o,"status",32,false),Paid=InviteJson.Flag(o,"paid"),Days=InviteJson.Days(o,"days")};}).ToList()};
        }
    }
    /// <summary>
    /// Reads reply fields. Every refusal is an InviteFailure, the only failure the invite pane
    /// catches.
    /// </summary>
    internal static class InviteJson {
        /// <summary>
        /// Every language the invite pane can ask for.
        /// </summary>
        internal static readonly HashSet<string> Languages=new HashSet<string>{"en","zh-Hans","zh-Hant","ja","ko","fr","de","it","ru","fa","tr","tk"};
        internal static InviteFailure Invalid()=>new InviteFailure("invalid_response",0);
        internal static string Id(JToken obj,string key){try{return SharingJson.Decimal(obj[key],true);}catch(SharingFailure){throw Invalid();}}
        internal static int Days(JToken obj,string key){try{return int.Parse(SharingJson.Decimal(obj[key],false),CultureInfo.InvariantCulture);}catch(Exception e)when(e is SharingFailure||e is OverflowException){throw Invalid();}}
        internal static bool Flag(JToken obj,string key)=>obj[key] is JValue value&&value.Type==JTokenType.Boolean?(bool)value:throw Invalid();
        internal static string Text(JToken obj,string key,int maxLength,bool allowEmpty){
            var value=obj[key] is JValue token&&token.Type==JTokenType.String?(string)token:throw Invalid();
            if(value.Length>maxLength||(!allowEmpty&&value.Length==0))throw Invalid();
            return value;
        }
        /// <summary>
        /// A proposed code follows the rule the user is shown: 4 to 30 letters, digits, underscore
        /// or hyphen. A code the server already holds may be 1 to 64 of the same characters.
        /// </summary>
        internal static string Code(JToken obj,string key,bool proposed){
            var value=Text(obj,key,64,false);
            if(!Regex.IsMatch(value,proposed?"\\A[A-Za-z0-9_-]{4,30}\\z":"\\A[A-Za-z0-9_-]{1,64}\\z"))throw Invalid();
            return value;
        }
        /// <summary>
        /// The QR must be for the code the caller holds; one for another code is code_conflict.
        /// The image is base64 PNG of at most 256 KiB.
        /// </summary>
        internal static byte[] Png(JObject data,string expectedCode){
            if(data==null)throw Invalid();
            if(Code(data,"code",false)!=expectedCode)throw new InviteFailure("code_conflict",0);
            byte[] png;
            try{png=Convert.FromBase64String(Text(data,"png",350000,false));}catch(FormatException){throw Invalid();}
            if(png.Length>262144||png.Length<8||!png.Take(8).SequenceEqual(new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A}))throw Invalid();
            return png;
        }
    }
}

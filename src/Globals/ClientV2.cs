/*
 * Implements a client's encrypted request channel to an API, together with the per-user storage of
 * its device-auth state. ClientV2Transport builds each request in Seal: it wraps a fresh AES key
 * with an RSA public key that is pinned by a bundled manifest. It posts the envelope, and Open
 * verifies and decrypts the reply with a key derived from that same request key. UploadAsync
 * reuses one sealed envelope to authorise a file that is encrypted frame by frame into a temp
 * file. WindowsClientV2Store keeps ClientV2State as a DPAPI-protected file and keeps the
 * installation id and enrolled flag in the registry. Failures surface as ClientV2Failure codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Renmenia.Globals
{
	/// <summary>
	/// Error carrying a server or client code. Callers branch on Code, and UserMessage is for
	/// display.
	/// </summary>
	sealed class ClientV2Failure : Exception
	{
		internal string Code { get; private set; }
		internal string UserMessage { get; private set; }
		/// <summary>
		/// When no message is given, UserMessage falls back to the code itself, so it is never
		/// null.
		/// </summary>
		internal ClientV2Failure(string code, string message=null):base(code){Code=code;UserMessage=message??code;}
		/// <summary>
		/// Only these five codes mean the stored credentials are unusable and the user must sign in
		/// again. Every other code leaves them in place.
		/// </summary>
		internal bool RequiresLogin{get{return Code=="DEVICE_AUTH_REVOKED"||Code=="ACCOUNT_CREDENTIAL_CHANGED"||Code=="AUTH_EXPIRED"||Code=="AUTH_INVALID"||Code=="AUTH_REQUIRED";}}
	}
	/// <summary>
	/// Serialized as a whole by WindowsClientV2Store.Save, so every public property ends up in the
	/// protected file.
	/// </summary>
	sealed class ClientV2State
	{
		public string InstallationId{get;set;} public bool Enrolled{get;set;} public bool Remember{get;set;} public string Username{get;set;} public string AuxiliaryPassword{get;set;}
		public string AccessToken{get;set;} public string RefreshToken{get;set;} public string UserId{get;set;} public string AuthId{get;set;} public string DeviceId{get;set;} public long Generation{get;set;} public long ExpiresAt{get;set;} public string RefreshRequestId{get;set;} public string UploadToken{get;set;} public long UploadExpiresAt{get;set;}
		/// <summary>
		/// Both tokens must be non-empty. After a Save with Remember off, a reloaded state reports
		/// false because the tokens were written as empty strings.
		/// </summary>
		internal bool HasCredentials{get{return !string.IsNullOrEmpty(AccessToken)&&!string.IsNullOrEmpty(RefreshToken);}}
	}
	sealed class WindowsClientV2Store : IClientV2Store
	{
		static readonly byte[] entropy=Encoding.UTF8.GetBytes("com.zalrilio.windows.device-auth.v2");
		readonly string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zalrilio","device-auth-v2.bin");
		/// <summary>
		/// The installation id is created and saved on first use. The file must decrypt for the
		/// current Windows user, parse, and carry the same installation id. Any failure, including
		/// a mismatched id, becomes AUTH_STORAGE_UNAVAILABLE rather than a silent reset. The
		/// registry flag can only turn Enrolled on: a file saying false plus registry "yes" gives
		/// true.
		/// </summary>
		public ClientV2State Load(){var id=(string)RegistryTools.GetSetting("Zalrilio 20.20.0","AuthV2Installation",""); if(string.IsNullOrEmpty(id)){id=Guid.NewGuid().ToString("N");RegistryTools.SaveSetting("Zalrilio 20.20.0","AuthV2Installation",id);} var enrolled=(string)RegistryTools.GetSetting("Zalrilio 20.20.0","AuthV2Enrolled","")=="yes"; if(!File.Exists(path))return new ClientV2State{InstallationId=id,Enrolled=enrolled}; try{var data=ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser);var state=JsonConvert.DeserializeObject<ClientV2State>(Encoding.UTF8.GetString(data));if(state==null||state.InstallationId!=id)throw new CryptographicException();state.Enrolled|=enrolled;return state;}catch{throw new ClientV2Failure("AUTH_STORAGE_UNAVAILABLE");}}
		/// <summary>
		/// Registry values are written before the file. When Remember is off, the four secret
		/// fields are blanked but the rest of the state is still persisted. The data goes to a
		/// uniquely named temp file with write-through and a flush, then replaces the target in one
		/// step. The finally block removes the temp file if the move never happened.
		/// </summary>
		public void Save(ClientV2State state){RegistryTools.SaveSetting("Zalrilio 20.20.0","AuthV2Installation",state.InstallationId);RegistryTools.SaveSetting("Zalrilio 20.20.0","AuthV2Enrolled",state.Enrolled?"yes":"no");var json=JObject.FromObject(state);if(!state.Remember)foreach(var f in new[]{"AccessToken","RefreshToken","UploadToken","AuxiliaryPassword"})json[f]="";var data=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)),entropy,DataProtectionScope.CurrentUser);Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(data,0,data.Length);output.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
	}
	/// <summary>
	/// Key and RequestId are kept after sending because Open and UploadAsync derive their response
	/// and upload keys from them.
	/// </summary>
	sealed class ClientV2Envelope { internal JObject Wire; internal byte[] Key; internal string RequestId; }
	/// <summary>
	/// Only application/json payloads can be read here, so a legacy-aes response fails. A code
	/// other than "OK" is thrown with the server's message, and a missing code becomes
	/// TRANSPORT_INVALID_RESPONSE. A missing data field yields an empty object.
	/// </summary>
	sealed class ClientV2Response { internal string Text; internal string Type; internal JObject Json() {if(Type!="application/json")throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");JObject v;try{v=JObject.Parse(Text);}catch{throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");}var code=(string)v["code"];if(code!="OK")throw new ClientV2Failure(code??"TRANSPORT_INVALID_RESPONSE",(string)v["message"]);return(JObject)v["data"]??new JObject();}}
	sealed class ClientV2Transport : IDisposable
	{
		readonly string kid; readonly AsymmetricKeyParameter publicKey; readonly SecureRandom random=new SecureRandom(); readonly HttpClient http;
		/// <summary>
		/// The manifest must carry kid, a PEM public key and its SPKI SHA-256 digest as lowercase
		/// hex. The key is accepted only if the hash of the DER bytes matches exactly, kid is not
		/// blank, and the key is a public RSA key of at least 3072 bits. The default handler
		/// follows no redirects, sends no cookies or Windows credentials, and is disposed with the
		/// client.
		/// </summary>
		internal ClientV2Transport(string manifest, HttpMessageHandler handler=null){var m=JObject.Parse(manifest);kid=(string)m["kid"];var der=Convert.FromBase64String(((string)m["public_key_pem"]).Replace("-----BEGIN PUBLIC KEY-----","").Replace("-----END PUBLIC KEY-----",""));string digest;using(var sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(der)).Replace("-","").ToLowerInvariant();if(!string.Equals(digest,(string)m["spki_sha256"],StringComparison.Ordinal)||string.IsNullOrWhiteSpace(kid))throw new ClientV2Failure("TRANSPORT_PIN_INVALID");publicKey=PublicKeyFactory.CreateKey(der);var rsa=publicKey as RsaKeyParameters;if(rsa==null||rsa.IsPrivate||rsa.Modulus.BitLength<3072)throw new ClientV2Failure("TRANSPORT_PIN_INVALID");http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false},true){Timeout=TimeSpan.FromSeconds(25)};}
		/// <summary>
		/// The pinned manifest comes from an embedded resource. If it is absent, the result is
		/// TRANSPORT_PIN_MISSING instead of a null reference.
		/// </summary>
		internal static ClientV2Transport Bundled(){using(var resource=typeof(ClientV2Transport).Assembly.GetManifestResourceStream("Renmenia.Globals.ClientV2PublicKey.json")){if(resource==null)throw new ClientV2Failure("TRANSPORT_PIN_MISSING");using(var reader=new StreamReader(resource))return new ClientV2Transport(reader.ReadToEnd());}}
		/// <summary>
		/// The caller's parameters are deep-cloned so they are not modified. For support_upload the
		/// file descriptor moves from params to the top level of the body. Plaintext above 64 KiB
		/// is rejected. A fresh 32-byte key and 12-byte IV are drawn per request, and the request
		/// id is 16 random bytes as 32 hex characters. The AAD binds kid, request id and timestamp.
		/// GCM output is plaintext plus a 16-byte tag, split into ct and tag.
		/// </summary>
		internal ClientV2Envelope Seal(string action,JObject parameters,string token,string method){ if(method!="GET"&&method!="POST")throw new ClientV2Failure("INVALID_METHOD"); var p=(JObject)parameters.DeepClone();p["do"]=action;p["auth_version"]="2";var body=new JObject{["method"]=method,["params"]=p,["access_token"]=token??""};if(action=="support_upload" && p["file"]!=null){body["file"]=p["file"];p.Remove("file");} var plain=Encoding.UTF8.GetBytes(body.ToString(Formatting.None)); if(plain.Length>65536)throw new ClientV2Failure("REQUEST_TOO_LARGE"); var key=Random(32);var iv=Random(12);var rid=BitConverter.ToString(Random(16)).Replace("-","").ToLowerInvariant();long ts=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var oaep=new OaepEncoding(new RsaEngine(),new Sha256Digest(),new Sha256Digest(),null);oaep.Init(true,new ParametersWithRandom(publicKey,random));var wrapped=oaep.ProcessBlock(key,0,key.Length);var aad=Encoding.UTF8.GetBytes("rg-http-v1|"+kid+"|"+rid+"|"+ts+"|request");var sealedBytes=Gcm(true,key,iv,plain,aad);return new ClientV2Envelope{Key=key,RequestId=rid,Wire=new JObject{["transport"]="rg-http-v1",["kid"]=kid,["rid"]=rid,["ts"]=ts,["ek"]=B64(wrapped),["iv"]=B64(iv),["ct"]=B64(Slice(sealedBytes,0,sealedBytes.Length-16)),["tag"]=B64(Slice(sealedBytes,sealedBytes.Length-16,16))}}; }
		/// <summary>
		/// The reply must echo transport, kid and request id. It must also report the real HTTP
		/// status and be a single final frame with seq 0. The decryption key is HKDF of the request
		/// key, salted with the request id. Status and type are in the AAD, so changing either
		/// makes GCM authentication fail. Parse, base64 and authentication errors all collapse into
		/// TRANSPORT_INVALID_RESPONSE.
		/// </summary>
		internal ClientV2Response Open(ClientV2Envelope request,string raw,int status){try{var r=JObject.Parse(raw);if((string)r["transport"]!="rg-http-v1"||(string)r["kid"]!=kid||(string)r["rid"]!=request.RequestId||(r["status"]==null||r["status"].Type!=JTokenType.Integer)||(int)r["status"]!=status||(r["seq"]==null||r["seq"].Type!=JTokenType.Integer)||(int)r["seq"]!=0||(r["final"]==null||r["final"].Type!=JTokenType.Boolean)||!(bool)r["final"])throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");var type=(string)r["type"];if(type!="application/json"&&type!="legacy-aes")throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");var iv=UnB64((string)r["iv"]);var ct=UnB64((string)r["ct"]);var tag=UnB64((string)r["tag"]);if(iv.Length!=12||tag.Length!=16)throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");var rk=Hkdf(request.Key,request.RequestId,"rg-http-v1-response");var aad="rg-http-v1|"+kid+"|"+request.RequestId+"|response|"+status+"|0|1|"+type;byte[] plain=Gcm(false,rk,iv,Join(ct,tag),Encoding.UTF8.GetBytes(aad));return new ClientV2Response{Text=Encoding.UTF8.GetString(plain),Type=type};}catch(ClientV2Failure){throw;}catch{throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");}}
		/// <summary>
		/// Asks ClientCredentialRoute for a preferred origin before sending.
		/// </summary>
		internal async Task<ClientV2Response> SendAsync(string origin,string action,JObject parameters,string token,string method,CancellationToken cancellation){
			var route=await ClientCredentialRoute.PreferredAsync(origin,cancellation).ConfigureAwait(false);
			// At most two tries. Only a first-attempt failure that
			// ClientCredentialRoute.NetworkFailure accepts, and that is not a cancellation,
			// switches to the route from SelectAsync. A second failure propagates unchanged.
			for(int attempt=0;attempt<2;attempt++){
				try{return await SendToAsync(route,action,parameters,token,method,cancellation).ConfigureAwait(false);}
				catch(Exception e) when(attempt==0&&!cancellation.IsCancellationRequested&&ClientCredentialRoute.NetworkFailure(e)){route=await ClientCredentialRoute.SelectAsync(route,cancellation).ConfigureAwait(false);}
			}
			throw new HttpRequestException("No API-list IP is available");
		}
		/// <summary>
		/// Sends to exactly the given origin, with no route selection or retry. Cancellation is
		/// checked before the request is sealed.
		/// </summary>
		internal Task<ClientV2Response> SendConnectionAsync(string origin,string action,JObject parameters,string token,string method,CancellationToken cancellation){ cancellation.ThrowIfCancellationRequested(); return SendToAsync(origin,action,parameters,token,method,cancellation);}
		/// <summary>
		/// The origin must be an absolute http or https URL without user info, query or fragment.
		/// The logical method travels inside the sealed body, while the HTTP request is always a
		/// POST to one fixed endpoint. The status code is passed to Open instead of being checked,
		/// so error replies are still authenticated and decrypted.
		/// </summary>
		async Task<ClientV2Response> SendToAsync(string origin,string action,JObject parameters,string token,string method,CancellationToken cancellation){Uri u;if(!Uri.TryCreate(origin,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)))throw new ClientV2Failure("INVALID_API_ORIGIN");var env=Seal(action,parameters,token,method);using(var req=new HttpRequestMessage(HttpMethod.Post,origin.TrimEnd('/')+"/api/user.ashx?do=client_secure&auth_version=2")){req.Headers.CacheControl=new CacheControlHeaderValue{NoStore=true};req.Content=new StringContent(env.Wire.ToString(Formatting.None),Encoding.UTF8,"application/json");using(var res=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false)){var raw=await ReadBounded(res.Content,cancellation).ConfigureAwait(false);return Open(env,raw,(int)res.StatusCode);}}}
		internal async Task<JObject> UploadAsync(string origin,string file,string requestId,string token,IProgress<double> progress,CancellationToken cancellation){
			// A missing, empty or over-200-MiB file is reported as FILE_TOO_LARGE.
			Uri u;if(!Uri.TryCreate(origin,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)))throw new ClientV2Failure("INVALID_API_ORIGIN");var info=new FileInfo(file);if(!info.Exists || info.Length<=0 || info.Length>(200L*1024*1024))throw new ClientV2Failure("FILE_TOO_LARGE");
			// The envelope carries the request id and the file's name and size. Seal moves the
			// file object to the top level of the body.
			var env=Seal("support_upload",new JObject{["request_id"]=requestId,["file"]=new JObject{["name"]=info.Name,["size"]=info.Length}},token,"POST");
			// The encrypted frames are written to disk first, so that the upload stream has a
			// known length.
			var temp=Path.Combine(Path.GetTempPath(),"Zalrilio-sealed-"+Guid.NewGuid().ToString("N"));
			// A separate upload key comes from the same envelope key and request id, using a
			// different HKDF info string than responses.
			try{var key=Hkdf(env.Key,env.RequestId,"rg-http-v1-upload");
				// Each read becomes one JSON line. Its AAD binds the request id, sequence number
				// and final flag, so reordered or truncated frames fail authentication. The final
				// frame is always the empty read: with full reads, a 100000-byte file gives seq 0
				// with 65536 bytes, seq 1 with 34464, and seq 2 empty and final. Growth or
				// shrinkage during reading throws UPLOAD_FILE_CHANGED.
				using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new StreamWriter(new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None),new UTF8Encoding(false))){byte[] buffer=new byte[65536];int seq=0;long total=0;bool final;do{int n=await input.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false);final=n==0;total+=n;if(total>info.Length||(final&&total!=info.Length))throw new ClientV2Failure("UPLOAD_FILE_CHANGED");var iv=Random(12);var sealedBytes=Gcm(true,key,iv,Slice(buffer,0,n),Encoding.UTF8.GetBytes("rg-http-v1|"+env.RequestId+"|upload|"+seq+"|"+(final?"1":"0")));var frame=new JObject{["seq"]=seq++,["final"]=final,["iv"]=B64(iv),["ct"]=B64(Slice(sealedBytes,0,sealedBytes.Length-16)),["tag"]=B64(Slice(sealedBytes,sealedBytes.Length-16,16))};await output.WriteLineAsync(frame.ToString(Formatting.None)).ConfigureAwait(false);}while(!final);} 
				// A dedicated client with a 60-minute timeout posts the envelope and the sealed
				// file as multipart parts. The file part reports progress as bytes written divided
				// by the temp file's length. The reply is opened with the same envelope and must
				// report state "ready" with a file_id.
				using(var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false}){Timeout=TimeSpan.FromMinutes(60)})using(var form=new MultipartFormDataContent("zalrilio-"+Guid.NewGuid().ToString("N"))){form.Add(new StringContent(env.Wire.ToString(Formatting.None),Encoding.UTF8),"envelope");form.Add(new UploadProgressContent(new FileStream(temp,FileMode.Open,FileAccess.Read,FileShare.Read),progress,cancellation),"file","sealed.bin");using(var res=await client.PostAsync(origin.TrimEnd('/')+"/api/client_upload.php?do=client_secure&auth_version=2",form,cancellation).ConfigureAwait(false)){var raw=await ReadBounded(res.Content,cancellation).ConfigureAwait(false);var data=Open(env,raw,(int)res.StatusCode).Json();if((string)data["state"]!="ready"||string.IsNullOrEmpty((string)data["file_id"]))throw new ClientV2Failure("UPLOAD_RECEIPT_MISSING");return data;}}
			}finally{if(File.Exists(temp))File.Delete(temp);}
		} sealed class UploadProgressContent:HttpContent{private readonly Stream input;private readonly IProgress<double> progress;private readonly CancellationToken cancellation;internal UploadProgressContent(Stream input,IProgress<double> progress,CancellationToken cancellation){this.input=input;this.progress=progress;this.cancellation=cancellation;Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");}protected override bool TryComputeLength(out long length){length=input.Length;return true;}protected override async Task SerializeToStreamAsync(Stream stream,TransportContext context){byte[] buffer=new byte[65536];long total=0;int count;while((count=await input.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false))>0){await stream.WriteAsync(buffer,0,count,cancellation).ConfigureAwait(false);total+=count;if(progress!=null)progress.Report((double)total/(double)input.Length);}}protected override void Dispose(bool disposing){if(disposing)input.Dispose();base.Dispose(disposing);}}
		/// <summary>
		/// Caps response bodies at 2 MiB twice: once up front via Content-Length and again while
		/// reading, for bodies with no or understated length.
		/// </summary>
		static async Task<string> ReadBounded(HttpContent content,CancellationToken cancellation){ if(content.Headers.ContentLength>2097152)throw new ClientV2Failure("RESPONSE_TOO_LARGE");using(var stream=await content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new MemoryStream()){byte[] buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false))>0){if(output.Length+n>2097152)throw new ClientV2Failure("RESPONSE_TOO_LARGE");output.Write(buffer,0,n);}return Encoding.UTF8.GetString(output.ToArray());}} 
		/// <summary>
		/// Derives 32 bytes with HKDF-SHA256, using the ASCII request id as salt and info to
		/// separate purposes.
		/// </summary>
		internal static byte[] Hkdf(byte[] key,string rid,string info){var hk=new HkdfBytesGenerator(new Sha256Digest());hk.Init(new HkdfParameters(key,Encoding.ASCII.GetBytes(rid),Encoding.UTF8.GetBytes(info)));byte[] output=new byte[32];hk.GenerateBytes(output,0,output.Length);return output;}
		/// <summary>
		/// Uses a 128-bit tag. On encrypt the tag is appended to the output. On decrypt the input
		/// must be ciphertext followed by the tag, which is why Open joins ct and tag first.
		/// </summary>
		internal static byte[] Gcm(bool encrypt,byte[] key,byte[] iv,byte[] input,byte[] aad){var c=new GcmBlockCipher(new AesEngine());c.Init(encrypt,new AeadParameters(new KeyParameter(key),128,iv,aad));byte[] output=new byte[c.GetOutputSize(input.Length)];int n=c.ProcessBytes(input,0,input.Length,output,0);n+=c.DoFinal(output,n);return Slice(output,0,n);}
		/// <summary>
		/// Draws from the instance's shared SecureRandom, so the key, IV and request id all come
		/// from one generator.
		/// </summary>
		byte[] Random(int n){byte[] b=new byte[n];random.NextBytes(b);return b;}
		/// <summary>
		/// URL-safe base64 without padding. For example, 3 bytes give 4 characters, and 1 byte
		/// gives 2 characters after its two '=' are trimmed.
		/// </summary>
		internal static string B64(byte[] data){return Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');}
		/// <summary>
		/// Input containing '=' is rejected, so only the unpadded form is accepted. Padding is
		/// restored before decoding: 22 characters become (22+3)/4*4 = 24.
		/// </summary>
		internal static byte[] UnB64(string data){if(data==null||data.IndexOf('=')>=0)throw new ClientV2Failure("TRANSPORT_INVALID_RESPONSE");string s=data.Replace('-','+').Replace('_','/');return Convert.FromBase64String(s.PadRight((s.Length+3)/4*4,'='));}
		/// <summary>
		/// Throws if offset plus count runs past the array, which is how a ciphertext shorter than
		/// the 16-byte tag fails in Seal.
		/// </summary>
		internal static byte[] Slice(byte[] data,int offset,int count){byte[] r=new byte[count];Buffer.BlockCopy(data,offset,r,0,count);return r;}
		internal static byte[] Join(byte[] a,byte[] b){byte[] r=new byte[a.Length+b.Length];Buffer.BlockCopy(a,0,r,0,a.Length);Buffer.BlockCopy(b,0,r,a.Length,b.Length);return r;}
		/// <summary>
		/// Disposing the client also disposes its handler, because it was created with
		/// disposeHandler true.
		/// </summary>
		public void Dispose(){http.Dispose();}
	}
}

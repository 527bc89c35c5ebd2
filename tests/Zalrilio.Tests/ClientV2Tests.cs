/*
 * Tests for the sealed client transport, the local credential route and the credential store.
 * TestServer plays the server's half of the sealing with its own RSA pair. Its manifest carries
 * the public key and a SHA-256 pin over its DER SubjectPublicKeyInfo. It opens a request by
 * unwrapping the request key with OAEP and then opening the body with the transport's Gcm helper.
 * It seals a reply under a key the transport's Hkdf helper derives from that request key and the
 * request id. The tests use ClientV2Transport's own B64, Slice, Join and Gcm helpers, so both
 * sides share one encoding. The store test points XDG_DATA_HOME at a fresh temporary folder, so it
 * runs against an empty store.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    // The server's half of the sealed transport, with a key pair the test makes.
    sealed class TestServer
    {
        /// <summary>
        /// One 3072-bit pair is made when the class is first used and shared by every test that
        /// needs a valid key, because generating RSA keys is slow.
        /// </summary>
        internal static readonly TestServer Key = new TestServer(3072);
        internal readonly AsymmetricCipherKeyPair Pair;
        internal TestServer(int bits)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
            Pair = generator.GenerateKeyPair();
        }
        /// <summary>
        /// With hash null, the pin is the lowercase hex SHA-256 of the key's DER
        /// SubjectPublicKeyInfo, so the manifest matches its own key. Passing a hash such as "0000"
        /// gives a manifest whose pin does not match the key.
        /// </summary>
        internal string Manifest(string hash = null)
        {
            var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Pair.Public).GetDerEncoded();
            using (var sha = SHA256.Create())
                hash = hash ?? BitConverter.ToString(sha.ComputeHash(der)).Replace("-", "").ToLowerInvariant();
            return new JObject { ["kid"] = "test", ["spki_sha256"] = hash,
                ["public_key_pem"] = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----" }.ToString();
        }
        /// <summary>Opens a sealed request; returns its body and the request key.</summary>
        internal JObject Unseal(JObject wire, out byte[] key)
        {
            // OAEP with SHA-256 as both the hash and the MGF1 digest and no label; the client must
            // wrap the request key with these same settings, or ProcessBlock throws.
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            oaep.Init(false, Pair.Private);
            var ek = ClientV2Transport.UnB64((string)wire["ek"]);
            key = oaep.ProcessBlock(ek, 0, ek.Length);
            // The additional data is rebuilt from the wire's own kid, rid and ts fields plus the
            // word request, so opening only succeeds when these match what the client sealed
            // under.
            var aad = "rg-http-v1|" + wire["kid"] + "|" + wire["rid"] + "|" + wire["ts"] + "|request";
            // The wire carries ciphertext and tag apart; Join appends the tag to the ciphertext to
            // give the layout that Gcm takes when opening.
            var plain = ClientV2Transport.Gcm(false, key, ClientV2Transport.UnB64((string)wire["iv"]),
                ClientV2Transport.Join(ClientV2Transport.UnB64((string)wire["ct"]), ClientV2Transport.UnB64((string)wire["tag"])), Encoding.UTF8.GetBytes(aad));
            return JObject.Parse(Encoding.UTF8.GetString(plain));
        }
        /// <summary>
        /// The reply is sealed under a key derived from the request key and rid, not under the
        /// request key itself. Its additional data names the status, seq 0, final 1 and the content
        /// type, so the client can only open it against those same values.
        /// </summary>
        internal static JObject Reply(byte[] key, string rid, int status, JObject body)
        {
            var iv = new byte[12]; new Random().NextBytes(iv);
            var aad = "rg-http-v1|test|" + rid + "|response|" + status + "|0|1|application/json";
            var sealed_ = ClientV2Transport.Gcm(true, ClientV2Transport.Hkdf(key, rid, "rg-http-v1-response"), iv,
                Encoding.UTF8.GetBytes(body.ToString()), Encoding.UTF8.GetBytes(aad));
            // Sealed output ends with a 16-byte tag: a 30-byte body gives 46 sealed bytes, split
            // into ct bytes 0 to 29 and tag bytes 30 to 45.
            return new JObject { ["transport"] = "rg-http-v1", ["kid"] = "test", ["rid"] = rid, ["status"] = status, ["seq"] = 0, ["final"] = true,
                ["type"] = "application/json", ["iv"] = ClientV2Transport.B64(iv),
                ["ct"] = ClientV2Transport.B64(ClientV2Transport.Slice(sealed_, 0, sealed_.Length - 16)),
                ["tag"] = ClientV2Transport.B64(ClientV2Transport.Slice(sealed_, sealed_.Length - 16, 16)) };
        }
    }

    public class ClientV2Tests
    {
        /// <summary>
        /// First case: the shared 3072-bit key with a pin that doesn't match. Second case: a
        /// 2048-bit key with its correct pin. Both must fail with the same TRANSPORT_PIN_INVALID
        /// code, so a key that is too short is refused even when its pin is right.
        /// </summary>
        [Theory]
        [InlineData(3072, "0000")]
        [InlineData(2048, null)]
        public void KeyOffPinOrShortIsRefused(int bits, string hash)
        {
            var server = bits == 3072 ? TestServer.Key : new TestServer(bits);
            var error = Assert.Throws<ClientV2Failure>(() => new ClientV2Transport(server.Manifest(hash)));
            Assert.Equal("TRANSPORT_PIN_INVALID", error.Code);
        }

        /// <summary>
        /// In-process handler that records the path, opens the body with the shared key, and seals
        /// Answer back under the request key it unwrapped, so no network is used.
        /// </summary>
        sealed class Server : HttpMessageHandler
        {
            internal JObject Answer, Body; internal string Path;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                Path = request.RequestUri.PathAndQuery;
                var wire = JObject.Parse(await request.Content.ReadAsStringAsync());
                Body = TestServer.Key.Unseal(wire, out var key);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(TestServer.Reply(key, (string)wire["rid"], 200, Answer).ToString()) };
            }
        }

        [Fact]
        public async Task SealedCallReachesServerAndItsReplyOpens()
        {
            // The email sits under data, so Json() is expected to return the data object of an OK
            // reply.
            var server = new Server { Answer = new JObject { ["code"] = "OK", ["data"] = new JObject { ["email"] = "a@b.c" } } };
            using (var transport = new ClientV2Transport(TestServer.Key.Manifest(), server))
            {
                var reply = await transport.SendConnectionAsync("http://127.0.0.1:3306/", "auth_me", new JObject { ["x"] = "1" }, "token", "GET", CancellationToken.None);
                Assert.Equal("a@b.c", (string)reply.Json()["email"]);
                // The path is fixed; the action name travels inside the sealed body as params.do,
                // next to the caller's own params.
                Assert.Equal("/api/user.ashx?do=client_secure&auth_version=2", server.Path);
                Assert.Equal("auth_me", (string)server.Body["params"]["do"]);
                Assert.Equal("1", (string)server.Body["params"]["x"]);
                Assert.Equal("GET", (string)server.Body["method"]);
                Assert.Equal("token", (string)server.Body["access_token"]);
                server.Answer = new JObject { ["code"] = "AUTH_EXPIRED" };
                // A code other than OK does not fail the send. The ClientV2Failure comes from
                // Json(), and for AUTH_EXPIRED it must set RequiresLogin.
                reply = await transport.SendConnectionAsync("http://127.0.0.1:3306", "auth_me", new JObject(), "token", "GET", CancellationToken.None);
                Assert.True(Assert.Throws<ClientV2Failure>(() => reply.Json()).RequiresLogin);
            }
        }

        /// <summary>
        /// Each case breaks one binding of a correctly sealed reply. status passes 502 to Open
        /// while 200 was sealed. rid becomes 32 zeros. final becomes false. tag becomes 16 bytes
        /// not made by the seal. iv gets an extra padding "=". Each must give
        /// TRANSPORT_INVALID_RESPONSE.
        /// </summary>
        [Theory]
        [InlineData("status")]
        [InlineData("rid")]
        [InlineData("final")]
        [InlineData("tag")]
        [InlineData("padding")]
        public void ReplyNotBoundToRequestIsRefused(string fault)
        {
            using (var transport = new ClientV2Transport(TestServer.Key.Manifest()))
            {
                // Seal and Open are called directly, without HTTP; the test server unwraps the
                // request only to learn the key its reply must use.
                var request = transport.Seal("auth_me", new JObject(), null, "POST");
                TestServer.Key.Unseal(request.Wire, out var key);
                var reply = TestServer.Reply(key, request.RequestId, 200, new JObject { ["code"] = "OK" });
                int status = fault == "status" ? 502 : 200;
                if (fault == "rid") reply["rid"] = new string('0', 32);
                if (fault == "final") reply["final"] = false;
                if (fault == "tag") reply["tag"] = ClientV2Transport.B64(new byte[16]);
                if (fault == "padding") reply["iv"] = reply["iv"] + "=";
                Assert.Equal("TRANSPORT_INVALID_RESPONSE", Assert.Throws<ClientV2Failure>(() => transport.Open(request, reply.ToString(), status)).Code);
            }
        }

        [Theory]
        [InlineData("http://127.0.0.1:3306/", "http://127.0.0.1:3306")]
        [InlineData("http://127.0.0.1:3307", null)]
        [InlineData("https://127.0.0.1:3306", null)]
        [InlineData("http://localhost:3306", null)]
        [InlineData("http://[::1]:3306", null)]
        [InlineData("http://127.0.0.1:3306/api", null)]
        [InlineData("http://u@127.0.0.1:3306", null)]
        public void CredentialRouteIsOnlyHttpIPv4Port3306Origin(string value, string expected)
        {
            Assert.Equal(expected, ClientCredentialRoute.Normalize(value));
        }

        [Fact]
        public void StoreKeepsStateProtectedAndForgetsTokensUnlessRemembered()
        {
            // The store writes under the user's local data folder; Mono takes it from XDG_DATA_HOME.
            var home = Path.Combine(Path.GetTempPath(), "zalrilio-store-" + Guid.NewGuid().ToString("N"));
            // The old value is kept so finally can restore it for the tests that run after this
            // one.
            var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                var store = new WindowsClientV2Store();
                var state = store.Load();
                // Loading from the empty folder still yields a state with a new InstallationId.
                Assert.False(string.IsNullOrEmpty(state.InstallationId));
                state.Remember = true; state.AccessToken = "access"; state.RefreshToken = "refresh"; state.UserId = "7";
                store.Save(state);
                var file = Path.Combine(home, "Zalrilio", "device-auth-v2.bin");
                // The refresh token must not appear as readable text in the stored file.
                Assert.DoesNotContain("refresh", File.ReadAllText(file));
                var loaded = new WindowsClientV2Store().Load();
                Assert.True(loaded.HasCredentials);
                Assert.Equal("7", loaded.UserId);
                // Saving with Remember false drops the tokens, so the next Load reports no
                // credentials.
                loaded.Remember = false;
                store.Save(loaded);
                Assert.False(store.Load().HasCredentials);
                // A corrupt 3-byte file must raise AUTH_STORAGE_UNAVAILABLE, not load as an empty
                // state.
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                Assert.Equal("AUTH_STORAGE_UNAVAILABLE", Assert.Throws<ClientV2Failure>(() => store.Load()).Code);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                // Removes the temporary store folder and everything written in it.
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}

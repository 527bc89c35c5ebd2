using System.Collections;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renmenia;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class ClientCredentialRouteTests
    {
        [Fact]
        public async Task ChoosesApiListOriginOnIPv4Port3306ThatAnswers()
        {
            var saved = Global.apiURLList; var savedApi = Global.APP_API_URL;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:3306/");
            listener.Start();
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var ok = context.Request.Url.PathAndQuery == "/api/user.ashx?do=url&ser=2500";
                context.Response.StatusCode = ok ? 200 : 404;
                var body = Encoding.UTF8.GetBytes("{}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                Global.APP_API_URL = null;
                Global.apiURLList = new ArrayList { "http://localhost:3306", "https://127.0.0.1:3306", "http://127.0.0.1:3307", "http://127.0.0.1:3306/" };
                Assert.Equal("http://127.0.0.1:3306", await ClientCredentialRoute.PreferredAsync("https://links.example", CancellationToken.None));
                Assert.Equal("http://127.0.0.1:3306", Global.APP_API_URL);
                await serve;
                // The proven route is kept without another probe.
                Assert.Equal("http://127.0.0.1:3306", await ClientCredentialRoute.PreferredAsync(null, CancellationToken.None));
            }
            finally { listener.Close(); Global.apiURLList = saved; Global.APP_API_URL = savedApi; }
        }
    }
}

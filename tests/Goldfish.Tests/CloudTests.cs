using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SolvoZo.Betta.Cloud;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The cloud calls against a small server of the test's own on 127.0.0.1.
    /// </summary>
    public class CloudTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task serving;

        public CloudTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
            listener.Start();
            OptimusCloud.ServerAddress = "http://127.0.0.1:" + port + "/api";
            OptimusCloud.Timeout = TimeSpan.FromSeconds(10);
            serving = Task.Run(() => Serve());
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    // The client went away; the test's own assertions tell.
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            string reply = null;
            int status = 200;
            if (path == "/api/account/login" && body.Contains("\"code\":\"-1\""))
            {
                reply = "{\"twoFactor\":\"True\"}";
            }
            else if (path == "/api/account/login" && body.Contains("\"code\":\"123456\"") && body.Contains("\"password\":\"secret99\""))
            {
                reply = "{\"twoFactor\":\"False\",\"token\":{\"access_token\":\"tok1\",\"token_type\":\"Bearer\",\"refresh_token\":\"r1\",\"expires_in\":3600}}";
            }
            else if (path == "/api/account" && context.Request.Headers["Authorization"] == "Bearer tok1")
            {
                reply = "{\"id\":42,\"name\":\"Ann\",\"email\":\"ann@test\",\"type\":\"Personal\",\"storageTotal\":1000,\"storageUsed\":10,\"licensedModules\":[\"ISO9612\"]}";
            }
            else
            {
                status = 401;
            }
            context.Response.StatusCode = status;
            byte[] data = Encoding.UTF8.GetBytes(reply ?? string.Empty);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        [Fact]
        public void Login_AsksForTheSecondFactorThenReadsTheAccountWithItsToken()
        {
            OptimusCloud.TwoFactorState state;
            Assert.Null(OptimusCloud.Login("ann@test", "secret99", out state, "-1"));
            Assert.Equal(OptimusCloud.TwoFactorState.True, state);

            OptimusCloudAccount account = OptimusCloud.Login("ann@test", "secret99", out state, "123456");
            Assert.Equal(OptimusCloud.TwoFactorState.False, state);
            Assert.NotNull(account);
            Assert.True(account.IsValid && account.IsConnected);
            Assert.Equal(42, account.Id);
            Assert.Equal(OptimusCloudAccount.Type.Personal, account.AccountType);
            Assert.Equal(new[] { "ISO9612" }, account.LicensedModules);
            Assert.Equal("tok1", account.Token.AccessToken);

            // Kept in the settings database between runs.
            OptimusCloudAccount again = OptimusCloudAccount.Decode(account.Encode());
            Assert.Equal("Ann", again.Name);
            Assert.Equal("r1", again.Token.RefreshToken);
            Assert.Null(OptimusCloudAccount.Decode("not an account"));
        }

        [Fact]
        public async Task Check_DropsATokenTheServerRefusesAndCannotRenew()
        {
            OptimusCloudAccount account = new OptimusCloudAccount() { Token = new OptimusCloudAccount.OAuthToken() { AccessToken = "old", TokenType = "Bearer", RefreshToken = "r0", Expires = DateTime.UtcNow.AddHours(1) } };
            Assert.False(await account.Check());
            Assert.False(account.IsConnected);
            Assert.False(account.IsValid);
        }
    }
}

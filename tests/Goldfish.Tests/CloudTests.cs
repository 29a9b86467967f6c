using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// A small cloud server of the tests' own on 127.0.0.1 (a free port): the account calls under
    /// /api/ (the account of token "tok1" licenses ThirdLnModule), share links that name only
    /// stored files, and the account's file container at /store/files, its files kept in Blobs.
    /// </summary>
    public class CloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        public readonly ConcurrentDictionary<string, Tuple<byte[], Dictionary<string, string>>> Blobs = new ConcurrentDictionary<string, Tuple<byte[], Dictionary<string, string>>>();

        public CloudServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 gives an unused port, which is read and released so the HttpListener can take
            // it.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port;
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(root + "/");
            listener.Start();
            // Requests are answered one at a time on a pool thread.
            Task.Run(() => Serve());
        }

        /// <summary>The address the OptimusCloudServer setting names.</summary>
        public string Address
        {
            get { return root + "/api"; }
        }

        public void Dispose()
        {
            // Closing makes GetContext throw, which ends Serve.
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
                    // A failure in one answer must not stop the loop that serves the rest of the
                    // test.
                    Answer(context);
                }
                catch (Exception)
                {
                    // The client went away; the test's own assertions tell.
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            MemoryStream received = new MemoryStream();
            // The body is read in full before routing, because a blob PUT stores these same bytes.
            request.InputStream.CopyTo(received);
            string body = Encoding.UTF8.GetString(received.ToArray());
            string path = request.Url.AbsolutePath;
            string reply = null;
            byte[] content = null;
            int status = 200;
            // A code of "-1" only asks whether a second factor is needed, so no token is given.
            if (path == "/api/account/login" && body.Contains("\"code\":\"-1\""))
            {
                reply = "{\"twoFactor\":\"True\"}";
            }
            else if (path == "/api/account/login" && body.Contains("\"code\":\"123456\"") && body.Contains("\"password\":\"secret99\""))
            {
                reply = "{\"twoFactor\":\"False\",\"token\":{\"access_token\":\"tok1\",\"token_type\":\"Bearer\",\"refresh_token\":\"r1\",\"expires_in\":3600}}";
            }
            else if (path == "/api/account" && request.Headers["Authorization"] == "Bearer tok1")
            {
                // storageUri sends the client's file calls to this same server's /store/files.
                reply = "{\"id\":42,\"name\":\"Ann\",\"email\":\"ann@test\",\"type\":\"Personal\",\"storageTotal\":1000,\"storageUsed\":10,\"licensedModules\":[\"ThirdLnModule\"],\"storageUri\":\"" + root + "/store/files\"}";
            }
            else if (path == "/api/share")
            {
                // A link only to files that are there.
                JArray files = JArray.Parse(body);
                // If any requested key is missing, the reply is 404 with no body.
                bool stored = files.All(f => Blobs.ContainsKey((string)f["key"]));
                status = stored ? 200 : 404;
                reply = stored ? "{\"url\":\"" + root + "/shared?" + string.Join("&", files.Select(f => "key=" + f["key"])) + "\"}" : null;
            }
            else if (path == "/api/share/files")
            {
                // Every stored blob is listed whatever share id was asked for, under its file name
                // without the temp/ folder.
                reply = new JArray(Blobs.Keys.Select(k => new JObject { ["url"] = root + "/store/files/" + k, ["name"] = Path.GetFileName(k) })).ToString();
            }
            else if (path == "/store/files" && request.QueryString["comp"] == "list")
            {
                string prefix = request.QueryString["prefix"] ?? "";
                // The list is in Azure Blob Storage's form. An empty NextMarker makes it a single
                // page, and metadata becomes child elements.
                reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults ContainerName=\"" + root + "/store/files\"><Blobs>"
                    + string.Concat(Blobs.Where(b => b.Key.StartsWith(prefix)).Select(b => "<Blob><Name>" + b.Key + "</Name><Properties><Last-Modified>" + DateTime.UtcNow.ToString("R") + "</Last-Modified><Etag>\"1\"</Etag><Content-Length>" + b.Value.Item1.Length + "</Content-Length><BlobType>BlockBlob</BlobType></Properties><Metadata>"
                        + string.Concat(b.Value.Item2.Select(m => "<" + m.Key + ">" + m.Value + "</" + m.Key + ">")) + "</Metadata></Blob>"))
                    + "</Blobs><NextMarker /></EnumerationResults>";
                // This content type is set before the reply is written, so the ?? below keeps it.
                context.Response.ContentType = "application/xml";
            }
            else if (path.StartsWith("/store/files/"))
            {
                // A key may hold slashes, as in "temp/shared-a.mtp".
                string key = path.Substring("/store/files/".Length);
                Tuple<byte[], Dictionary<string, string>> blob;
                bool found = Blobs.TryGetValue(key, out blob);
                // "x-ms-meta-" is 10 characters, so each metadata name keeps only what follows the
                // prefix.
                Dictionary<string, string> metadata = request.Headers.AllKeys.Where(h => h.StartsWith("x-ms-meta-", StringComparison.OrdinalIgnoreCase)).ToDictionary(h => h.Substring(10), h => request.Headers[h]);
                context.Response.AddHeader("ETag", "\"1\"");
                context.Response.AddHeader("Last-Modified", DateTime.UtcNow.ToString("R"));
                if (request.HttpMethod == "PUT" && request.QueryString["comp"] == "metadata")
                {
                    status = found ? 200 : 404;
                    // Setting metadata replaces it all and keeps the content. A missing blob gets
                    // 404.
                    if (found) Blobs[key] = Tuple.Create(blob.Item1, metadata);
                }
                else if (request.HttpMethod == "PUT")
                {
                    status = 201;
                    // A PUT always overwrites, both content and metadata.
                    Blobs[key] = Tuple.Create(received.ToArray(), metadata);
                }
                else if (request.HttpMethod == "DELETE")
                {
                    status = Blobs.TryRemove(key, out blob) ? 202 : 404;
                }
                else if (!found)
                {
                    status = 404;
                }
                else
                {
                    context.Response.AddHeader("x-ms-blob-type", "BlockBlob");
                    foreach (KeyValuePair<string, string> m in blob.Item2)
                        context.Response.AddHeader("x-ms-meta-" + m.Key, m.Value);
                    // A HEAD gets the properties and metadata without the bytes.
                    content = request.HttpMethod == "GET" ? blob.Item1 : null;
                }
            }
            else
            {
                // Login with any other code or password, and any path not matched above, gets 401.
                status = 401;
            }
            context.Response.StatusCode = status;
            if (reply != null)
            {
                content = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = context.Response.ContentType ?? "application/json";
            }
            if (content != null)
            {
                context.Response.OutputStream.Write(content, 0, content.Length);
            }
            context.Response.Close();
        }
    }

    /// <summary>
    /// The cloud calls against the tests' own server.
    /// </summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own server and blobs.
        /// </summary>
        private readonly CloudServer server = new CloudServer();

        public CloudTests()
        {
            // The address is static, so it is set again for each test's server.
            OptimusCloud.ServerAddress = server.Address;
            OptimusCloud.Timeout = TimeSpan.FromSeconds(10);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void Login_AsksForTheSecondFactorThenReadsTheAccountWithItsToken()
        {
            OptimusCloud.TwoFactorState state;
            // While a second factor is needed, Login gives no account.
            Assert.Null(OptimusCloud.Login("ann@test", "secret99", out state, "-1"));
            Assert.Equal(OptimusCloud.TwoFactorState.True, state);

            OptimusCloudAccount account = OptimusCloud.Login("ann@test", "secret99", out state, "123456");
            Assert.Equal(OptimusCloud.TwoFactorState.False, state);
            Assert.NotNull(account);
            Assert.True(account.IsValid && account.IsConnected);
            Assert.Equal(42, account.Id);
            Assert.Equal(OptimusCloudAccount.Type.Personal, account.AccountType);
            Assert.Equal(new[] { "ThirdLnModule" }, account.LicensedModules);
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
            // The server accepts only tok1 and answers nothing to a renewal with r0, so the
            // account cannot be kept.
            OptimusCloudAccount account = new OptimusCloudAccount() { Token = new OptimusCloudAccount.OAuthToken() { AccessToken = "old", TokenType = "Bearer", RefreshToken = "r0", Expires = DateTime.UtcNow.AddHours(1) } };
            Assert.False(await account.Check());
            Assert.False(account.IsConnected);
            Assert.False(account.IsValid);
        }

        /// <summary>A window's context: what is posted to it runs later with it as the current context.</summary>
        private class CallerContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                // Running on a pool thread keeps GetResult on the test thread from blocking the
                // posted work.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    d(state);
                });
            }
        }

        [Fact]
        public void SharedFiles_ReachTheImport_WithTheirProgressOnTheCallersContext()
        {
            server.Blobs["temp/shared-a.mtp"] = Tuple.Create(new byte[] { 1, 2 }, new Dictionary<string, string>());
            server.Blobs["temp/shared-b.mtp"] = Tuple.Create(new byte[] { 3 }, new Dictionary<string, string>());
            CallerContext context = new CallerContext();
            ConcurrentQueue<int> reported = new ConcurrentQueue<int>();
            string[] files;
            SynchronizationContext previous = SynchronizationContext.Current;
            // The context is set before the call so that GetSharedFiles captures it.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // Main.ProcessCloudUrl (/cloud): its progress sets the popup, which only the window's
                // thread may; the paths go to DoMTPImport. A report off the context counts negative.
                files = OptimusCloud.GetSharedFiles(new Uri("noisetools://opensharedfiles/?id=s1"), x => reported.Enqueue(SynchronizationContext.Current == context ? x : -x)).GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // Progress is posted, so it may arrive after the files, and there are two of them.
            SpinWait.SpinUntil(() => reported.Count == 2, 10000);
            // Two files report 50 and then 100. A negative value would mean a report off the
            // context, and posts may run out of order.
            Assert.Equal(new[] { 50, 100 }, reported.OrderBy(x => x));
            Assert.Equal(new[] { "shared-a.mtp", "shared-b.mtp" }, files.Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(files.Single(f => f.EndsWith("shared-a.mtp"))));
        }
    }
}

namespace Goldfish.Tests
{
    /// <summary>
    /// The cloud jobs of a started core, in the core's domain (GoldfishCoreTests), against the tests'
    /// own server: the account the settings window saved is restored at the start and Main.Load's
    /// gate offers the modules that the server's account licenses; Cloud Backup's measurement is
    /// uploaded by the started sync where its share link points.
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class CloudStartTests : IDisposable
    {
        private readonly CloudServer server = new CloudServer();

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Starts the core over the Settings rows that OptimusCloudSettings writes with its own
        /// statements: the account (FinishLogin) and the backup choices, bool? values (btnOK_Click).
        /// </summary>
        private static GoldfishCore StartCore(string token, IList<string> storedLicences)
        {
            // Statics are per AppDomain, so the test domain's address is not seen here and is read
            // from this domain's data instead.
            OptimusCloud.ServerAddress = (string)AppDomain.CurrentDomain.GetData("cloud");
            return GoldfishCoreTests.StartCore(core =>
            {
                using (DBConnection connection = core.SettingsDatabase)
                {
                    // The saved account has a token but no name and no refresh token, so the name
                    // seen after the start must come from the server.
                    OptimusCloudAccount ocAccount = new OptimusCloudAccount() { Token = new OptimusCloudAccount.OAuthToken() { AccessToken = token, TokenType = "Bearer", Expires = DateTime.UtcNow.AddHours(1) }, LicensedModules = storedLicences };
                    DBCommand command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAccount', @CloudAccount)");
                    command.AddParameter("@CloudAccount", ocAccount.Encode());
                    connection.Execute(command);
                    foreach (string name in new[] { "CloudSettings", "CloudNTSettings", "CloudAuditStore", "CloudFavourites", "CloudFavAudio" })
                    {
                        DBCommand insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('" + name + "', @" + name + ")");
                        // The value is a bool? as the settings window writes it, and only
                        // CloudFavAudio is true.
                        insert.AddParameter("@" + name, (bool?)(name == "CloudFavAudio"));
                        connection.Execute(insert);
                    }
                }
            });
        }

        /// <summary>
        /// The condition under which Main.Load offers a module of ModuleController (Main.g.cs), by
        /// the module's type name (ThirdLnModule, ReverberationModule: AnalysisModuleTests).
        /// </summary>
        private static bool Offered(GoldfishCore core, string moduleTypeName)
        {
            return core.CloudAccount != null && core.CloudAccount.IsValid && core.CloudAccount.LicensedModules.Contains(moduleTypeName);
        }

        [Fact]
        public void Start_RestoresTheSavedAccount_AndMainOffersOnlyWhatTheServerLicenses()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // Saved naming a licence that the server's account does not give.
                using (GoldfishCore core = StartCore("tok1", new List<string> { "ReverberationModule" }))
                {
                    // "Ann" and the licences come from the server's account and not from the saved
                    // one.
                    Assert.Equal("Ann", core.CloudAccount.Name);
                    Assert.True(Offered(core, "ThirdLnModule"));
                    Assert.False(Offered(core, "ReverberationModule"));
                    Assert.True(core.CloudSync.IsRunning);

                    // The settings window reads its backup choices back as it wrote them.
                    using (DBConnection connection = core.SettingsDatabase)
                    using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT Name, Value FROM Settings")))
                    {
                        while (reader.Read())
                            if (reader.GetString(0) != "CloudAccount")
                                Assert.Equal(reader.GetString(0) == "CloudFavAudio", Boolean.Parse(reader.GetString(1)));
                    }
                }
            }, server.Address);
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // An account the server refuses is not restored: none, so nothing is offered.
                using (GoldfishCore core = StartCore("forged", new List<string> { "ThirdLnModule" }))
                {
                    // tok1 is refused, because the server answers forged with 401.
                    Assert.Null(core.CloudAccount);
                    Assert.False(Offered(core, "ThirdLnModule"));
                }
            }, server.Address);
        }

        private static bool WaitFor(GoldfishCore core, List<GoldfishMeasurement> measurements, CloudSync.FileStatus status)
        {
            // The loop polls once a second for up to 90 s, which leaves room for the sync's first
            // pass.
            for (int i = 0; i < 90; i++, Thread.Sleep(1000))
                if (core.CloudSync.CheckStatus(measurements).Result[0] == status)
                    return true;
            return false;
        }

        /// <summary>The share link of TreeMenu_Share; the server links only files that are stored.</summary>
        private static Uri Share(GoldfishCore core, GoldfishMeasurement m, OptimusCloud.FileType type)
        {
            return OptimusCloud.GetShareLink(core.CloudAccount, new[] { new OptimusCloud.ShareInfo() { Name = m.Name, Time = m.StartTime, UniqueId = m.UniqueId, Type = type } }).Result;
        }

        [Fact]
        public void CloudBackup_IsUploadedByTheStartedSync_WhereItsShareLinkPoints_AndCanBeRemoved()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = StartCore("tok1", null))
                {
                    int id = GoldfishCoreDataTests.Store(core, GoldfishCoreDataTests.Download(1, new DateTime(2024, 3, 5, 8, 0, 0), TimeSpan.FromMinutes(5), 80f))[0];
                    List<GoldfishMeasurement> measurements = new List<GoldfishMeasurement> { core.LoadMeasurement(id) };

                    // Cloud Backup's OK queues it; the sync's first pass (after 30 s) uploads it.
                    core.CloudSync.AddManual(measurements, false);
                    Assert.True(WaitFor(core, measurements, CloudSync.FileStatus.Manual), "not uploaded");
                    // The server links only stored files, so a link here shows the upload
                    // happened.
                    Assert.NotNull(Share(core, measurements[0], OptimusCloud.FileType.OnlyStoredPermanently));

                    // Remove from cloud takes the measurements whose status is Manual.
                    core.CloudSync.RemoveManual(measurements);
                    Assert.True(WaitFor(core, measurements, CloudSync.FileStatus.NotFound), "not removed");

                    // Shared as temporary: uploaded at once; the expiry and the link name that file.
                    core.CloudSync.AddTemporary(measurements, false).Wait();
                    Assert.Equal(CloudSync.FileStatus.Temporary, core.CloudSync.CheckStatus(measurements).Result[0]);
                    // The blob name is the measurement's UniqueId followed by ".mtp".
                    CloudMeasurementItem cti = new CloudMeasurementItem(null, "" + measurements[0].UniqueId + ".mtp", OptimusCloud.FileType.StoredAsTemp, OptimusCloud.FileReason.NowToCurrentBackup, null, "");
                    // The expiry is 25 hours from now.
                    cti.Expires = DateTime.UtcNow.AddHours(25);
                    Assert.True(OptimusCloud.UpdateExpiry(core.CloudAccount, cti));
                    Assert.NotNull(Share(core, measurements[0], OptimusCloud.FileType.StoredAsTemp));
                }
            }, server.Address);
        }
    }
}

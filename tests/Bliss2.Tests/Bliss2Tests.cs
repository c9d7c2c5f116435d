/*
 * Builds the app's services as App.ConfigureAppServices registers them on a fresh SQLite file made
 * from the upgrade scripts. Platform, geofencing, Bluetooth, secrets, two sign-in providers and
 * the REST API's HTTP handler are replaced by small in-process classes. Requests go through the
 * app's dispatcher, each in a new service scope. The sync tests call ClientSyncLogic directly
 * inside a transaction opened on the scope's database, as the sync client would. Dispose releases
 * the provider and SQLite's pooled connections before deleting the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bliss2;
using Bliss2.Sync;
using Gluon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velravo.Sync;
using Velravo.Sync.Client;
using Velravo.WebApp;
using Xunit;

namespace Bliss2.Tests
{
    /// <summary>
    /// The Bliss2 services as the app head registers them (App.ConfigureAppServices), on a new SQLite
    /// database made with the head's upgrade scripts; the platform, geofencing and the REST API are
    /// small fakes.
    /// </summary>
    public class Bliss2Tests : IDisposable
    {
        /// <summary>
        /// Records every store commit in order, so a test can check the last mutation pushed to the
        /// page. UI-thread work runs inline on the caller.
        /// </summary>
        class Platform : BlissPlatformService
        {
            public readonly List<(string, object)> Commits = new List<(string, object)>();

            public override ILogger<BlissPlatformService> Logger => null;
            public override string ApplicationName => "Bliss2";
            public override string ApplicationVersion => "1.0";
            public override string ApplicationBuild => "1";
            public override string PlatformLanguage => "en";
            public override string PlatformTimezone => "UTC";
            /// <summary>
            /// Runs the action at once and returns a completed task, so callers never wait on a UI
            /// loop.
            /// </summary>
            public override Task RunOnUiThread(Action action) { action(); return Task.CompletedTask; }
            public override Task<T> RunOnUiThread<T>(Func<T> function) => Task.FromResult(function());
            public override void ClearDatabase() { }
            public override void EnsureDatabaseExists() { }
            public override void RequestUIRefresh(object token) { }
            public override void SetKeepScreenOn(bool keepOn) { }
            public override void SetPreference(string key, string value) { }
            /// <summary>
            /// Every preference reads as unset.
            /// </summary>
            public override string GetPreference(string key) => null;
            public override void StoreCommit(string mutation, object data) => Commits.Add((mutation, data));
            public override void StoreAction(string action, object data) { }
            public override Task OpenUrlInBrowser(string url) => Task.CompletedTask;
        }

        class Geofencing : IGeofencingService
        {
            public event EventHandler<AlertTriggeredEventArgs> AlertTriggered;
            public void SetAlerts(GeofenceData[] data) { }
            /// <summary>
            /// Raises AlertTriggered for any subscriber, with this class as sender.
            /// </summary>
            public void OnAlertTriggered(AlertTriggeredEventArgs args) => AlertTriggered?.Invoke(this, args);
            public bool IsBackgroundLocationUserInformationNeeded() => false;
        }

        class NoBluetooth : IBluetoothServiceAccessor
        {
            /// <summary>
            /// Hands out no Bluetooth service at all.
            /// </summary>
            public Task<GarlaVia.Mobile.IBluetoothService> GetBluetoothService() => Task.FromResult<GarlaVia.Mobile.IBluetoothService>(null);
        }

        /// <summary>
        /// A sign-in provider whose server is down when the expired sign-in is refreshed.
        /// </summary>
        class Offline : IAuthenticationService
        {
            public string AuthenticationMethod => "offline";
            /// <summary>
            /// The sign-in succeeds but is already expired by an hour, so the next check has to
            /// refresh it.
            /// </summary>
            public Task<SigninResult> SigninAsync(SigninArguments args) => Task.FromResult(new SigninResult { UserId = "user-2", ExpiresAtUtc = DateTime.UtcNow.AddHours(-1) });
            public Task<SigninResult> SignupAsync(SigninArguments args) => Task.FromResult<SigninResult>(null);
            /// <summary>
            /// Refresh answers as if the server could not be reached, passing back the last result.
            /// </summary>
            public Task<SigninResult> RefreshAuthenitcationAsync(SigninResult last) => Task.FromResult(SigninResult.Unreachable(last));
            public Task SignoutAsync(SigninResult last) => Task.CompletedTask;
        }

        class SecretsStore : ISecretsStore
        {
            readonly ConcurrentDictionary<string, string> secrets = new ConcurrentDictionary<string, string>();
            /// <summary>
            /// A key never stored reads as null.
            /// </summary>
            public Task<string> GetSecret(string key) => Task.FromResult(secrets.TryGetValue(key, out var value) ? value : null);
            public Task PutSecret(string key, string secret) { secrets[key] = secret; return Task.CompletedTask; }
        }

        /// <summary>
        /// The REST API's register-house: answers with the house it was sent.
        /// </summary>
        class Api : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Fails the test if the app calls any API route other than register-house.
                Assert.Equal("/_api/bliss/register-house", request.RequestUri.AbsolutePath);
                // Splits the form body on "&" and "=" and URL-decodes each value. For example,
                // HouseHandle=h1&Name=Home gives HouseHandle → h1 and Name → Home.
                var form = (await request.Content.ReadAsStringAsync()).Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => WebUtility.UrlDecode(x[1]));
                var house = new { handle = form["HouseHandle"], name = form["Name"], timezone = form["Timezone"] };
                // Echoes the house back as {"result":"OK","data":{handle,name,timezone}}.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(new { result = "OK", data = house })) };
            }
        }

        /// <summary>
        /// xUnit makes a new instance of this class for each test, so each test gets its own
        /// database file.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "bliss2-" + Guid.NewGuid() + ".db");
        readonly Platform platform = new Platform();
        readonly ServiceProvider services;
        readonly Dispatcher dispatcher = App.CreateAppDispatcherBuilder().Build();

        public Bliss2Tests()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Velravo.slnx")))
                root = Path.GetDirectoryName(root);
            // Scripts are ordered by path, so they run in file-name order within the sql folder.
            var scripts = Directory.GetFiles(Path.Combine(root, "002_Velravo", "Assets", "sql"), "upgrade-*.sql").OrderBy(x => x)
                .Select(x => new DatabaseScript { Name = x, ReadAllTextAsync = () => File.ReadAllTextAsync(x) });
            // Blocks the constructor until the schema is in place, before any service touches the
            // file.
            Database.EnsureDatabaseExists(null, path, scripts).Wait();

            var collection = new ServiceCollection().AddLogging();
            App.ConfigureAppServices(collection);
            // Registrations after ConfigureAppServices redirect the app's "api" client to the Api
            // handler and set the endpoints and mock user.
            collection.AddHttpClient("api").ConfigurePrimaryHttpMessageHandler(() => new Api());
            collection.Configure<ApiServiceOptions>(o => o.EndPoint = "http://127.0.0.1/");
            collection.Configure<MockAuthenticationServiceOptions>(o => o.UserId = "user-1");
            collection.Configure<SyncClientOptions>(o => o.EndPoint = "http://127.0.0.1:1/sync");
            // Both sign-in providers are registered. The tests sign in with method "mock" (SignIn)
            // or "offline".
            collection.AddSingleton<IAuthenticationService, MockAuthenticationService>()
                .AddSingleton<IAuthenticationService, Offline>()
                .AddSingleton<ISecretsStore, SecretsStore>()
                .AddSingleton<IPlatformService>(platform)
                .AddSingleton<IGeofencingService, Geofencing>()
                .AddSingleton<IBluetoothServiceAccessor, NoBluetooth>()
                .AddSyncClient<ClientSyncLogic>()
                .AddDatabaseContext(o => o.AddModel<Bliss2.Model.Bliss2Model>(m => m.ConfigureEntities())
                    .AddModel<SyncClientModel>(m => m.ConfigureEntities()).UseSqlite("Filename=" + path));
            services = collection.BuildServiceProvider();
        }

        public void Dispose()
        {
            services.Dispose();
            // Pooled connections can keep the database file open, so they are cleared before the
            // delete.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }

        /// <summary>
        /// Signs in through the mock provider as user-1.
        /// </summary>
        Task SignIn() => services.GetRequiredService<AuthenticationService>().SigninAsync(new SigninArguments { Method = "mock", Username = "ann", Password = "pw" });

        async Task<JObject> Graph(string query, object variables = null)
        {
            // Null variables are left out, so a query without variables is sent as just
            // {"query":…}.
            var body = JsonConvert.SerializeObject(new { query, variables }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            using var scope = services.CreateScope();
            // Each request runs in its own scope, as a GET whose body carries the query.
            var res = await dispatcher.Dispatch("GET", "/_graph", new MemoryStream(Encoding.UTF8.GetBytes(body)), scope.ServiceProvider);
            var result = JObject.Parse(res.GetReasponseStreamAsString());
            // Fails at once on any GraphQL error, so callers can rely on data being present.
            Assert.Null(result["errors"]);
            return (JObject)result["data"];
        }

        [Fact]
        public async Task CheckKeepsSessionWhileServerIsUnreachable()
        {
            // The offline sign-in is expired and its refresh reports the server unreachable.
            await services.GetRequiredService<AuthenticationService>().SigninAsync(new SigninArguments { Method = "offline" });

            using var scope = services.CreateScope();
            var res = await dispatcher.Dispatch("GET", "/_command/v1/auth/check", new MemoryStream(), scope.ServiceProvider);

            // The check still reports the session as valid.
            Assert.True((bool)JObject.Parse(res.GetReasponseStreamAsString())["data"]["valid"]);
        }

        [Fact]
        public async Task NewDatabaseGivesEmptyLists()
        {
            var data = await Graph("{ devices { handle name } houses shares }");

            Assert.Empty((JArray)data["devices"]);
            // Houses and shares come back as JSON text, "[]" when empty.
            Assert.Equal("[]", (string)data["houses"]);
            Assert.Equal("[]", (string)data["shares"]);
        }

        [Fact]
        public async Task CreatedHouseIsRegisteredAndStored()
        {
            await SignIn();

            // createHouse goes through the Api handler, which echoes the house back as registered.
            await Graph("mutation ($house: HouseCreate!) { createHouse(house: $house) }",
                new { house = new { name = "Home", handle = "h1", timezone = "Europe/Rome" } });

            var houses = JArray.Parse((string)(await Graph("{ houses }"))["houses"]);
            Assert.Equal("Home", (string)houses.Single()["name"]);
        }

        /// <summary>
        /// Local changes go up as one "ALL" message; the server's payload is applied under the store
        /// lock inside the transaction the sync client holds, and the page gets the sync state.
        /// </summary>
        [Fact]
        public async Task SyncUploadsChangesAndAppliesServerPayload()
        {
            await SignIn();
            // The houses value is a JSON array passed as an escaped string argument.
            await Graph("mutation { updateHouses(userHouses: \"[{\\\"handle\\\":\\\"h1\\\"}]\") }");

            using (var scope = services.CreateScope())
            {
                var logic = scope.ServiceProvider.GetRequiredService<ClientSyncLogic>();
                // All pending local changes come as one message keyed "ALL", and its payload
                // carries house h1.
                var message = (await logic.GetSyncMessagesAsync(0)).Single();
                Assert.Equal("ALL", message.ClientOperationKey);
                Assert.Contains("h1", message.ClientPayload);

                var payload = new SyncPayload
                {
                    Houses = "[{\"handle\":\"h2\"}]",
                    Devices = new[] { new SyncDevice { Role = "OWNER", Handle = "d1", SerialNumber = "S1", Name = "Hall", Settings = "{}", HouseHandle = "h2", Tag = "BLISS2", SyncVersion = 7 } }
                };
                var db = scope.ServiceProvider.GetRequiredService<DatabaseContextAccessor>().Db;
                // The transaction is opened around ApplySyncOperation, as the sync client holds
                // one while applying.
                db.BeginTransaction();
                await logic.ApplySyncOperation(new SyncMessage { ServerSyncVersion = 7, ServerPayload = JsonConvert.SerializeObject(payload) });
                db.Commit();

                // After the server's payload is applied, nothing is left to upload.
                Assert.Empty(await logic.GetSyncMessagesAsync(0));
            }

            var data = await Graph("{ devices { handle name } houses }");
            Assert.Equal("Hall", (string)data["devices"].Single()["name"]);
            // The server's houses replaced the local h1 list as a whole.
            Assert.Equal("[{\"handle\":\"h2\"}]", (string)data["houses"]);

            // Pushing a sync state must reach the page as a setSyncState commit.
            platform.PushSyncClientState(new SyncClientState(SyncClientState.State.Default, true));
            Assert.Equal("setSyncState", platform.Commits.Last().Item1);
        }

        /// <summary>
        /// A server payload that fails half-way is undone, and only that: the sync client's own
        /// transaction, which holds it, still commits what it wrote.
        /// </summary>
        [Fact]
        public async Task FailedPayloadIsUndoneInsideTheSyncTransaction()
        {
            await SignIn();
            var payload = new SyncPayload
            {
                Devices = new[]
                {
                    new SyncDevice { Role = "OWNER", Handle = "d2", SerialNumber = "S2", Name = "Kitchen", Settings = "{}", HouseHandle = "h1", Tag = "BLISS2", SyncVersion = 3 },
                    new SyncDevice { Role = "OWNER", SerialNumber = "S3", Name = "No handle", Settings = "{}", HouseHandle = "h1", Tag = "BLISS2", SyncVersion = 3 },
                }
            };

            using (var scope = services.CreateScope())
            {
                var logic = scope.ServiceProvider.GetRequiredService<ClientSyncLogic>();
                var db = scope.ServiceProvider.GetRequiredService<DatabaseContextAccessor>().Db;
                db.BeginTransaction();
                // Written in the same transaction before the payload, so it shows what the sync
                // client's own work keeps.
                await db.InsertAsync(new SyncOperation { Id = "op-1", Status = "SYNC", Stamp = DateTime.UtcNow.ToString("o") });
                await logic.ApplySyncOperation(new SyncMessage { ServerSyncVersion = 3, ServerPayload = JsonConvert.SerializeObject(payload) });
                db.Commit();
                // The operation survived the commit.
                Assert.NotNull(await db.LoadAsync<SyncOperation>("op-1"));
            }

            // d2 is gone as well, so the whole payload was undone.
            Assert.Empty((JArray)(await Graph("{ devices { handle } }"))["devices"]);
        }
    }
}

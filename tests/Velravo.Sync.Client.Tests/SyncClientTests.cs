/*
 * Tests the sync client against a SignalR hub hosted in the test process, using one Sqlite file
 * per test for the client's sync_operations table and the applied table the delegate writes to.
 * One Probe instance is registered in both the hub's container and the client's, so the test, the
 * hub and each delegate share its queue, semaphore and captured messages. Each test queues
 * outgoing messages on the probe and starts the client loop with the stop token. It then triggers
 * a pass with Connect or Sync, waits on a probe signal, and cancels and awaits the loop before
 * reading the rows back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gluon;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velravo.Sync;
using Velravo.Sync.Client;
using Xunit;

namespace Velravo.Sync.Client.Tests
{
    /// <summary>
    /// What the hub and the delegate saw, shared by the test, the hub and each delegate instance.
    /// </summary>
    public class Probe
    {
        /// <summary>
        /// GetClientId returns this, so the test can compare it with the ClientId the hub received
        /// in the init and sync messages.
        /// </summary>
        public readonly Guid ClientId = Guid.NewGuid();
        /// <summary>
        /// Each GetSyncMessagesAsync call takes one batch; when the queue is empty it returns an
        /// empty array.
        /// </summary>
        public readonly Queue<SyncMessage[]> Outgoing = new Queue<SyncMessage[]>();
        /// <summary>
        /// Released on every GetSyncMessagesAsync call, so awaiting it tells the test that a pass
        /// has asked for messages.
        /// </summary>
        public readonly SemaphoreSlim Requested = new SemaphoreSlim(0);
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from continuing inline on the
        /// thread that completes it inside ApplySyncOperation.
        /// </summary>
        public readonly TaskCompletionSource<SyncMessage> Applied = new TaskCompletionSource<SyncMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set by the hubs and read by the test once the loop has stopped, or polled while it runs.
        /// </summary>
        public InitMessage Init;
        public SyncMessage Sent;
    }

    /// <summary>
    /// Answers each SyncRequest with a SYNC reply, as the server does.
    /// </summary>
    public class SyncHub : Hub
    {
        readonly Probe probe;

        public SyncHub(Probe probe) => this.probe = probe;

        public void InitRequest(InitMessage message) => probe.Init = message;

        public Task SyncRequest(SyncMessage message)
        {
            probe.Sent = message;
            // The reply goes only to the calling connection and echoes ClientOperationId; the test
            // asserts on version 7 and this payload.
            return Clients.Caller.SendAsync("SyncRequest", new SyncMessage
            {
                ClientOperationId = message.ClientOperationId,
                Status = "SYNC",
                ServerPayload = "{\"houses\":\"[]\"}",
                ServerSyncVersion = 7,
                Stamp = DateTime.UtcNow.ToString("o")
            });
        }
    }

    /// <summary>
    /// Takes each SyncRequest and has not answered yet, as a slow server.
    /// </summary>
    public class SlowSyncHub : Hub
    {
        readonly Probe probe;

        public SlowSyncHub(Probe probe) => this.probe = probe;

        public void InitRequest(InitMessage message) => probe.Init = message;

        /// <summary>
        /// Records the message and never replies, so the operation stays unanswered for the rest of
        /// the test.
        /// </summary>
        public void SyncRequest(SyncMessage message) => probe.Sent = message;
    }

    /// <summary>
    /// Applies the server payload inside its own Gluon transaction, as the apps' delegates do
    /// under their store lock.
    /// </summary>
    public class TestSyncDelegate : SyncClientDelegate
    {
        readonly DatabaseContext db;
        readonly Probe probe;

        public TestSyncDelegate(DatabaseContextAccessor dbAccessor, Probe probe)
        {
            this.db = dbAccessor.Db;
            this.probe = probe;
        }

        public override Task<string> GetAccessToken() => Task.FromResult("token");
        public override Task<Guid> GetClientId() => Task.FromResult(probe.ClientId);
        public override Task PropagateSyncOperations(IReadOnlyList<SyncMessage> messages) => Task.CompletedTask;

        public override Task<IEnumerable<SyncMessage>> GetSyncMessagesAsync(long syncVersion)
        {
            // A queued batch is handed out once; later passes get nothing unless the test queues
            // more.
            var messages = probe.Outgoing.Count > 0 ? probe.Outgoing.Dequeue() : new SyncMessage[0];
            probe.Requested.Release();
            return Task.FromResult<IEnumerable<SyncMessage>>(messages);
        }

        public override async Task ApplySyncOperation(SyncMessage message)
        {
            // The insert runs inside the delegate's own transaction on the context captured in the
            // constructor.
            db.BeginTransaction();
            await db.ExecuteNonQueryAsync("INSERT INTO applied (payload) VALUES ({0})", message.ServerPayload);
            db.Commit();
            // The first test expects the stored row to read DONE once this has run.
            message.Status = "DONE";
            // TrySetResult keeps only the first applied message; later ones leave the task
            // unchanged.
            probe.Applied.TrySetResult(message);
        }
    }

    public class SyncClientTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own database file.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid() + ".db");
        readonly Probe probe = new Probe();
        /// <summary>
        /// Caps each test's waits and the client loop at 30 seconds.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        ServiceProvider services;

        public void Dispose()
        {
            services?.Dispose();
            // Pooled Sqlite connections can hold the file open, so the pools are cleared before
            // the delete.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }

        /// <summary>A hub of type THub at /sync on a free local port, sharing the probe.</summary>
        async Task<WebApplication> StartHub<THub>() where THub : Hub
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the OS choose a free port; app.Urls then reports the address actually
            // bound.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            builder.Services.AddSignalR();
            builder.Services.AddSingleton(probe);
            var app = builder.Build();
            app.MapHub<THub>("/sync");
            await app.StartAsync();
            return app;
        }

        ISyncClient CreateClient(string endPoint, int timeout = 60)
        {
            // Kept in a field so Db, Operations and Dispose use the same provider and database.
            services = new ServiceCollection()
                .AddLogging()
                .AddSingleton(probe)
                .AddDatabaseContext(o => o.AddModel<SyncClientModel>(m => m.ConfigureEntities()).UseSqlite("Filename=" + path))
                .Configure<SyncClientOptions>(o => { o.EndPoint = endPoint; o.Timeout = timeout; })
                .AddSyncClient<TestSyncDelegate>()
                .BuildServiceProvider();
            // The tables are created before the client is started, so its first pass finds them.
            Db(@"CREATE TABLE sync_operations (id TEXT PRIMARY KEY, operation_key TEXT, client_sync_version INTEGER NOT NULL,
                server_sync_version INTEGER, is_from_server INTEGER NOT NULL DEFAULT 0, client_payload TEXT, server_payload TEXT,
                stamp TEXT NOT NULL, status TEXT);
                CREATE TABLE applied (payload TEXT)");
            return services.GetRequiredService<ISyncClient>();
        }

        void Db(string sql)
        {
            using var scope = services.CreateScope();
            // Each call opens its own scope and blocks until the statement completes.
            scope.ServiceProvider.GetRequiredService<DatabaseContext>().ExecuteNonQueryAsync(sql).Wait();
        }

        List<SyncOperation> Operations()
        {
            using var scope = services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<DatabaseContext>()
                .ExecuteQueryAsync<SyncOperation>("SELECT * FROM sync_operations").Result.ToList();
        }

        [Fact]
        public async Task SendsQueuedOperationToHubAndAppliesSyncReply()
        {
            await using var app = await StartHub<SyncHub>();

            var client = CreateClient(app.Urls.First() + "/sync");
            var operationId = Guid.NewGuid().ToString();
            probe.Outgoing.Enqueue(new[] { new SyncMessage { ClientOperationId = operationId, ClientOperationKey = "ALL", ClientPayload = "{\"devices\":[]}" } });

            // The loop runs until the token is cancelled; cancelling and awaiting it below stops
            // it before any rows are read.
            var run = client.Start(stop.Token);
            await client.Connect(true);
            var applied = await probe.Applied.Task.WaitAsync(stop.Token);
            stop.Cancel();
            await run;

            Assert.Equal(probe.ClientId, probe.Init.ClientId);
            // The hub sees the operation as ACTIVE, carrying the client id from the probe.
            Assert.Equal((operationId, "ALL", "{\"devices\":[]}", "ACTIVE", probe.ClientId),
                (probe.Sent.ClientOperationId, probe.Sent.ClientOperationKey, probe.Sent.ClientPayload, probe.Sent.Status, probe.Sent.ClientId));
            Assert.Equal((operationId, 7L, "{\"houses\":\"[]\"}"), (applied.ClientOperationId, applied.ServerSyncVersion, applied.ServerPayload));
            var row = Assert.Single(Operations());
            Assert.Equal((operationId, "DONE", 7L), (row.Id, row.Status, row.ServerSyncVersion));
            using var scope = services.CreateScope();
            Assert.Equal(new[] { "{\"houses\":\"[]\"}" }, await scope.ServiceProvider.GetRequiredService<DatabaseContext>().ExecuteQueryAsync<string>("SELECT payload FROM applied"));
        }

        [Fact]
        public async Task OperationQueuedLongAgoIsNotTimedOutAtOnceAfterSending()
        {
            await using var app = await StartHub<SlowSyncHub>();

            // Queued a minute ago while offline; passes run every second.
            var client = CreateClient(app.Urls.First() + "/sync", timeout: 1);
            // The stamp is a minute old, far beyond the one-second timeout if age were counted
            // from queuing.
            Db($"INSERT INTO sync_operations (id, operation_key, client_sync_version, client_payload, stamp, status) VALUES ('a', 'ALL', 0, 'p', '{DateTime.UtcNow.AddMinutes(-1):o}', 'ACTIVE')");

            var run = client.Start(stop.Token);
            await client.Connect(false);
            while (probe.Sent == null) await Task.Delay(50, stop.Token);
            // Later passes, well within the 5 s pending timeout counted from the send.
            await Task.Delay(2500);
            stop.Cancel();
            await run;

            var row = Assert.Single(Operations());
            // Still PENDING, not timed out: the timeout runs from the send, not from the stamp.
            Assert.Equal(("a", "PENDING"), (row.Id, row.Status));
        }

        [Fact]
        public async Task RequeuedKeyTakesNewIdAndWaitingRowsNeedNoCheckRow()
        {
            // No hub is started, so nothing answers at this address; only local queuing is
            // exercised.
            var client = CreateClient("http://127.0.0.1:1/sync");
            Db("INSERT INTO sync_operations (id, operation_key, client_sync_version, client_payload, stamp, status) VALUES ('a', 'ALL', 0, 'old', '2024-01-01T00:00:00.0000000Z', 'ACTIVE')");
            // Same key ALL as row "a" but a new id and payload.
            probe.Outgoing.Enqueue(new[] { new SyncMessage { ClientOperationId = "b", ClientOperationKey = "ALL", ClientPayload = "new" } });

            var run = client.Start(stop.Token);
            await client.Sync();
            // Waiting here ensures the pass has taken the queued batch before the next Sync.
            await probe.Requested.WaitAsync(stop.Token);
            // Nothing new: row "b" still waits, so no check row is armed.
            await client.Sync();
            await probe.Requested.WaitAsync(stop.Token);
            stop.Cancel();
            await run;

            var row = Assert.Single(Operations());
            // Only "b" remains: the requeued key replaced row "a", taking the new id and payload.
            Assert.Equal(("b", "new", "ACTIVE"), (row.Id, row.ClientPayload, row.Status));
        }
    }
}

/*
 * Keeps a local sync_operations table in step with a SignalR sync hub, using a TDelegate from each
 * DI scope for tokens, client id and payloads. Start runs two loops together: a request loop that
 * turns the delegate's messages into ACTIVE rows, or re-arms a check row when nothing is queued,
 * and a processing loop that reconnects, sends one ACTIVE row at a time, applies rows the server
 * pushed as SYNC, finishes server replies and times out stale PENDING rows. Server replies arrive
 * through the hub's "SyncRequest" handler, which writes them into the table and wakes the
 * processing loop. The loops share only the database and two single-slot semaphores: Sync signals
 * the request loop and WakeUp signals the processing loop. Each database pass runs in one
 * transaction that commits only at its end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Gluon;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Velravo.Sync.Client
{
    public class SyncClient<TDelegate> : ISyncClient where TDelegate : ISyncClientDelegate
    {
        /// <summary>
        /// Backing delegate for StateChanged; raised from the processing loop and the
        /// connection-closed handler with progress, connection flag and the in-memory operation
        /// list.
        /// </summary>
        private EventHandler<SyncClientState> stateChanged;

        /// <summary>
        /// Maximum count of both semaphores, so any number of signals given before a loop wakes
        /// collapse into one pass.
        /// </summary>
        const int MaxAwakeCalls = 1;
        /// <summary>
        /// Pause after each request pass; Sync calls made during it leave one signal, which
        /// produces a single further pass.
        /// </summary>
        const int SyncDebounceIntervalMs = 250;
        /// <summary>
        /// Id of the single check row that asks the server for news when there is nothing to send;
        /// replies carrying this id are treated specially in HandleSyncRequest.
        /// </summary>
        private static readonly string EmptyOperationId = Guid.Empty.ToString();

        public HubConnection Connection { get; set; }
        public event EventHandler<SyncClientState> StateChanged
        {
            add
            {
                // Adding the same handler twice is ignored, so a subscriber is never invoked twice
                // for one state change.
                if (stateChanged == null || !stateChanged.GetInvocationList().Contains(value))
                {
                    stateChanged += value;
                }
            }
            remove
            {
                stateChanged -= value;
            }
        }

        private readonly object connectionLock = new object();
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<ISyncClient> logger;
        private readonly SyncClientOptions options;
        /// <summary>
        /// Starts at zero so the processing loop waits until WakeUp or its timeout; capped at
        /// MaxAwakeCalls.
        /// </summary>
        private readonly SemaphoreSlim awakeSemaphore = new SemaphoreSlim(0, MaxAwakeCalls);
        /// <summary>
        /// Starts at zero so the request loop does nothing until Sync is called.
        /// </summary>
        private readonly SemaphoreSlim syncRequestSemaphore = new SemaphoreSlim(0, MaxAwakeCalls);

        public SyncClient(IServiceProvider serviceProvider, IOptions<SyncClientOptions> options, ILogger<ISyncClient> logger)
        {
            // Both the wrapper and its Value are required; the options feed the endpoint, the
            // timeouts and the InitRequest fields.
            if (options == null || options.Value == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger;

            // Options are assigned before validation, so a failed Validate is only logged and the
            // instance is still built.
            try
            {
                this.options = options.Value;
                this.options.Validate();
            }
            catch
            {
                logger.LogError("Error while validating SyncClientOptions: disabling sync");
            }
        }

        public async Task Start(CancellationToken cancellationToken)
        {
            try
            {
                // Both loops run until the token is cancelled; an exception escaping either is
                // logged here instead of reaching the caller.
                await Task.WhenAll(
                    SyncLoop(cancellationToken),
                    SyncRequestLoop(cancellationToken));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception while starting SyncClient");
            }
        }

        public async Task Connect(bool syncOnConnect)
        {
            // The lock makes sure only one HubConnection is built and only one set of handlers is
            // registered on it.
            lock (connectionLock)
            {
                if (Connection == null)
                {
                    logger.LogDebug("Setting up connection to sync hub: created new connection");
                    Connection = new HubConnectionBuilder()
                        .WithUrl(this.options.EndPoint, options =>
                        {
                            // Each token request opens its own scope and asks the delegate for a
                            // fresh token, so no token is cached here.
                            options.AccessTokenProvider = async () =>
                            {
                                using var scope = serviceProvider.CreateScope();
                                var dataSync = scope.ServiceProvider.GetRequiredService<TDelegate>();
                                return await dataSync.GetAccessToken();
                            };
                        })
                        .Build();

                    // Closed only reports an Idle, disconnected state; reconnection is left to
                    // ProcessSyncOperations, which retries whenever Connection is set but not
                    // connected.
                    Connection.Closed += HandleConnectionClosed;
                    // Server replies and pushes arrive through HandleSyncRequest, which stores
                    // them and wakes the processing loop.
                    Connection.On<SyncMessage>("SyncRequest", HandleSyncRequest);
                }
                else
                {
                    logger.LogDebug("Setting up connection to sync hub: connection already exists");
                }
            }

            // Started only from Disconnected; a connection that is already connected or still
            // connecting is left alone.
            if (Connection != null && Connection.State == HubConnectionState.Disconnected)
            {
                using var scope = serviceProvider.CreateScope();
                var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();
                await CreateConnection(syncDelegate, CancellationToken.None);
                if (syncOnConnect)
                {
                    // Sync only signals the request loop; it does not wait for the queued messages
                    // to be stored.
                    await this.Sync();
                }
            }

            // Wakes the processing loop even when no new connection was started, so it rechecks
            // the queue at once.
            WakeUp();
        }

        public async Task Disconnect()
        {
            logger.LogDebug("Disconnecting from sync hub");

            // Connection is detached under the lock and stopped outside it, so the lock is never
            // held across an await.
            HubConnection connection = null;
            lock (connectionLock)
            {
                if (Connection != null)
                {
                    connection = Connection;
                }

                // With Connection null, ProcessSyncOperations no longer tries to reconnect and
                // skips sending until Connect builds a new connection.
                Connection = null;
            }

            if (connection != null && connection.State == HubConnectionState.Connected)
            {
                await connection.StopAsync();
                logger.LogDebug("Connection to sync hub stopped");
            }
        }

        public Task Sync()
        {
            // Checking the count and releasing under one lock keeps the count at most 1; releasing
            // a full SemaphoreSlim would throw SemaphoreFullException.
            lock (syncRequestSemaphore)
            {
                if (syncRequestSemaphore.CurrentCount == 0)
                {
                    syncRequestSemaphore.Release();
                }
            }

            return Task.CompletedTask;
        }

        private async Task SyncRequestLoop(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Waits for a Sync signal; cancellation surfaces as OperationCanceledException
                    // and ends the loop through the catch blocks below.
                    await syncRequestSemaphore.WaitAsync(cancellationToken);

                    await SyncRequestImpl();

                    // Debounce: a burst of Sync calls during this delay ends in a single signal
                    // and one more pass instead of one pass per call.
                    await Task.Delay(SyncDebounceIntervalMs);
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("SyncRequestLoop: stop requested: shutting down");
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("SyncRequestLoop: stop requested: shutting down");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception in SyncRequestLoop");
            }
        }

        /// <summary>
        /// Moves the delegate's outgoing messages into sync_operations in one transaction, then
        /// wakes the processing loop; any failure is logged and the transaction is rolled back.
        /// </summary>
        private async Task SyncRequestImpl()
        {
            try
            {
                using var scope = serviceProvider.CreateScope();

                var db = scope.ServiceProvider.GetRequiredService<DatabaseContextAccessor>()?.Db;
                var transaction = db.BeginTransaction();
                try
                {
                    var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();

                    // The client's version is the highest server version stored so far, or 0 on an
                    // empty table; every message stored in this pass is tagged with it.
                    var clientSyncVersion = (long)await db.ExecuteScalarAsync(@"
                            SELECT coalesce(max(server_sync_version), 0) FROM sync_operations");
                    var operationsCount = 0;

                    var messages = await syncDelegate.GetSyncMessagesAsync(clientSyncVersion);
                    logger.LogInformation("SyncDelegate returned {Count} messages", messages.Count());
                    foreach (var message in messages)
                    {
                        logger.LogDebug("Processing message {Id}/{Key}: size = {Size}",
                            message.ClientOperationId,
                            message.ClientOperationKey,
                            message.ClientPayload?.Length);

                        // A message with a key replaces the ACTIVE row holding that key, so
                        // repeated edits of one item that has not been sent yet stay a single
                        // queued operation.
                        SyncOperation existing = null;
                        // Load existing operation if exists
                        if (message.ClientOperationKey != null)
                        {
                            existing = (await db.ExecuteQueryAsync<SyncOperation>(
                                @"SELECT * FROM sync_operations WHERE operation_key = {0} AND status = {1}", 
                                message.ClientOperationKey,
                                "ACTIVE")).SingleOrDefault();
                        }
                    
                        // Stamp decides send order, since the processing loop sends the ACTIVE row
                        // with the lowest Stamp first; messages without one get the current UTC
                        // time in round-trip format.
                        var stamp = message.Stamp ?? DateTime.UtcNow.ToString("o");
                        if (existing == null)
                        {
                            await db.InsertAsync(new SyncOperation
                            {
                                Id = message.ClientOperationId ?? Guid.NewGuid().ToString(),
                                ClientSyncVersion = clientSyncVersion,
                                ClientPayload = message.ClientPayload,
                                OperationKey = message.ClientOperationKey,
                                Status = message.Status ?? "ACTIVE",
                                Stamp = stamp
                            });
                        }
                        else
                        {
                            // The old row is deleted and reinserted under the message's id, or a
                            // new GUID, with the new payload and version; its key and status carry
                            // over.
                            await db.DeleteAsync(existing);
                            existing.Id = message.ClientOperationId ?? Guid.NewGuid().ToString();
                            existing.ClientSyncVersion = clientSyncVersion;
                            existing.ClientPayload = message.ClientPayload;
                            existing.Stamp = stamp;

                            await db.InsertAsync(existing);
                        }

                        operationsCount++;
                    }

                    // Counts rows still waiting to be sent or answered, including the check row if
                    // it is ACTIVE.
                    var pending = await db.ExecuteScalarAsync(@"
                            SELECT COUNT(*) FROM sync_operations WHERE status IN ({0}, {1})",
                        "ACTIVE",
                        "PENDING") as long?;

                    // Only when nothing new was queued and nothing is outstanding is the check row
                    // re-armed. Example: 0 messages and 0 ACTIVE or PENDING rows set the check row
                    // ACTIVE at the current version, so the next pass asks the server for changes
                    // since it.
                    if (operationsCount == 0 && pending.GetValueOrDefault() == 0)
                    {
                        var operation = await GetCheckOperation(db);

                        operation.ClientSyncVersion = clientSyncVersion;
                        operation.ServerPayload = null;
                        operation.Status = "ACTIVE";
                        operation.Stamp = DateTime.UtcNow.ToString("o");

                        await db.UpdateAsync(operation);
                        logger.LogDebug("Added check message {Id}", operation.Id);
                    }

                    // Setting transaction to null after Commit keeps the finally block from
                    // rolling back a committed transaction.
                    db.Commit();
                    transaction = null;
                }
                finally
                {
                    if (transaction != null) db.Rollback();
                }

                // Reached only after a commit, so the processing loop wakes with the new rows
                // visible.
                WakeUp();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception");
            }
        }

        /// <summary>
        /// Loads the check row by its fixed id, inserting it as ACTIVE at version 0 the first time,
        /// so callers always get a stored row to update.
        /// </summary>
        private async Task<SyncOperation> GetCheckOperation(DatabaseContext db)
        {
            var operation = await db.LoadAsync<SyncOperation>(EmptyOperationId);
            if (operation == null)
            {
                operation = new SyncOperation
                {
                    Id = EmptyOperationId,
                    ClientSyncVersion = 0,
                    Status = "ACTIVE",
                    Stamp = DateTime.UtcNow.ToString("o")
                };

                await db.InsertAsync(operation);
            }

            return operation;
        }

        private async Task SyncLoop(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // One pass runs before the first wait, so work left in the table from an earlier
                // run is handled at start.
                await ProcessSyncOperations(cancellationToken);

                while (!cancellationToken.IsCancellationRequested)
                {
                    logger.LogTrace("SyncLoop: Waiting on semaphore: count = {AwakeSemaphoreCount}",
                        awakeSemaphore.CurrentCount);

                    // Timeout is in seconds; for example 30 becomes 30000 ms. Either a WakeUp
                    // signal or the timeout leads to a pass, so reconnection and PENDING timeouts
                    // are still checked when nothing signals.
                    await awakeSemaphore.WaitAsync(options.Timeout * 1_000, cancellationToken);

                    await ProcessSyncOperations(cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("SyncLoop: stop requested: shutting down");
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("SyncLoop: stop requested: shutting down");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception in SyncClient main loop");
            }
            finally
            {
                // Whichever way the loop ends, the hub connection is stopped and Connection
                // cleared.
                await Disconnect();
            }
        }

        /// <summary>
        /// Returns true only if the connection started and the InitRequest with the client id and
        /// the options' platform, model and build was sent; any failure is logged and gives false.
        /// </summary>
        private async Task<bool> CreateConnection(TDelegate syncDelegate, CancellationToken cancellationToken)
        {
            var isConnected = false;
            try
            {
                logger.LogDebug("Connecting to sync hub");
                await Connection.StartAsync(cancellationToken);
                isConnected = Connection.State == HubConnectionState.Connected;

                if (isConnected)
                {
                    var clientId = await syncDelegate.GetClientId();
                    await Connection.SendAsync("InitRequest", new InitMessage()
                    {
                        ClientId = clientId,
                        ClientPlatform = options.ClientPlatform,
                        ClientModel = options.ClientModel,
                        ClientBuild = options.ClientBuild
                    }, cancellationToken);
                    logger.LogDebug("Sync client connected and initialized using client id {ClientId}", clientId);
                }
            }
            catch (Exception ex)
            {
                logger.LogInformation("Cannot connect to sync hub; skipping outgoing operations");
                // Socket errors are the usual result of an unreachable hub and are logged without
                // their exception; other failures also get a debug entry with details.
                if (!(ex.InnerException is SocketException))
                {
                    logger.LogDebug(ex, "Exception during connection to sync hub");
                }

                isConnected = false;
            }

            return isConnected;
        }

        /// <summary>
        /// One pass over open operations in one transaction. Step order matters because each step
        /// changes the statuses in the in-memory list that later filters read.
        /// </summary>
        private async Task ProcessSyncOperations(CancellationToken cancellationToken)
        {
            var isConnected = Connection?.State == HubConnectionState.Connected;
            logger.LogDebug("Processing sync operations: connected = {IsConnected}, connection = {Connection}",
                isConnected, Connection?.GetHashCode());

            using var scope = serviceProvider.CreateScope();

            var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();
            // Reconnection is attempted only when a connection object exists; after Disconnect,
            // Connection is null and the pass runs offline.
            if (!isConnected && Connection != null)
            {
                isConnected = await CreateConnection(syncDelegate, cancellationToken);
                stateChanged?.Invoke(this, new SyncClientState(
                    SyncClientState.State.Idle, isConnected,
                    null, null, null));
            }

            var db = scope.ServiceProvider.GetRequiredService<DatabaseContextAccessor>().Db;
            var transaction = db.BeginTransaction();
            try
            {
                // Loads every open status ordered by server version, then client version, then id,
                // so server pushes are applied in version order.
                var operations = (await db.ExecuteQueryAsync<SyncOperation>(@"
                            SELECT * FROM sync_operations
                            WHERE status IN ({0}, {1}, {2}, {3}, {4})
                            ORDER BY server_sync_version, client_sync_version, id",
                    cancellationToken,
                    "ACTIVE",
                    "SYNC",
                    "PENDING",
                    "PENDING:DONE",
                    "PENDING:ERROR-CONFLICT")).ToList();

                // Lazy so that PropagateSyncOperations is called only when at least one server
                // operation produced a message.
                var syncOperationsResponseMessages = new Lazy<List<SyncMessage>>();

                // Offline with only ACTIVE rows, or none at all, there is nothing local to do; the
                // early return leaves the transaction to the finally block, which rolls it back
                // without changes.
                if (!isConnected && operations.All(x => x.Status == "ACTIVE"))
                {
                    logger.LogDebug("Not connected to sync hub; skipping {Count} outgoing operations",
                        operations.Count);
                    stateChanged?.Invoke(this, new SyncClientState(
                        SyncClientState.State.Idle, isConnected, 
                        operations, null, null));
                    return;
                }
                else
                {
                    stateChanged?.Invoke(this, new SyncClientState(
                        SyncClientState.State.Synching, isConnected,
                        operations, null, null));
                }

                // Update incoming operations status
                foreach (var operation in operations.Where(x =>
                             x.Status == "PENDING:DONE" || x.Status == "PENDING:ERROR-CONFLICT"))
                {
                    // The ClientDone or ClientConflict event is raised while the row still shows
                    // its PENDING: status; the status is changed right after.
                    stateChanged?.Invoke(this, new SyncClientState(
                        operation.Status == "PENDING:DONE"
                            ? SyncClientState.State.ClientDone
                            : SyncClientState.State.ClientConflict, isConnected,
                        operations, operation.Id, operation.OperationKey));

                    // Server replies are stored as PENDING:DONE or PENDING:ERROR-CONFLICT by
                    // HandleSyncRequest and become final here, so each reply is reported exactly
                    // once by this loop.
                    operation.Status = operation.Status == "PENDING:DONE"
                        ? "DONE"
                        : "ERROR-CONFLICT";

                    await db.UpdateAsync(operation);
                }

                // Process sync operations from server
                foreach (var operation in operations.Where(x => x.Status == "SYNC"))
                {
                    logger.LogDebug("Processing sync operation {Id}/{SyncVersion} from server",
                        operation.Id, operation.ServerSyncVersion);

                    stateChanged?.Invoke(this, new SyncClientState(
                        SyncClientState.State.ServerReceived, isConnected,
                        operations, operation.Id, operation.OperationKey));

                    // Server pushes are applied even while offline, since HandleSyncRequest has
                    // already stored them as SYNC rows.
                    var message = await ProcessSyncOperationFromServer(scope, db, operation, cancellationToken);

                    stateChanged?.Invoke(this, new SyncClientState(
                        SyncClientState.State.ServerSynched, isConnected,
                        operations, operation.Id, operation.OperationKey));

                    if (message != null)
                    {
                        syncOperationsResponseMessages.Value.Add(message);
                    }
                }

                // Update timed out operations
                foreach (var operation in operations.Where(x => x.Status == "PENDING"
                                                                && (DateTime.Now - DateTime.Parse(x.Stamp))
                                                                .TotalSeconds > options.PendingTimeout))
                {
                    operation.Status = "ERROR-TIMEOUT";
                    await db.UpdateAsync(operation);
                    stateChanged?.Invoke(this, new SyncClientState(
                        SyncClientState.State.ClientErrorTimeout, isConnected,
                        operations, operation.Id, operation.OperationKey));
                }

                // New sync for operations from client
                // Only if there's no pending operations in queue...
                if (isConnected && operations.Where(x => x.Status == "PENDING").Count() == 0)
                {
                    // Lowest Stamp first; stamps written in round-trip format sort as text in time
                    // order.
                    var operation = operations.Where(x => x.Status == "ACTIVE")
                        .OrderBy(x => x.Stamp)
                        .FirstOrDefault();

                    if (operation != null)
                    {
                        logger.LogDebug("Processing sync operation {Id}/{SyncVersion} from client",
                                operation.Id, operation.ClientSyncVersion);

                        await ProcessSyncOperationFromClient(scope, db, operation, cancellationToken);

                        stateChanged?.Invoke(this, new SyncClientState(
                            SyncClientState.State.ClientSent, isConnected,
                            operations, operation.Id, operation.OperationKey));
                    }
                }

                // Inform sync delegate that sync is done
                var finalState = new SyncClientState(
                    SyncClientState.State.Idle, isConnected,
                    operations, null, null);
                stateChanged?.Invoke(this, finalState);

                // Server messages reach the delegate only when the final state reports IsSynched
                // and this pass applied at least one server operation.
                if (finalState.IsSynched && syncOperationsResponseMessages.IsValueCreated)
                {
                    await syncDelegate.PropagateSyncOperations(syncOperationsResponseMessages.Value);
                }

                db.Commit();
                transaction = null;
            }
            finally
            {
                if (transaction != null) db.Rollback();
            }
        }

        /// <summary>
        /// Sends one ACTIVE row: version and client id are set, the delegate may skip or rewrite
        /// the message, the row turns PENDING with a fresh stamp, and the message goes to the hub.
        /// </summary>
        private async Task ProcessSyncOperationFromClient(IServiceScope scope, DatabaseContext db,
            SyncOperation operation, CancellationToken cancellationToken)
        {
            var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();

            // The outgoing message is tagged with the highest server version seen so far, the same
            // rule SyncRequestImpl uses.
            operation.ClientSyncVersion = (long)await db.ExecuteScalarAsync(@"
                SELECT coalesce(max(server_sync_version), 0) FROM sync_operations");
            var message = operation.CreateSyncMessage(await syncDelegate.GetClientId());

            var response = await syncDelegate.UpdateSyncMessageAsync(message);
            // A skipped message leaves the row unchanged in the table, so it is still ACTIVE and
            // is offered again on a later pass.
            if (response == SyncMessageProcessing.Skip)
            {
                logger.LogDebug("Skipping message {Id}/{Key}", message.ClientOperationId, message.ClientOperationKey);
                return;
            }

            try
            {
                // The row is marked PENDING before sending; if the send fails, the exception rolls
                // back the transaction in ProcessSyncOperations, so the row stays ACTIVE in the
                // table.
                operation.Status = "PENDING";
                operation.Stamp = DateTime.UtcNow.ToString("o");
                await db.UpdateAsync(operation);

                logger.LogDebug("Sending operation {SyncVersion}/{OperationId} to server: size = {Size}",
                    message.ClientSyncVersion, message.ClientOperationId, message.ClientPayload?.Length);
                // Don't send server response payload
                message.ServerPayload = null;
                await Connection.SendAsync("SyncRequest", message, cancellationToken);

                // Commit and Rollback tell the delegate whether the message left, so it can
                // release or restore whatever it reserved for it.
                await syncDelegate.ReleaseSyncMessageAsync(message, SyncMessageProcessing.Commit);
            }
            catch
            {
                await syncDelegate.ReleaseSyncMessageAsync(message, SyncMessageProcessing.Rollback);
                // Rethrown so the surrounding transaction is rolled back; the exception then
                // leaves ProcessSyncOperations and ends SyncLoop through its general catch.
                throw;
            }
        }

        /// <summary>
        /// Builds a message from a stored server row and hands SYNC messages to the delegate; if
        /// the delegate changes the message's status, that status is written back to the row.
        /// </summary>
        private async Task<SyncMessage> ProcessSyncOperationFromServer(IServiceScope scope, DatabaseContext db,
            SyncOperation operation, CancellationToken cancellationToken)
        {
            SyncMessage message = operation.CreateSyncMessage();
            logger.LogDebug("Processing operation {SyncVersion}/{OperationId} from server: Status = {Status}",
                message.ServerSyncVersion, message.ClientOperationId, message.Status);

            if (message.Status == "SYNC")
            {
                var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();
                await syncDelegate.ApplySyncOperation(message);

                if (operation.Status != message.Status)
                {
                    operation.Status = message.Status;
                    await db.UpdateAsync(operation);
                }

                return message;
            }

            // Conflicts yield no message for propagation; any other status throws and aborts the
            // whole pass.
            if (operation.Status == "ERROR-CONFLICT")
            {
                return null;
            }

            throw new InvalidOperationException("ProcessSyncOperationFromServer() called with wrong status: " +
                                                operation.Status);
        }

        /// <summary>
        /// Signals SyncLoop; the count check under the lock keeps the semaphore at most 1, so many
        /// calls before the loop wakes cause only one extra pass.
        /// </summary>
        private void WakeUp()
        {
            logger.LogTrace("Wake up request: semaphore count = {AwakeSemaphoreCount}", awakeSemaphore.CurrentCount);
            lock (awakeSemaphore)
            {
                if (awakeSemaphore.CurrentCount < 1)
                {
                    awakeSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Only reports an Idle, disconnected state; reconnecting happens on the next processing
        /// pass.
        /// </summary>
        private Task HandleConnectionClosed(Exception error)
        {
            logger.LogDebug(error, "Sync connection closed");
            using var scope = serviceProvider.CreateScope();
            var syncDelegate = scope.ServiceProvider.GetRequiredService<TDelegate>();

            stateChanged?.Invoke(this, new SyncClientState(
                SyncClientState.State.Idle, false,
                null, null, null));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles replies and pushes from the hub in their own scope and transaction; the early
        /// returns for unknown statuses or unknown ids roll back and do not wake the processing
        /// loop.
        /// </summary>
        private async void HandleSyncRequest(SyncMessage message)
        {
            using var scope = serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DatabaseContextAccessor>()?.Db;
            var transaction = db.BeginTransaction();
            try
            {
                if (message.Status != "SYNC" &&
                    message.Status != "ERROR-CONFLICT" &&
                    message.Status != "DONE")
                {
                    logger.LogWarning("Message with ClientOperationId = {0} has wrong status: {1}",
                        message.ClientOperationId, message.Status);
                    return;
                }

                // Replies are matched to a stored row by ClientOperationId; only a reply to the
                // check row is accepted without a match.
                var operation = (await db.ExecuteQueryAsync<SyncOperation>(@"
                            SELECT * FROM sync_operations WHERE id = {0}",
                    message.ClientOperationId)
                ).SingleOrDefault();

                if (operation == null)
                {
                    // A reply to the check row marks it DONE at the server's version, which raises
                    // the version SyncRequestImpl reads next time. With a payload, the row is
                    // copied under a new GUID, and the copy carries the payload and server status.
                    if (message.ClientOperationId == EmptyOperationId)
                    {
                        operation = await GetCheckOperation(db);

                        operation.ServerSyncVersion = message.ServerSyncVersion;
                        operation.Status = "DONE";
                        await db.UpdateAsync(operation);

                        if (string.IsNullOrEmpty(message.ServerPayload))
                        {
                            operation = null;
                        }
                        else
                        {
                            operation.Id = Guid.NewGuid().ToString();
                            await db.InsertAsync(operation);
                        }
                    }
                    else
                    {
                        logger.LogWarning("Can't find operation {0}", message.ClientOperationId);
                        return;
                    }
                }

                logger.LogDebug(@"Received valid sync operation {ClientOperationId} response: Status = {Status}",
                    message.ClientOperationId, message.Status);
                // An empty reply to the check row ends here, but still commits first, so the check
                // row's DONE status and server version are kept.
                if (operation == null)
                {
                    db.Commit();
                    transaction = null;
                    return;
                }

                // The server's version is stored on the row, so max(server_sync_version) grows as
                // replies arrive.
                operation.ServerPayload = message.ServerPayload;
                operation.ServerSyncVersion = message.ServerSyncVersion;
                // DONE and ERROR-CONFLICT become PENDING: states that SyncLoop reports and
                // finishes; SYNC is kept as is and applied by SyncLoop.
                if (message.Status == "DONE")
                {
                    operation.Status = "PENDING:DONE";
                }
                else if (message.Status == "ERROR-CONFLICT")
                {
                    operation.Status = "PENDING:ERROR-CONFLICT";
                }
                else
                {
                    operation.Status = message.Status;
                }

                // The server's stamp is used when present; otherwise the current UTC time, in the
                // same round-trip format as local stamps.
                if (message.Stamp != null)
                {
                    operation.Stamp = message.Stamp;
                }
                else
                {
                    logger.LogWarning("Received valid sync operation {ClientOperationId} response without timestamp",
                        message.ClientOperationId);
                    operation.Stamp = DateTime.UtcNow.ToString("o");
                }

                await db.UpdateAsync(operation);

                db.Commit();
                transaction = null;
            }
            finally
            {
                if (transaction != null) db.Rollback();
            }

            // Wakes SyncLoop only after a commit, so the updated row is visible to its next pass.
            WakeUp();
        }
    }
}

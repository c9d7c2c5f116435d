using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gluon.Model;
using Gluon.Query;
using Microsoft.Extensions.Logging;

namespace Gluon
{
    /// <summary>
    /// This class is a unit of work over one lazily opened connection. A single-slot semaphore
    /// serialises the async operations and transaction changes, because the connection and its
    /// transaction must not be used by two operations at once.
    /// </summary>
    public class DatabaseContext : IDisposable
    {
        private DbConnection connection;
        private DbTransaction transaction;
        private readonly IConnectionManager connectionManager;
        private readonly IPropertyAdapterRepository adapterRepository;
        private readonly ILogger logger;
        /// <summary>
        /// The semaphore has one slot, so at most one guarded operation runs at a time. It is not
        /// reentrant, so a guarded method must never call another guarded member.
        /// </summary>
        private readonly SemaphoreSlim semaphore;
        /// <summary>
        /// One stopwatch is shared by every operation. The timings are only meaningful because
        /// operations are serialised.
        /// </summary>
        private readonly Stopwatch stopwatch;
        /// <summary>
        /// This is the nesting depth of BeginTransaction calls. It is 0 exactly when no transaction
        /// is active.
        /// </summary>
        private uint transactionsCount;
        private bool disposed;

        public DatabaseContext(
            DatabaseBackend backend,
            IConnectionManager connectionManager,
            IModel model,
            IPropertyAdapterRepository adapterRepository,
            ILogger logger = null)
        {
            Backend = backend ?? throw new ArgumentNullException(nameof(backend));
            Model = model ?? throw new ArgumentNullException(nameof(model));
            this.adapterRepository = adapterRepository ?? throw new ArgumentNullException(nameof(adapterRepository));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            // Passing no logger falls back to a no-op logger, so the logging calls never need null
            // checks.
            this.logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            
            transactionsCount = 0;
            stopwatch = new Stopwatch();
            semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Gets the backend engine this context is operating with.
        /// </summary>
        public DatabaseBackend Backend { get; }

        /// <summary>
        /// Gets the model used by this context.
        /// </summary>
        public IModel Model { get; }

        /// <summary>
        /// Gets the connection string used by this context.
        /// </summary>
        public string ConnectionString
        {
            get { return connectionManager.ConnectionString; }
        }

        /// <summary>
        /// Gets the active transaction, if any.
        /// </summary>
        public IDbTransaction Transaction
        {
            get { return transaction; }
        }

        /// <summary>
        /// Gets a value indicating whether there is an active transaction.
        /// </summary>
        public bool IsInTransaction
        {
            get { return transaction != null; }
        }

        /// <summary>
        /// Gets the connection for this context.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                try
                {
                    // The semaphore is taken so that two callers cannot both see a null connection
                    // and each open their own.
                    semaphore.Wait();
                    return GetConnection();
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Begins a transaction with the <see cref="DatabaseContext"/> instance's connection.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The <see cref="IDbTransaction"/> within which to perform database requests.</returns>
        public IDbTransaction BeginTransaction(CancellationToken cancellationToken = default)
        {
            return BeginTransaction(IsolationLevel.Unspecified, cancellationToken);
        }

        /// <summary>
        /// Begins a transaction with an isolation level.
        /// </summary>
        /// <param name="isolationLevel">The execution isolation level.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The <see cref="IDbTransaction"/> within which to perform database requests.</returns>
        public IDbTransaction BeginTransaction(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        {
            semaphore.Wait(cancellationToken);
            try
            {
                transactionsCount++;
                // Only the outermost call opens a real database transaction. Nested calls only
                // raise the count and get back the same transaction object. For example, Begin,
                // Begin, Commit, Commit gives counts 1, 2, 1, 0, and the database commit happens
                // only at 0.
                if (transactionsCount == 1)
                {
                    var connection = GetConnection();

                    logger.LogDebug("BeginTransaction: {IsolationLevel} (count = {TransactionsCount})", isolationLevel, transactionsCount);
                    return transaction = connection.BeginTransaction(isolationLevel);
                }

                logger.LogTrace("BeginTransaction: {IsolationLevel} (count = {TransactionsCount})", isolationLevel, transactionsCount);
                // A nested call ignores its isolation level, so the outer transaction's level
                // applies to the whole unit.
                return transaction;
            }
            catch
            {
                // A begin that failed opened nothing, so it is not counted.
                transactionsCount--;
                throw;
            }
            finally
            {
                semaphore.Release();
            }
        }

        public Task<IDbTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            return BeginTransactionAsync(IsolationLevel.Unspecified, cancellationToken);
        }
        
        public async Task<IDbTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                transactionsCount++;
                // This follows the same nesting rule as the synchronous overload: only the first
                // level opens a database transaction on the connection.
                if (transactionsCount == 1)
                {
                    var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

                    logger.LogDebug("BeginTransaction: {IsolationLevel} (count = {TransactionsCount})", isolationLevel, transactionsCount);
                    return transaction = connection.BeginTransaction(isolationLevel);
                }

                logger.LogTrace("BeginTransaction: {IsolationLevel} (count = {TransactionsCount})", isolationLevel, transactionsCount);
                return transaction;
            }
            catch
            {
                transactionsCount--;
                throw;
            }
            finally
            {
                semaphore.Release();
            }
        }
        
        public void Commit()
        {
            try
            {
                semaphore.Wait();

                // Commit with no active transaction is an error, unlike Rollback, which ignores a
                // repeated call.
                if (transaction == null)
                    throw new InvalidOperationException("No transaction in progress");

                transactionsCount--;
                // Inner commits only lower the count. The work is made durable only when the
                // outermost level commits.
                if (transactionsCount == 0)
                {
                    logger.LogDebug("Commit on top-level transaction (count = {Count})", transactionsCount);
                    transaction.Commit();
                    transaction = null;
                }
                else
                {
                    logger.LogTrace("Commit on nested transaction (count = {Count})", transactionsCount);
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Rollback()
        {
            try
            {
                semaphore.Wait();

                // A rollback at any nesting level discards the whole transaction and resets the
                // count to zero. Later Commit calls from outer levels then throw, because no
                // transaction is left.
                if (transaction != null)
                {
                    logger.LogDebug("Rollback at transaction level {Count}", transactionsCount);
                    transaction.Rollback();
                    transaction = null;

                    transactionsCount = 0;
                }
                else
                {
                    // A second Rollback is allowed and does nothing, so Dispose can always call
                    // Rollback after an earlier explicit rollback.
                    logger.LogTrace("Rollback already executed on previous call");
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        private DbConnection GetConnection()
        {
            // The connection is created on first use and then reused for the life of the context.
            // Callers must hold the semaphore.
            connection = connection ?? connectionManager.GetConnection();
            return connection;
        }

        private async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // This has the same lazy creation as GetConnection, obtained asynchronously from the
            // connection manager.
            connection = connection ?? await connectionManager.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }

        private IEntityManager<T> GetEntityManager<T>()
        {
            var manager = Model.GetEntityManager<T>();
            // A type with no registered entity manager fails with a model error instead of a null
            // reference later on.
            if (manager == null)
                throw new ModelException("Cannot find an entity manager for type " + typeof (T));
            return manager;
        }

        /// <summary>
        /// Creates a query to return instances of type <typeparamref name="T"/> from the database.
        /// </summary>
        /// <typeparam name="T">The type of instances to return.</typeparam>
        /// <returns>A <see cref="Query{T}"/>.</returns>
        public Query<T> Query<T>()
            where T: class, new()
        {
            return new Gluon.Query.Query<T>(this);
        }

        public Task<T> LoadAsync<T>(object primaryKey, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            return LoadAsync<T>(null, primaryKey, cancellationToken);
        }

        public async Task<T> LoadAsync<T>(string table, object primaryKey, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            if (primaryKey == null)
                throw new ArgumentNullException(nameof(primaryKey));

            T instance = default;
            DbCommand command = null;
            DbDataReader reader = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                stopwatch.Restart();

                logger.LogTrace("Load<{TYPE}>({KEY}): ensuring connection to {CONNECTION}", typeof(T), primaryKey, ConnectionString);
                var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

                var manager = GetEntityManager<T>();
                var meta = manager.GetMeta();

                // A null table name falls back to the table mapped for T, which lets the same
                // entity type be read from another table.
                table = table ?? meta.BackendName;

                command = connection.CreateCommand();
                SqlBuilder.BuildLoad<T>(meta, this, command, table, primaryKey);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Load<{TYPE}>({KEY}):\n{SQL}", typeof(T), primaryKey, command.Dump());

                reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                // Only the first row is read. A missing key returns null instead of throwing.
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Column names are taken from the reader so that the entity manager can map
                    // columns by name rather than by position.
                    var names = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                    instance = manager.CreateInstance(this, reader, names);
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                // Errors are wrapped with the SQL dump only once a command text has been built.
                // Earlier failures, such as a connection that can't open, are rethrown unchanged.
                if (command != null && !string.IsNullOrEmpty(command.CommandText))
                    throw new DataException($"Error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw;
            }
            finally
            {
                reader?.Dispose();
                command?.Dispose();

                stopwatch.Stop();
                // The semaphore is released in finally, so a failed query does not block the
                // context for later callers.
                semaphore.Release();
            }

            // This log runs after the release, so the time covers only the work done while the
            // semaphore was held.
            logger.LogDebug("Load<{TYPE}>({KEY}): result is {INSTANCE} ({TIME} ms)", typeof(T), primaryKey, (object)instance ?? "null", stopwatch.ElapsedMilliseconds);

            return instance;
        }

        /// <summary>
        /// Inserts the specified <paramref name="instance"/> into the database, using the associated
        /// table.
        /// <para>If the <paramref name="instance"/> defines <c>autoincrement</c> properties, after
        /// calling this function their values are refreshed to match the property values that were
        /// set by the database.
        /// </para>
        /// </summary>
        /// <typeparam name="T">The type of instance to update.</typeparam>
        /// <param name="instance">The instance to update.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public Task InsertAsync<T>(T instance, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            return InsertAsync(null, instance, cancellationToken);
        }

        /// <summary>
        /// Inserts the specified <paramref name="instance"/> into the database, using the specified table.
        /// <para>If the <paramref name="instance"/> defines <c>autoincrement</c> properties, after
        /// calling this function their values are refreshed to match the property values that were
        /// set by the database.
        /// </para>
        /// </summary>
        /// <typeparam name="T">The type of instance to update.</typeparam>
        /// <param name="table">The name of the table for this entity type.</param>
        /// <param name="instance">The instance to update.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task InsertAsync<T>(string table, T instance, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            DbCommand command = null;
            DbCommand commandReadback = null;
            DbDataReader reader = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                stopwatch.Restart();

                logger.LogTrace("Insert<{TYPE}>({INSTANCE}): ensuring connection to {CONNECTION}", typeof(T), instance, ConnectionString);
                var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

                var manager = GetEntityManager<T>();
                var meta = manager.GetMeta();
                var generated = meta.GetGeneratedProperties();

                // A readback is needed only when the database generates part of the primary key.
                // Other generated columns are not refreshed on their own.
                var readback = generated.Any(x => x.IsPrimaryKey);

                table = table ?? meta.BackendName;

                command = connection.CreateCommand();
                SqlBuilder.BuildInsert(meta, this, command, table, instance);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Insert<{TYPE}>({INSTANCE}):\n{SQL}", typeof(T), instance, command.Dump());

                if (readback)
                {
                    // A backend that supports a RETURNING clause gets the generated values back
                    // from the insert itself. Otherwise the row is fetched again through the
                    // last-row-id clause, which must run on the same connection straight after the
                    // insert.
                    if ((Backend.Features & DatabaseBackendFeatures.SupportsReturning) != 0)
                    {
                        reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else if ((Backend.Features & DatabaseBackendFeatures.SupportsLastRowIdClause) != 0)
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                        commandReadback = connection.CreateCommand();
                        SqlBuilder.BuildLoadByLastRowId(meta, this, commandReadback, table, instance, generated);
                        reader = await commandReadback.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Without either feature the generated key cannot be recovered, so the
                        // insert fails here instead of leaving the instance without its key.
                        // Because the insert command has not run at this point, nothing has been
                        // written.
                        throw new DataException("Cannot read back backend-generated values for type " + typeof(T));
                    }
                }
                else
                {
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                if (reader != null)
                {
                    if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var names = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                        manager.UpdateInstance(instance, this, reader, names);
                    }
                    else
                    {
                        // The insert was expected to produce exactly one row. An empty readback
                        // means the instance's key could not be set.
                        throw new DataException("No result while reading back backend-generated values for type " + typeof(T));
                    }

                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                if (command != null && !string.IsNullOrEmpty(command.CommandText))
                    throw new DataException($"Error while executing query:{Environment.NewLine}{(commandReadback ?? command).Dump()}", ex);

                throw;
            }
            finally
            {
                command?.Dispose();
                commandReadback?.Dispose();
                reader?.Dispose();

                stopwatch.Stop();
                semaphore.Release();
            }
            
            logger.LogDebug("Insert<{TYPE}>({INSTANCE}): instance inserted ({TIME} ms)", typeof(T), instance, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Updates the specified <paramref name="instance"/> into the database, by overwriting all
        /// properties of the database row with the values of the instance.
        /// <para>The update uses the database row primary key.</para>
        /// </summary>
        /// <typeparam name="T">The type of instance to update.</typeparam>
        /// <param name="instance">The instance to update.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="updateProperties">If specified, only these properties are updated.</param>
        /// <returns>The number of rows that were affected.</returns>
        public Task<int> UpdateAsync<T>(T instance, CancellationToken cancellationToken = default, IEnumerable<string> updateProperties = null)
            where T : class, new()
        {
            return UpdateAsync(null, instance, cancellationToken, updateProperties);
        }

        /// <summary>
        /// Updates the specified <paramref name="instance"/> into the database, by overwriting all
        /// properties of the database row with the values of the instance.
        /// <para>The update uses the database row primary key.</para>
        /// </summary>
        /// <typeparam name="T">The type of instance to update.</typeparam>
        /// <param name="table">The name of the table for this entity type.</param>
        /// <param name="instance">The instance to update.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="updateProperties">If specified, only these properties are updated.</param>
        /// <returns>The number of rows that were affected.</returns>
        public async Task<int> UpdateAsync<T>(string table, T instance, CancellationToken cancellationToken = default, IEnumerable<string> updateProperties = null)
            where T : class, new()
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            int result = 0;
            DbCommand command = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                stopwatch.Restart();

                logger.LogTrace("Update<{TYPE}>({INSTANCE}): ensuring connection to {CONNECTION}", typeof(T), instance, ConnectionString);
                var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

                var meta = GetEntityManager<T>().GetMeta();

                table = table ?? meta.BackendName;

                command = connection.CreateCommand();
                // A null updateProperties means every mapped column is written. Otherwise only the
                // named properties are written.
                SqlBuilder.BuildUpdate(meta, this, command, table, instance, updateProperties);
                    
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Update<{TYPE}>({INSTANCE}):\n{SQL}", typeof(T), instance, command.Dump());

                // The affected-row count is returned as is. A count of 0 means no row matched the
                // key.
                result = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (command != null && !string.IsNullOrEmpty(command.CommandText))
                    throw new DataException($"Error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw;
            }
            finally
            {
                command?.Dispose();
                stopwatch.Stop();
                
                semaphore.Release();
            }

            logger.LogDebug("Update<{TYPE}>({INSTANCE}): instance updated ({TIME} ms)", typeof(T), instance, stopwatch.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Deletes the database row matching the specified instance, using the instance primary key.
        /// </summary>
        /// <typeparam name="T">The type of instance to delete.</typeparam>
        /// <param name="instance">The instance to delete.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The number of rows that were affected (should be 0 or 1).</returns>
        public Task<int> DeleteAsync<T>(T instance, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            // The cast to object picks the key-based overload, and the instance itself is passed
            // as the key value.
            return DeleteAsync<T>((object)instance, cancellationToken);
        }

        /// <summary>
        /// Deletes the database row matching the specified primary key.
        /// If the underlying database has no primary key, one or more columns can be specified.
        /// </summary>
        /// <typeparam name="T">The type of instance to delete.</typeparam>
        /// <param name="primaryKey">The primary key object.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The number of rows that were affected (should be 0 or 1).</returns>
        public Task<int> DeleteAsync<T>(object primaryKey, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            return DeleteAsync<T>(null, primaryKey, cancellationToken);
        }

        public async Task<int> DeleteAsync<T>(string table, object primaryKey, CancellationToken cancellationToken = default)
            where T : class, new()
        {
            if (primaryKey == null)
                throw new ArgumentNullException(nameof(primaryKey));
            
            stopwatch.Restart();
            logger.LogTrace("Delete<{TYPE}>({KEY}): ensuring connection to {CONNECTION}", typeof (T), primaryKey, ConnectionString);

            int result = 0;
            DbCommand command = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);

                var meta = GetEntityManager<T>().GetMeta();
                table = table ?? meta.BackendName;

                command = connection.CreateCommand();
                SqlBuilder.BuildDelete<T>(meta, this, command, table, primaryKey);
                    
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Delete<{TYPE}>({KEY}):\n{SQL}", typeof(T), primaryKey, command.Dump());

                result = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (command != null && !string.IsNullOrEmpty(command.CommandText))
                    throw new DataException($"Error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw;
            }
            finally
            {
                command?.Dispose();
                semaphore.Release();
                
                stopwatch.Stop();
            }

            logger.LogDebug("Delete<{TYPE}>({KEY}): instance deleted ({TIME} ms)", typeof(T), primaryKey, stopwatch.ElapsedMilliseconds);
            return result;
        }

        public Task<IEnumerable<T>> ExecuteQueryAsync<T>(string query, params object[] parameters)
        {
            return ExecuteQueryAsync<T>(query, CancellationToken.None, parameters);
        }

        public Task<IEnumerable<T>> ExecuteQueryAsync<T>(string query, CancellationToken cancellationToken, params object[] parameters)
        {
            stopwatch.Restart();
            logger.LogDebug("ExecuteQuery<{TYPE}>(...): ensuring connection to {CONNECTION}", typeof(T), ConnectionString);

            // Types the backend treats as primitive are read as a single column. All other types
            // go through their entity manager.
            return Backend.IsPrimitiveType(typeof(T))
                ? ExecuteQueryForPrimitiveTypeAsync<T>(query, cancellationToken, parameters)
                : ExecuteQueryForAggregateTypeAsync<T>(query, cancellationToken, parameters);
        }

        private async Task<IEnumerable<T>> ExecuteQueryForAggregateTypeAsync<T>(string query, CancellationToken cancellationToken, object[] parameters)
        {
            var list = new List<T>();
            var manager = GetEntityManager<T>();

            DbCommand command = null;
            DbDataReader reader = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                command = await CreateCommandAsync(query, cancellationToken, parameters).ConfigureAwait(false);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteQuery<{TYPE}>(...):\n{SQL}", typeof(T), command.Dump());

                reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                // The column names are read once, before any row is read, so that a single creator
                // delegate is built and reused for every row.
                var names = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                var create = manager.GetInstanceCreator(names);

                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    list.Add(create(this, reader));

                reader.Close();
            }
            catch (Exception ex)
            {
                // When a command exists the failure happened while running it, so the SQL dump is
                // shown. Otherwise command creation itself failed, and the raw query text is shown
                // instead.
                if (command != null)
                    throw new DataException($"Error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw new DataException($"Error while creating command:{Environment.NewLine}{query}", ex);
            }
            finally
            {
                reader?.Dispose();
                command?.Dispose();
                semaphore.Release();

                stopwatch.Stop();
            }

            logger.LogDebug("ExecuteQuery<{TYPE}>(...): query returned {NROWS} rows ({TIME} ms)", typeof(T), list.Count, stopwatch.ElapsedMilliseconds);

            return list;
        }

        private async Task<IEnumerable<T>> ExecuteQueryForPrimitiveTypeAsync<T>(string query, CancellationToken cancellationToken, object[] parameters)
        {
            var list = new List<T>();

            DbCommand command = null;
            DbDataReader reader = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                command = await CreateCommandAsync(query, cancellationToken, parameters).ConfigureAwait(false);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteQuery<{TYPE}>(...):\n{SQL}", typeof(T), command.Dump());

                reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                // Primitive results are read from column 0 only, so a query that returns extra
                // columns is rejected instead of silently dropping them. A query with zero rows
                // yields an empty list.
                if (reader.FieldCount > 1)
                    throw new DataException($"query returned more than 1 columns:{Environment.NewLine}{command.Dump()}");

                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    object result = reader.GetValue(0);
                    // A SQL NULL becomes default(T). For example, for int that is 0 and for string
                    // it is null.
                    if (result == DBNull.Value)
                        list.Add(default);
                    else
                        list.Add((T)Convert.ChangeType(result, typeof(T)));
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                if (command != null)
                    throw new DataException($"Error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw new DataException($"Error while creating command for query:{Environment.NewLine}{query}", ex);
            }
            finally
            {
                reader?.Dispose();
                command?.Dispose();
                semaphore.Release();

                stopwatch.Stop();
            }

            logger.LogDebug("ExecuteQuery<{TYPE}>(...): query returned {NROWS} rows ({TIME} ms)", typeof(T), list.Count, stopwatch.ElapsedMilliseconds);

            return list;
        }

        /// <summary>
        /// Executes an SQL statement that does not return any result, but could affect rows in the database.
        /// </summary>
        /// <param name="query">The SQL query</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The number of rows that were affected.</returns>
        public Task<int> ExecuteNonQueryAsync(string query, params object[] parameters)
        {
            return ExecuteNonQueryAsync(query, CancellationToken.None, parameters);
        }

        /// <summary>
        /// Executes an SQL statement that does not return any result, but could affect rows in the database.
        /// </summary>
        /// <param name="query">The SQL query</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The number of rows that were affected.</returns>
        public async Task<int> ExecuteNonQueryAsync(string query, CancellationToken cancellationToken, params object[] parameters)
        {
            logger.LogTrace("ExecuteNonQuery(...): ensuring connection to {CONNECTION}", ConnectionString);

            DbCommand command = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                command = await CreateCommandAsync(query, cancellationToken, parameters).ConfigureAwait(false);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteNonQuery(...):\n{SQL}", command.Dump());

                var count = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                logger.LogDebug("ExecuteNonQuery(...): statement affected {NROWS} rows", count);

                return count;
            }
            finally
            {
                command?.Dispose();
                semaphore.Release();
            }
        }

        /// <summary>
        /// Executes an SQL statement that returns a single value.
        /// <para>If the query returns more than a single row or column, the result is unspecified. The
        /// query should always use a <c>LIMIT 1</c> clause.</para>
        /// </summary>
        /// <typeparam name="T">The type of the returned value.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The value returned by the query.</returns>
        public async Task<T> ExecuteScalarAsync<T>(string query, params object[] parameters)
        {
            var result = await ExecuteScalarAsync(query, CancellationToken.None, parameters)
                .ConfigureAwait(false);
            // The untyped result is converted to T with Convert.ChangeType, so T must be a type
            // that Convert can produce from the returned value.
            return (T) Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// Executes an SQL statement that returns a single value.
        /// <para>If the query returns more than a single row or column, the result is unspecified. The
        /// query should always use a <c>LIMIT 1</c> clause.</para>
        /// </summary>
        /// <typeparam name="T">The type of the returned value.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The value returned by the query.</returns>
        public async Task<T> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken, params object[] parameters)
        {
            var result = await ExecuteScalarAsync(query, cancellationToken, parameters)
                .ConfigureAwait(false);
            return (T) Convert.ChangeType(result, typeof(T));
        }

        public Task<object> ExecuteScalarAsync(string query, params object[] parameters)
        {
            return ExecuteScalarAsync(query, CancellationToken.None, parameters);
        }

        public async Task<object> ExecuteScalarAsync(string query, CancellationToken cancellationToken, params object[] parameters)
        {
            logger.LogTrace("ExecuteScalar(...): ensuring connection to {CONNECTION}", ConnectionString);
            
            DbCommand command = null;

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                command = await CreateCommandAsync(query, cancellationToken, parameters).ConfigureAwait(false);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteScalar(...):\n{SQL}", command.Dump());

                var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // DBNull is turned into null, so callers only ever see null for a missing or SQL
                // NULL value.
                if (result == DBNull.Value)
                    result = null;

                logger.LogDebug("ExecuteScalar(...): query returned {RESULT}", result ?? "NULL");

                return result;
            }
            finally
            {
                command?.Dispose();
                semaphore.Release();
            }
        }

        /// <summary>
        /// Creates a command that can be executed using the context's connection.
        /// </summary>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">The parameters to pass to the query.</param>
        /// <returns>A new <see cref="IDbCommand"/> instance that can be configured and executed.</returns>
        public async Task<DbCommand> CreateCommandAsync(string query, CancellationToken cancellationToken, params object[] parameters)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            
            // No semaphore is taken here, because every caller in this class already holds it.
            // SemaphoreSlim is not reentrant, so taking it again here would deadlock those
            // callers.
            var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();

            if (parameters != null)
            {
                var parameterNames = new List<string>();

                for (int i = 0; i < parameters.Length; i++)
                {
                    // Each name comes from its position, so the order of the parameters array
                    // fixes which value binds to which placeholder.
                    var paramName = Backend.GetParameterName(i);
                    parameterNames.Add(paramName);

                    command.Parameters.Add(CreateParameter(command, paramName, parameters[i]));
                }

                if (parameterNames.Count > 0)
                    query = string.Format(query, parameterNames.ToArray());
            }
            
            // The backend formats the final SQL text, so the text that runs and the text that is
            // logged are the same.
            command.CommandText = Backend.PrettyPrint(query);
            return command;
        }

        private IDbDataParameter CreateParameter(DbCommand command, string name, object value)
        {
            var parameter = Backend.CreateParameter(command, name);
            // A null argument is bound as DBNull.Value so that it reaches the database as SQL
            // NULL. A non-null argument is written by the adapter registered for its runtime type.
            if (value == null)
            {
                parameter.Value = DBNull.Value;
            }
            else
            {
                var adapter = adapterRepository.GetPropertyAdapter(value.GetType());
                adapter.WriteToParameter(value, parameter);
            }

            return parameter;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls harmless.
            if (!disposed)
            {
                // A transaction still open when the context is disposed is rolled back, never
                // committed. The rollback is skipped on the finalizer path, where managed objects
                // may already be gone.
                if (disposing)
                    Rollback();

                // The connection is handed back to the connection manager, not disposed directly.
                // The manager owns the connection's lifetime.
                if (connection != null)
                {
                    connectionManager.Release(connection);
                    connection = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only releases the connection. It does not roll back, because the
        /// transaction object may already have been finalized.
        /// </summary>
        ~DatabaseContext()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the finalizer has nothing left to do, so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Executes an SQL query that returns 0 or more instances of <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The entity type for the returned instances.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>A list of instance of T.</returns>
        /// <remarks>The instance state is <see cref="InstanceState.Retrieved"/>.</remarks>
        public IEnumerable<T> ExecuteQuery<T>(string query, params object[] parameters)
            where T: new()
        {
            stopwatch.Restart();
            logger.LogDebug("ExecuteQuery<{TYPE}>(...): ensuring connection to {CONNECTION}", typeof(T), ConnectionString);

            return Backend.IsPrimitiveType(typeof(T))
                ? ExecuteQueryForPrimitiveType<T>(query, parameters)
                : ExecuteQueryForAggregateType<T>(query, parameters);
        }

        /// <summary>
        /// Executes an SQL query that returns 0 or more instances of <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The entity type for the returned instances.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="intArray">Array of int, used as an unique parameter.</param>
        /// <returns>A list of instance of T.</returns>
        /// <remarks>The instance state is <see cref="InstanceState.Retrieved"/>.</remarks>
        public IEnumerable<T> ExecuteQuery<T>(string query, int[] intArray)
            where T: new()
        {
            // The array is cast to object so that it is bound as a single parameter, not spread
            // over params as one parameter per element.
            return ExecuteQuery<T>(query, (object)intArray);
        }

        /// <summary>
        /// Executes an SQL query that returns 0 or more instances of <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The entity type for the returned instances.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="longArray">Array of long, used as an unique parameter.</param>
        /// <returns>A list of instance of T.</returns>
        /// <remarks>The instance state is <see cref="InstanceState.Retrieved"/>.</remarks>
        public IEnumerable<T> ExecuteQuery<T>(string query, long[] longArray)
            where T: new()
        {
            // The cast to object makes the whole long array one parameter, in the same way as the
            // int overload.
            return ExecuteQuery<T>(query, (object)longArray);
        }

        /// <summary>
        /// Executes an SQL query that returns 0 or more instances of <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The entity type for the returned instances.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="stringArray">Array of string, used as an unique parameter.</param>
        /// <returns>A list of instance of T.</returns>
        /// <remarks>The instance state is <see cref="InstanceState.Retrieved"/>.</remarks>
        public IEnumerable<T> ExecuteQuery<T>(string query, string[] stringArray)
            where T: new()
        {
            // The cast to object makes the whole string array one parameter, in the same way as
            // the int overload.
            return ExecuteQuery<T>(query, (object)stringArray);
        }

        private IEnumerable<T> ExecuteQueryForAggregateType<T>(string query, object[] parameters)
            where T: new()
        {
            var list = new List<T>();
            var manager = GetEntityManager<T>();

            IDbCommand command = null;
            IDataReader reader = null;

            try
            {
                command = CreateCommand(query, parameters);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteQuery<{TYPE}>(...):\n{SQL}", typeof(T), command.Dump());

                reader = command.ExecuteReader();

                var names = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToArray();
                var create = manager.GetInstanceCreator(names);

                while (reader.Read())
                    list.Add(create(this, reader));

                reader.Close();
            }
            catch (Exception ex)
            {
                if (command != null)
                    throw new DataException($"error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw new DataException($"error while creating command:{Environment.NewLine}{query}", ex);
            }
            finally
            {
                reader?.Dispose();
                command?.Dispose();

                stopwatch.Stop();
            }

            logger.LogDebug("ExecuteQuery<{TYPE}>(...): query returned {NROWS} rows ({TIME} ms)", typeof(T), list.Count, stopwatch.ElapsedMilliseconds);

            return list;
        }

        private IEnumerable<T> ExecuteQueryForPrimitiveType<T>(string query, object[] parameters)
        {
            var list = new List<T>();

            IDbCommand command = null;
            IDataReader reader = null;

            try
            {
                command = CreateCommand(query, parameters);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteQuery<{TYPE}>(...):\n{SQL}", typeof(T), command.Dump());

                reader = command.ExecuteReader();

                // This check has the same single-column rule as the async path: only column 0 is
                // converted to T.
                if (reader.FieldCount > 1)
                    throw new DataException($"query returned more than 1 columns:{Environment.NewLine}{command.Dump()}");

                while (reader.Read())
                {
                    object result = reader.GetValue(0);
                    // A SQL NULL becomes default(T), so for value types a NULL cannot be told
                    // apart from a real zero.
                    if (result == DBNull.Value)
                        list.Add(default);
                    else
                        list.Add((T) Convert.ChangeType(result, typeof (T)));
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                if (command != null)
                    throw new DataException($"error while executing query:{Environment.NewLine}{command.Dump()}", ex);

                throw new DataException($"error while creating command for query:{Environment.NewLine}{query}", ex);
            }
            finally
            {
                reader?.Dispose();
                command?.Dispose();

                stopwatch.Stop();
            }

            logger.LogDebug("ExecuteQuery<{TYPE}>(...): query returned {NROWS} rows ({TIME} ms)", typeof(T), list.Count, stopwatch.ElapsedMilliseconds);

            return list;
        }

        /// <summary>
        /// Executes an SQL statement that does not return any result, but could affect rows in the database.
        /// </summary>
        /// <param name="query">The SQL query</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The number of rows that were affected.</returns>
        public int ExecuteNonQuery(string query, params object[] parameters)
        {
            logger.LogDebug("ExecuteNonQuery(...): ensuring connection to {CONNECTION}", ConnectionString);
            // Reading the property opens the shared connection before the command is built.
            var connection = Connection;

            using (var command = CreateCommand(query, parameters))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteNonQuery(...):\n{SQL}", command.Dump());

                int result = command.ExecuteNonQuery();
                logger.LogDebug("ExecuteNonQuery(...): statement affected {NROWS} rows", result);

                return result;
            }
        }

        /// <summary>
        /// Executes an SQL statement that returns a single value.
        /// <para>If the query returns more than a single row or column, the result is unspecified. The
        /// query should always use a <c>LIMIT 1</c> clause.</para>
        /// </summary>
        /// <typeparam name="T">The type of the returned value.</typeparam>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The value returned by the query.</returns>
        public T ExecuteScalar<T>(string query, params object[] parameters)
        {
            return (T)Convert.ChangeType(ExecuteScalar(query, parameters), typeof(T));
        }

        /// <summary>
        /// Executes an SQL statement that returns a single value.
        /// <para>If the query returns more than a single row or column, the result is unspecified. The
        /// query should always use a <c>LIMIT 1</c> clause.</para>
        /// </summary>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">Parameters to pass to the <paramref name="query"/>.</param>
        /// <returns>The value returned by the query.</returns>
        public object ExecuteScalar(string query, params object[] parameters)
        {
            logger.LogDebug("ExecuteScalar(...): ensuring connection to {CONNECTION}", ConnectionString);
            var connection = Connection;

            using (var command = CreateCommand(query, parameters))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("ExecuteScalar(...):\n{SQL}", command.Dump());

                var result = command.ExecuteScalar();
                // DBNull is turned into null, as in the async scalar path.
                if (result == DBNull.Value)
                    result = null;

                logger.LogDebug("ExecuteScalar(...): query returned {RESULT}", result ?? "NULL");

                return result;
            }
        }

        /// <summary>
        /// Creates a command that can be executed using the context's connection.
        /// </summary>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">The parameters to pass to the query.</param>
        /// <returns>A new <see cref="IDbCommand"/> instance that can be configured and executed.</returns>
        public IDbCommand CreateCommand(string query, params object[] parameters)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            
            // The Connection property takes and releases the semaphore itself, so this method must
            // not be called while the semaphore is already held, or the call would block on
            // itself. The property returns the shared connection, and the cast is needed because
            // CreateCommand is declared on DbConnection.
            var command = ((DbConnection) Connection).CreateCommand();

            if (parameters != null)
            {
                var parameterNames = new List<string>();
                for (int i = 0; i < parameters.Length; i++)
                {
                    parameterNames.Add(Backend.GetParameterName(i));

                    // The value is handed straight to the backend, so no property adapter or null
                    // handling is applied here.
                    var parameter = Backend.CreateParameter(command, Backend.GetParameterName(i), parameters[i]);
                    command.Parameters.Add(parameter);
                }

                if (parameterNames.Count > 0)
                    query = string.Format(query, parameterNames.ToArray());
            }

            command.CommandText = Backend.PrettyPrint(query);
            return command;
        }
    }
}

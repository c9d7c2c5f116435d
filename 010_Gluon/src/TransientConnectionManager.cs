using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Gluon
{
    /// <summary>
    /// An implementation of <see cref="IConnectionManager"/> that connects to a database for each command request
    /// and then releases the connection.
    /// </summary>
    public class TransientConnectionManager : IConnectionManager
    {
        /// <summary>
        /// Every connection is created fresh from this backend; nothing is pooled here beyond what
        /// the provider does.
        /// </summary>
        readonly DatabaseBackend databaseBackend;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="databaseBackend">An instance of <see cref="DatabaseBackend"/>.</param>
        /// <param name="connectionString">A connection string used to create connections.</param>
        public TransientConnectionManager(DatabaseBackend databaseBackend, string connectionString)
        {
            this.databaseBackend = databaseBackend ?? throw new ArgumentNullException(nameof(databaseBackend));
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        /// <summary>
        /// Gets the connection string used to open new connections.
        /// </summary>
        public string ConnectionString { get; }

        /// <summary>
        /// Retrieves a new connection to the database.
        /// </summary>
        /// <returns>An instance of open <see cref="DbConnection"/>.</returns>
        public DbConnection GetConnection()
        {
            var connection = databaseBackend.CreateConnection(ConnectionString);
            // Open runs before return, so callers always receive an open connection and must hand
            // it back to Release.
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Asynchronously retrieves a new connection to the database.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        /// <returns>An instance of open <see cref="DbConnection"/>.</returns>
        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = databaseBackend.CreateConnection(ConnectionString);
            // If opening fails or is cancelled, the created connection is not disposed here.
            await connection.OpenAsync(cancellationToken);
            return connection;
        }

        /// <summary>
        /// Closes and disposes given connection instance.
        /// </summary>
        /// <param name="connection">A connection to release.</param>
        public void Release(DbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // Close is skipped for connections already closed or broken; Dispose runs in every
            // case.
            if (connection.State != ConnectionState.Broken && connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
            connection.Dispose();
        }
    }
}

using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Gluon
{
    /// <summary>
    ///     Abstraction for a connection manager
    /// </summary>
    public interface IConnectionManager
    {
        /// <summary>
        ///     Return the connection string
        /// </summary>
        string ConnectionString { get; }

        /// <summary>
        ///     Get an open connection
        /// </summary>
        /// <returns>
        ///     An open connection
        /// </returns>
        DbConnection GetConnection();

        /// <summary>
        ///     Get an open connection
        /// </summary>
        /// <param name="cancellationToken">token to eventually cancel the operation</param>
        /// <returns>
        ///     An open connection
        /// </returns>
        Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        ///     Release a connection (after use) back to the pool
        /// </summary>
        /// <param name="connection">
        ///     The connection object to release
        /// </param>
        void Release(DbConnection connection);
    }
}

/*
 * Logs the most recent sync operations for diagnostics. It reads up to a given number of rows from
 * sync_operations through the database context and writes one log line for each at the chosen
 * level.
 */
using Microsoft.Extensions.Logging;
using Gluon;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Velravo.Sync.Client
{
    public class SyncClientSupport
    {
        private readonly DatabaseContext db;
        private readonly ILogger<SyncClientSupport> logger;

        public SyncClientSupport(DatabaseContext db, ILogger<SyncClientSupport> logger)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task DumpLastOperations(int count, LogLevel logLevel = LogLevel.Information)
        {
                // Newest server versions come first, ties are broken by client version and then
                // id, and count is supplied as the {0} argument.
                var operations = await this.db.ExecuteQueryAsync<SyncOperation>(@"
                    SELECT * FROM sync_operations ORDER BY server_sync_version DESC, client_sync_version DESC, id LIMIT {0}", count);

                foreach(var o in operations.ToArray())
                {
                    // The server payload is shown when present, otherwise the client payload.
                    logger.Log(logLevel, "Operation {Id}: S = {ServerSyncVersion}, C = {ClientSyncVersion}, Status = {Status}, Payload = {Payload}",
                        o.Id, o.ServerSyncVersion, o.ClientSyncVersion, o.Status, o.ServerPayload ?? o.ClientPayload);
                }
        }
    }
}

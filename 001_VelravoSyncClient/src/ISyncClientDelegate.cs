/*
 * Defines the callbacks a sync client relies on: access token, client id, fetching messages from a
 * sync version, applying and propagating operations, and bracketing each message's handling with
 * update and release.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velravo.Sync.Client
{
    public interface ISyncClientDelegate
    {
        Task<string> GetAccessToken();
        Task<Guid> GetClientId();
        Task ApplySyncOperation(SyncMessage message);
        Task PropagateSyncOperations(IReadOnlyList<SyncMessage> messages);
        Task<IEnumerable<SyncMessage>> GetSyncMessagesAsync(long syncVersion);
        Task<SyncMessageProcessing> UpdateSyncMessageAsync(SyncMessage message);
        Task ReleaseSyncMessageAsync(SyncMessage message, SyncMessageProcessing processing);
    }
}

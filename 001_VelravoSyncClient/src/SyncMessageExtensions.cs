/*
 * Turns an incoming message into a local operation, copying id, payloads and client version; the
 * status defaults to Active when none is given.
 */
namespace Velravo.Sync.Client
{
    public static class SyncMessageExtensions
    {
        public static SyncOperation CreateSyncOperation(this SyncMessage message, string status = null)
        {
            return new SyncOperation
            {
                Id = message.ClientOperationId,
                ClientPayload = message.ClientPayload,
                ClientSyncVersion = message.ClientSyncVersion,
                ServerPayload = message.ServerPayload,
                Status = status ?? SyncOperationStatus.Active
            };
        }
    }
}

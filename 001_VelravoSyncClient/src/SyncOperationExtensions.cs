/*
 * Builds an outgoing message from a stored operation, copying its identifiers, payloads, versions
 * and stamp.
 */
using System;

namespace Velravo.Sync.Client
{
    public static class SyncOperationExtensions
    {
        public static SyncMessage CreateSyncMessage(this SyncOperation operation, Guid? clientId = null, string status = null)
        {
            return new SyncMessage
            {
                ClientId = clientId ?? Guid.Empty,
                ClientOperationId = operation.Id,
                ClientOperationKey = operation.OperationKey,
                ClientPayload = operation.ClientPayload,
                ClientSyncVersion = operation.ClientSyncVersion,
                ServerPayload = operation.ServerPayload,
                ServerSyncVersion = operation.ServerSyncVersion,
                Stamp = operation.Stamp,
                Status = status ?? operation.Status ?? throw new InvalidOperationException("Cannot create a message without status")
            };
        }
    }
}

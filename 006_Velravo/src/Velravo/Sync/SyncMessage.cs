/*
 * Carries an operation id and key, client and server sync versions and payloads, a stamp and a
 * status; Json.NET ignores UserId, so JSON never sets it.
 */
using System;
using Newtonsoft.Json;

namespace Velravo.Sync
{
   public class SyncMessage
   {
      public Guid ClientId { get; set; }

      [JsonIgnore]
      public Guid UserId { get; set; }

      public string ClientOperationId { get; set; }

      public string ClientOperationKey { get; set; }

      public long ClientSyncVersion { get; set; }

      public long ServerSyncVersion { get; set; }

      public string ClientPayload { get; set; }

      public string ServerPayload { get; set; }

      public string Stamp { get; set; }

      public string Status { get; set; }
   }
}

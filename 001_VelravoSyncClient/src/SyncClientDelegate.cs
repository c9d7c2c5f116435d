/*
 * Gives a base for sync delegates. Subclasses must supply the token, client id and message storage
 * and application, while UpdateSyncMessageAsync and ReleaseSyncMessageAsync default to a plain
 * Process decision with nothing to release. It also offers camel-case JSON helpers that pass nulls
 * straight through.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velravo.Sync.Client
{
    public abstract class SyncClientDelegate : ISyncClientDelegate
    {
        /// <summary>
        /// Built on first use and shared by Serialize and Deserialize, so both sides agree on
        /// camel-case names and on leaving out null properties.
        /// </summary>
        private Lazy<JsonSerializerSettings> jsonSerializerSettings = new Lazy<JsonSerializerSettings>(
            () => new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            });

        public abstract Task<string> GetAccessToken();
        public abstract Task<Guid> GetClientId();
        public abstract Task PropagateSyncOperations(IReadOnlyList<SyncMessage> messages);
        public abstract Task<IEnumerable<SyncMessage>> GetSyncMessagesAsync(long syncVersion);
        public abstract Task ApplySyncOperation(SyncMessage message);

        /// <summary>
        /// Default asks for every message to be processed; overriding it lets a subclass return
        /// Skip, Commit or Rollback instead.
        /// </summary>
        public virtual Task<SyncMessageProcessing> UpdateSyncMessageAsync(SyncMessage message) => Task.FromResult(SyncMessageProcessing.Process);
        public virtual Task ReleaseSyncMessageAsync(SyncMessage message, SyncMessageProcessing processing) => Task.CompletedTask;
        public virtual Task OnConnectionClosed() => Task.CompletedTask;

        protected string Serialize(object obj)
        {
            // A null object gives null rather than the JSON text "null".
            if (obj == null) { return null; }
            return JsonConvert.SerializeObject(obj, this.jsonSerializerSettings.Value);
        }

        protected TInstance Deserialize<TInstance>(string json) where TInstance : class
        {
            if (json == null) { return null; }
            return JsonConvert.DeserializeObject<TInstance>(json, this.jsonSerializerSettings.Value);
        }
    }
}

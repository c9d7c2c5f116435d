using System.CodeDom.Compiler;
using Gluon.Model;

namespace Velravo.Sync.Client
{
    [GeneratedCode("Gluon", "2.0")]
    internal class SyncOperationConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<SyncOperation> builder)
        {
            builder.BackendName(@"sync_operations");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName(@"id").Required(true);
            builder.Property(e => e.OperationKey).BackendName(@"operation_key");
            builder.Property(e => e.ClientSyncVersion).BackendName(@"client_sync_version").Required(true);
            builder.Property(e => e.ServerSyncVersion).BackendName(@"server_sync_version");
            builder.Property(e => e.IsFromServer).BackendName(@"is_from_server").Required(true).BackendGenerated(true);
            builder.Property(e => e.ClientPayload).BackendName(@"client_payload");
            builder.Property(e => e.ServerPayload).BackendName(@"server_payload");
            builder.Property(e => e.Stamp).BackendName(@"stamp").Required(true);
            builder.Property(e => e.Status).BackendName(@"status");
        }
    }

    [GeneratedCode("Gluon","2.0")]
    public class SyncClientModel : ModelBuilder
    {
        public virtual SyncClientModel ConfigureEntities()
        {
            ConfigureEntity<SyncOperation>(builder =>
            {
                new SyncOperationConfiguration().ConfigureEntity(builder);
            });
            return this;
        }
    }
}

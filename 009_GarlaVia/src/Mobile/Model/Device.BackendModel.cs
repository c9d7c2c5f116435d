using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    public class DeviceConfiguration {
        
        public virtual void ConfigureEntity(MetaEntityBuilder<Device> builder) {
            builder.BackendName("devices");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required().BackendGenerated();
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.Tag).BackendName("tag");
            builder.Property(e => e.DeviceId).BackendName("device_id");
            builder.Property(e => e.Address).BackendName("address");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Pin).BackendName("pin");
            builder.Property(e => e.Data).BackendName("data");
            builder.Property(e => e.Configuration).BackendName("configuration");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(e => e.GatewayHandle).BackendName("gateway_handle");
            OnConfigureEntity(builder);
        }
        
        private void OnConfigureEntity(MetaEntityBuilder<Device> builder) {
            builder.Property(x => x.DeviceCount).Ignore(true);
            builder.Property(x => x.FirmwareVersion).Ignore(true);
            builder.Property(x => x.AddressBytes).Ignore(true);
        }
    }
}

using System;
using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    internal class DeviceButtonConfiguration {
        
        public virtual void ConfigureEntity(MetaEntityBuilder<DeviceButton> builder) {
            builder.BackendName("device_buttons");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required().BackendGenerated();
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Type).BackendName("type");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Data).BackendName("data");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(x => x.DeviceCount).Ignore(true);
        }
    }
}

using System;
using System.CodeDom.Compiler;
using System.Linq;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    internal class KeyConfiguration {
        
        public virtual void ConfigureEntity(MetaEntityBuilder<Key> builder) {
            builder.BackendName("keys");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required().BackendGenerated();
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Type).BackendName("type");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.DeviceHandle).BackendName("device_handle");
            builder.Property(e => e.DeviceButtonHandle).BackendName("device_button_handle");
            builder.Property(e => e.VirtualButtonHandle).BackendName("virtual_button_handle");
            builder.Property(e => e.ScenarioHandle).BackendName("scenario_handle");
            builder.Property(e => e.Pin).BackendName("pin");
            builder.Property(e => e.Secret).BackendName("secret");
            builder.Property(e => e.Counter).BackendName("counter");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(e => e.Channel).BackendName("channel");
            builder.Property(e => e.Button).BackendName("button");
            builder.Property(e => e.Index).BackendName("index");
        }
    }
}

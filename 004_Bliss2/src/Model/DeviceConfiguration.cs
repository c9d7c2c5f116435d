using Gluon.Model;
using System.CodeDom.Compiler;
using System.Linq.Expressions;

namespace Bliss2.Model
{
    /// <summary>
    /// Partner Configuration class
    /// </summary>
    [GeneratedCode("Gluon", "2.0")]
    internal class DeviceConfiguration
    {
        /// <summary>
        /// Call the generated configure method and let the
        /// partner entity override it.
        /// </summary>
        /// <param name="builder">Entity Builder</param>
        public virtual void ConfigureEntity(MetaEntityBuilder<Device> builder)
        {
            builder.BackendName("devices");

            builder.PrimaryKey(e => e.Handle);

            builder.Property(e => e.Role)
                .BackendName("role")
                .Required(true);

            builder.Property(e => e.Handle)
                .BackendName("handle")
                .Required(true);

            builder.Property(e => e.SerialNumber)
                .BackendName("serial_number");

            builder.Property(e => e.Name)
                .BackendName("name");

            builder.Property(e => e.Pin)
                .BackendName("pin");

            builder.Property(e => e.Settings)
                .BackendName("settings");

            builder.Property(e => e.Measures)
                .BackendName("measures");

            builder.Property(e => e.History)
                .BackendName("history");

            builder.Property(e => e.Schedules)
                .BackendName("schedules");

            builder.Property(e => e.HouseHandle)
                .BackendName("house_handle");

            builder.Property(e => e.UserId)
                .BackendName("user_id");

            builder.Property(e => e.LastUpdate)
                .BackendName("last_update");

            builder.Property(e => e.LastServerUpdate)
                .BackendName("last_server_update");

            builder.Property(e => e.HardwareMode)
                .BackendName("hardware_mode");
            builder.Property(e => e.IsDeleted)
                .BackendName("is_deleted")
                .Required(true)
                .BackendGenerated(true);

            builder.Property(e => e.SyncVersion)
                .BackendName("sync_version")
                .Required(true)
                .BackendGenerated(true);

            builder.Property(e => e.Tz)
                .BackendName("tz");

            builder.Property(e => e.Tag)
                .BackendName("tag")
                .Required(true)
                .BackendGenerated(true);

            builder.Property(e => e.Secret)
                .BackendName("secret");

            builder.Property(e => e.Channel)
                .BackendName("channel");

            builder.Property(e => e.GatewayHandle)
                .BackendName("gateway_handle");

            builder.Property(e => e.Status)
                .BackendName("status");

            this.OnConfigureEntity(builder);
        }

        private void OnConfigureEntity(MetaEntityBuilder<Device> builder)
        {
            builder.Property(e => e.GatewayAddress)
                .BackendName("gateway_address")
                .BackendGeneratedOnly(true);

            builder.Property(e => e.GatewaySecret)
                .BackendName("gateway_secret")
                .BackendGeneratedOnly(true);

            builder.Property(e => e.GatewaySettings)
                .BackendName("gateway_settings")
                .BackendGeneratedOnly(true);
        }
    }
}

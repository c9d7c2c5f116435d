using System;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using Gluon.Model;

namespace ToolboxNfc.Model
{
    [GeneratedCodeAttribute("Gluon", "2.0")]
    internal class DeviceConfigurationSharedConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<DeviceConfigurationShared> builder)
        {
            builder.BackendName("device_configuration_shared");
            builder.PrimaryKey(e => new { e.Id, e.SharedByToken });
            builder.Property(e => e.Id)
                .BackendName("id");
            builder.Property(e => e.RecipientId)
                .BackendName("recipient_id");
            builder.Property(e => e.UserId)
                .BackendName("user_id");
            builder.Property(e => e.Name)
                .BackendName("name");
            builder.Property(e => e.DeviceTag)
                .BackendName("device_tag");
            builder.Property(e => e.Configuration)
                .BackendName("configuration");
            builder.Property(e => e.Notes)
                .BackendName("notes");
            builder.Property(e => e.IsUserDeleted)
                .BackendName("is_user_deleted")
                .Required()
                .BackendGenerated();
            builder.Property(e => e.IsRecipientDeleted)
                .BackendName("is_recipient_deleted")
                .Required()
                .BackendGenerated();
            builder.Property(e => e.Stamp)
                .BackendName("stamp")
                .Required();
            builder.Property(e => e.SharedToToken)
                .BackendName("shared_to_token");
            builder.Property(e => e.SharedToFullname)
                .BackendName("shared_to_fullname");
            builder.Property(e => e.SharedToEmail)
                .BackendName("shared_to_email");
            builder.Property(e => e.SharedByToken)
                .BackendName("shared_by_token");
            builder.Property(e => e.SharedByFullname)
                .BackendName("shared_by_fullname");
            builder.Property(e => e.SharedByEmail)
                .BackendName("shared_by_email");
            builder.Property(e => e.Status)
                .BackendName("status")
                .Required()
                .BackendGenerated();
            this.OnConfigureEntity(builder);
        }
        private void OnConfigureEntity(MetaEntityBuilder<DeviceConfigurationShared> builder)
        {
            builder.Property(x => x.IsReceived)
                .BackendName("is_received")
                .BackendGeneratedOnly();
        }
    }

    [GeneratedCodeAttribute("Gluon", "2.0")]
    internal class CommandConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<Command> builder)
        {
            builder.BackendName("commands");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id)
                .BackendName("id")
                .BackendGenerated();
            builder.Property(e => e.DeviceHandle)
                .BackendName("device_handle");
            builder.Property(e => e.DeviceTag)
                .BackendName("device_tag")
                .Required();
            builder.Property(e => e.SerialNumber)
                .BackendName("serial_number");
            builder.Property(e => e.HardwareVersion)
                .BackendName("hardware_version");
            builder.Property(e => e.FirmwareVersion)
                .BackendName("firmware_version");
            builder.Property(e => e.Type)
                .BackendName("type")
                .Required();
            builder.Property(e => e.Payload)
                .BackendName("payload");
            builder.Property(e => e.Pin)
                .BackendName("pin");
            builder.Property(e => e.Status)
                .BackendName("status")
                .Required();
            builder.Property(e => e.Latitude)
                .BackendName("latitude");
            builder.Property(e => e.Longitude)
                .BackendName("longitude");
            builder.Property(e => e.Stamp)
                .BackendName("stamp");
        }
    }

    [GeneratedCodeAttribute("Gluon", "2.0")]
    public class DeviceConfiguration
    {
        public int? Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string DeviceTag
        {
            get;
            set;
        }

        public string Configuration
        {
            get;
            set;
        }

        public bool IsDeleted
        {
            get;
            set;
        }

        public string Stamp
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }
    }

    [GeneratedCodeAttribute("Gluon", "2.0")]
    internal class DeviceConfigurationConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<DeviceConfiguration> builder)
        {
            builder.BackendName("device_configuration");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id)
                .BackendName("id");
            builder.Property(e => e.Name)
                .BackendName("name");
            builder.Property(e => e.DeviceTag)
                .BackendName("device_tag");
            builder.Property(e => e.Configuration)
                .BackendName("configuration");
            builder.Property(e => e.IsDeleted)
                .BackendName("is_deleted")
                .Required()
                .BackendGenerated();
            builder.Property(e => e.Stamp)
                .BackendName("stamp")
                .Required();
            builder.Property(e => e.Status)
                .BackendName("status")
                .Required()
                .BackendGenerated();
        }
    }

    [GeneratedCodeAttribute("Gluon", "2.0")]
    public class ToolboxNfcModel : ModelBuilder
    {
        public virtual ToolboxNfcModel ConfigureEntities()
        {
            this.ConfigureEntity<Command>(builder =>
            {
                new CommandConfiguration().ConfigureEntity(builder);
            });
            this.ConfigureEntity<DeviceConfiguration>(builder =>
            {
                new DeviceConfigurationConfiguration().ConfigureEntity(builder);
            });
            this.ConfigureEntity<DeviceConfigurationShared>(builder =>
            {
                new DeviceConfigurationSharedConfiguration().ConfigureEntity(builder);
            });
            return this;
        }
    }
}

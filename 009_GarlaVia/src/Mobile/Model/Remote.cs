/*
 * Defines Remote, a record linking a device handle and channel to two name-and-icon slots, and its
 * mapping to the backend name "remotes". ConfigureEntity binds each property to a snake_case
 * column, with Id as the backend-generated primary key "_id"; the class itself holds only data.
 */
using GarlaVia;
using GarlaVia.Mobile;
using Newtonsoft.Json.Linq;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class Remote
    {
        public int Id
        {
            get;
            set;
        }

        public int? UserId
        {
            get;
            set;
        }

        public string Handle
        {
            get;
            set;
        }

        public string DeviceHandle
        {
            get;
            set;
        }

        /// <summary>
        /// DeviceChannel, ChannelsCount and ButtonsCount are nullable ints with no range check
        /// here, so zero, negative or null values pass through unchanged.
        /// </summary>
        public int? DeviceChannel
        {
            get;
            set;
        }

        public int? ChannelsCount
        {
            get;
            set;
        }

        public int? ButtonsCount
        {
            get;
            set;
        }

        public string VirtualButtonHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Name1/Icon1 and Name2/Icon2 are two fixed slots rather than a collection. Adding a third
        /// would need new properties and matching BackendName mappings.
        /// </summary>
        public string Name1
        {
            get;
            set;
        }

        public string Icon1
        {
            get;
            set;
        }

        public string Name2
        {
            get;
            set;
        }

        public string Icon2
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class RemoteConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<Remote> builder)
        {
            builder.BackendName("remotes");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.DeviceHandle).BackendName("device_handle");
            builder.Property(e => e.DeviceChannel).BackendName("device_channel");
            builder.Property(e => e.ChannelsCount).BackendName("channels_count");
            builder.Property(e => e.ButtonsCount).BackendName("buttons_count");
            builder.Property(e => e.VirtualButtonHandle).BackendName("virtual_button_handle");
            // The columns "name1", "icon1", "name2" and "icon2" keep the digit without an
            // underscore, unlike the snake_case split used for the other multi-word names.
            builder.Property(e => e.Name1).BackendName("name1");
            builder.Property(e => e.Icon1).BackendName("icon1");
            builder.Property(e => e.Name2).BackendName("name2");
            builder.Property(e => e.Icon2).BackendName("icon2");
        }
    }
}

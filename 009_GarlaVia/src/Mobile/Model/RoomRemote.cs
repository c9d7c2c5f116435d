/*
 * Defines RoomRemote, a three-column row that pairs a RoomHandle with a RemoteHandle for an
 * optional UserId, stored under the backend name "rooms_remotes".
 */
using GarlaVia.Mobile.Model;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class RoomRemote
    {
        public int? UserId
        {
            get;
            set;
        }

        public string RoomHandle
        {
            get;
            set;
        }

        public string RemoteHandle
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class RoomRemoteConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<RoomRemote> builder)
        {
            // No PrimaryKey call is made, and RoomRemote has no Id. Unlike the other mappings
            // here, nothing marks a column as key or backend-generated.
            builder.BackendName("rooms_remotes");
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.RoomHandle).BackendName("room_handle");
            builder.Property(e => e.RemoteHandle).BackendName("remote_handle");
        }
    }
}

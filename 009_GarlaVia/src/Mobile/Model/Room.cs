/*
 * Defines Room, a record tying a PlantHandle to a Name, Icon and Color, and its mapping to the
 * backend name "rooms". Id is the backend-generated primary key "_id", and each other property is
 * bound to a snake_case column.
 */
using GarlaVia.Mobile.Model;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class Room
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

        /// <summary>
        /// A plain string rather than a reference to another entity, so only the handle value is
        /// stored, and no relationship to a plant is declared in the mapping.
        /// </summary>
        public string PlantHandle
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Icon
        {
            get;
            set;
        }

        public string Color
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class RoomConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<Room> builder)
        {
            builder.BackendName("rooms");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Icon).BackendName("icon");
            builder.Property(e => e.Color).BackendName("color");
        }
    }
}

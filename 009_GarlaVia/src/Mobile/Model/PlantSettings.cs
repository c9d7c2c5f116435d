/*
 * Defines PlantSettings, a record tying an optional UserId and a PlantHandle to a Name and Icon,
 * along with its storage mapping under the backend name "plant_settings". ConfigureEntity binds
 * each of the five properties to a snake_case column, with Id as the backend-generated primary key
 * "_id".
 */
using GarlaVia.Mobile.Model;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class PlantSettings
    {
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a row may exist with no owning user id.
        /// </summary>
        public int? UserId
        {
            get;
            set;
        }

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
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class PlantSettingsConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<PlantSettings> builder)
        {
            builder.BackendName("plant_settings");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Icon).BackendName("icon");
        }
    }
}

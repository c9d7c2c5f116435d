namespace GarlaVia.Mobile.Model {
    using Gluon.Model;
    using System;
    using System.CodeDom.Compiler;
    
    /// <summary>
    /// Internal representation of a virtual button
    /// </summary>
    [GeneratedCodeAttribute("Gluon", "2.0")]
    public class VirtualButton {
        
        /// <summary>
        /// Internal id
        /// </summary>
        public int Id {
            get; set;
        }
        
        /// <summary>
        /// Link to user id
        /// </summary>
        public Nullable<int> UserId {
            get; set;
        }
        
        public string Type {
            get; set;
        }
        
        public string Handle {
            get; set;
        }
        
        public string PlantHandle {
            get; set;
        }
        
        public string Name {
            get; set;
        }
        
        public byte[] Secret {
            get; set;
        }
        
        public Nullable<int> Counter {
            get; set;
        }
        
        public Nullable<DateTime> LastSave {
            get; set;
        }
        
        public Nullable<Boolean> IsCloud {
            get; set;
        }
        
        public int DeviceCount {
            get; set;
        }
        
        public override string ToString() {
            return "[VirtualButton " + Handle + " Plant = " + PlantHandle + " Name = " + Name + "]";
        }
    }
    
    [GeneratedCodeAttribute("Gluon", "2.0")]
    internal class VirtualButtonConfiguration {
        
        public virtual void ConfigureEntity(MetaEntityBuilder<VirtualButton> builder) {
            builder.BackendName("virtual_buttons");
            builder.PrimaryKey<int>(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Type).BackendName("type");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Secret).BackendName("secret");
            builder.Property(e => e.Counter).BackendName("counter");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(x => x.DeviceCount).Ignore(true);
        }
    }
}

namespace GarlaVia.Mobile.Model {
    using Gluon.Model;
    using System.CodeDom.Compiler;
    
    [GeneratedCodeAttribute("Gluon", "2.0")]
    public class GarlaViaModel : ModelBuilder {
        
        public virtual GarlaViaModel ConfigureEntities() {
            ConfigureEntity<Configuration>(builder => {
                new ConfigurationConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<DeviceButton>(builder => {
                new DeviceButtonConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Device>(builder => {
                new DeviceConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Key>(builder => {
                new KeyConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<PlantSettings>(builder => {
                new PlantSettingsConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Plant>(builder => {
                new PlantConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<PlantShared>(builder => {
                new PlantSharedConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<PlantUser>(builder => {
                new PlantUserConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Remote>(builder => {
                new RemoteConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Room>(builder => {
                new RoomConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<RoomRemote>(builder => {
                new RoomRemoteConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<Scenario>(builder => {
                new ScenarioConfiguration().ConfigureEntity(builder);
            });
            ConfigureEntity<VirtualButton>(builder => {
                new VirtualButtonConfiguration().ConfigureEntity(builder);
            });
            return this;
        }
    }
}

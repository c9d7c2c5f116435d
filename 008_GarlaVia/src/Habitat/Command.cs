/*
 * Holds a keyed command and the list of its recipients, each addressed either as a device channel
 * and button or as a scenario.
 */
using System.Collections.Generic;

namespace GarlaVia.Habitat
{
    public class Command
    {
        public string Key { get; set; }
        public IList<CommandRecipient> Recipients { get; set; }

        public Command(string key, PlantKey plantKey, PlantData plantData)
        {
            Key = key;
            // Starts with no recipients; they are added after construction.
            Recipients = new List<CommandRecipient>();
        }
    }

    public class CommandRecipient
    {
        public string DeviceHandle { get; set; }
        public int Channel { get; set; }
        public int Button { get; set; }
        public int Index { get; set; }
        public string ScenarioHandle { get; set; }
        public int? ScenarioIndex { get; set; }
        
        public bool IsScenario
        {
            // A recipient counts as a scenario whenever ScenarioHandle is non-null, whatever the
            // device fields hold.
            get { return ScenarioHandle != null; }
        }
        public string ScenarioConfiguration { get; set; }
    }
}

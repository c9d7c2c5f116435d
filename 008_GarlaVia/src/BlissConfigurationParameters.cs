using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarlaVia
{
    /// <summary>
    /// Parameters the server gives for setting up a Bliss device. The app reads none of them and
    /// hands them on to the page as the server sent them.
    /// </summary>
    public class BlissConfigurationParameters
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Parameters { get; set; }
    }
}

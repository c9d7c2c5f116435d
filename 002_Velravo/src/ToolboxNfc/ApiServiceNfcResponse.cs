/*
 * Carries the stored command's id and the NFC outcome, with the outcome serialized by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using GarlaVia;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public class ApiServiceNfcResponse
    {
        public int Id { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public NfcResult Result { get; set; }
    }
}

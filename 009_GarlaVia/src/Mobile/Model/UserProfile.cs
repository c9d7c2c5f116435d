/*
 * Holds a user's profile as exchanged in JSON, with optional fields left out of serialized output
 * when null.
 */
namespace GarlaVia.Mobile.Model
{
    using Newtonsoft.Json;

    public class UserProfile
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("givenName", NullValueHandling = NullValueHandling.Ignore)]
        public string GivenName { get; set; }

        /// <summary>
        /// Aliases GivenName, so one value is written under both givenName and firstName; when
        /// reading, the later key wins, e.g. {"givenName":"A","firstName":"B"} leaves GivenName as
        /// "B".
        /// </summary>
        [JsonProperty("firstName", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get => GivenName; set => GivenName = value; }

        [JsonProperty("lastName", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }

        [JsonProperty("sharingCode", NullValueHandling = NullValueHandling.Ignore)]
        public string SharingCode { get; set; }

        [JsonProperty("mobileToken", NullValueHandling = NullValueHandling.Ignore)]
        public string MobileToken { get; set; }

        [JsonIgnore]
        // Use to mark plant handles locally as updated
        // Not sent to server
        public string[] UpdatedPlants { get; set; }
    }
}

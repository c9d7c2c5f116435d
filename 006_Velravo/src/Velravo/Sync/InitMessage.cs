/*
 * Carries a client id, a stamp, and client platform, model and build strings; Json.NET skips
 * UserId, so code must set it.
 */
using System;
using Newtonsoft.Json;

namespace Velravo.Sync
{
   public class InitMessage
   {
      public Guid ClientId { get; set; }

      [JsonIgnore]
      public Guid UserId { get; set; }

      public string Stamp { get; set; }

      public string ClientPlatform { get; set; }

      public string ClientModel { get; set; }

      public string ClientBuild { get; set; }
   }
}

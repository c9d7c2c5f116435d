/*
 * Target type for the geofencingEvent mutation result that AutoAwayService requests. The nested
 * classes mirror the fields that mutation selects, and houseData is read as an object holding
 * IsEmpty and Text.
 */
using System;

namespace Bliss2
{
    public class GraphQLResponseData
    {
        public GeofencingEventResponseData GeofencingEvent { get; set; }

        public class GeofencingEventResponseData
        {
            public Guid Handle { get; set; }
            public Guid UserId { get; set; }
            public Guid HouseHandle { get; set; }
            public HouseDataType HouseData { get; set; }
            public Guid ClientId { get; set; }
            public string ClientModel { get; set; }
            public string ClientSyncVersion { get; set; }
            public float Latitude { get; set; }
            public float Longitude { get; set; }
            public bool Away { get; set; }
            public string Stamp { get; set; }

            /// <summary>
            /// Holds the house data as a text payload together with an emptiness flag.
            /// </summary>
            public class HouseDataType
            {
                public bool IsEmpty { get; set; }
                public string Text { get; set; }
            }
        }
    }
}

/*
 * A plain record for a house: handle, name, time zone, postal address, optional coordinates,
 * auto-away range and flag, and an IsDorririaGenerated flag. Nullable members left unset are
 * dropped by the JSON serializer in BlissHouseExtensions.
 */
namespace GarlaVia
{
    public class BlissHouse
    {
        public string Handle { get; set; }
        public string Name { get; set; }
        public string Timezone { get; set; }

        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        
        public double? Lat { get; set; }
        public double? Lng { get; set; }
        public double? AutoAwayRange { get; set; }
        public bool? AutoAwayEnabled { get; set; }
        
        public bool IsDorririaGenerated { get; set; }
    }
}

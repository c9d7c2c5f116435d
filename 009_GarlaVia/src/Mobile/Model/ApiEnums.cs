/*
 * Plant and client status values as string constants; comparisons against them are exact and
 * case-sensitive.
 */
namespace GarlaVia.Mobile.Model
{
    public static class PlantStatus
    {
        public const string Import = "IMPORT";

        public const string Active = "ACTIVE";

        public const string Deleted = "DELETED";

        public const string Unavailable = "UNAVAILABLE";
    }

    public static class PlantClientStatus
    {
        public const string Active = "ACTIVE";

        public const string Unavailable = "UNAVAILABLE";
    }
}

/*
 * String constants for a plant's status, active or deleted.
 */
namespace GarlaVia.Model
{
    public static class PlantStatus
    {
        public const string Active = "ACTIVE";
        public const string Deleted = "DELETED";
    }
}

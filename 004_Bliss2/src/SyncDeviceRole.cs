/*
 * String values for a device's sync role.
 */
namespace Bliss2
{
    public static class SyncDeviceRole
    {
        public const string None = "NONE";
        public const string Owner = "OWNER";
        public const string Register = "REGISTER";
    }
}

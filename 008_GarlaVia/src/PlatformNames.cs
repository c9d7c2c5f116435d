/*
 * Holds the platform name strings for iOS and Android as shared static fields.
 */
namespace GarlaVia
{
    public static class PlatformNames
    {
        public static string PlatformIOS = "iOS";
        public static string PlatformAndroid = "Android";
    }
}

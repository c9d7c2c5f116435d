/*
 * Classifies a platform-and-application string by the segment before its first slash.
 */
using System;

namespace GarlaVia
{
    public static class ApplicationNames
    {
        public static string Toolbox = "TOOLBOX";
        public static string Dorriria = "DORRIRIA";

        public static bool IsToolbox(string platformAndApplicationName)
        {
            // A string without any slash is compared whole, so the bare name also matches.
            return platformAndApplicationName.Split('/')[0] == Toolbox;
        }

        public static bool IsDorriria(string platformAndApplicationName)
        {
            return platformAndApplicationName.Split('/')[0] == Dorriria;
        }
    }
}

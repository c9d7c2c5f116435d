/*
 * Reports whether the settings' installation value is 2 or 3, the two values that require a
 * password.
 */
namespace GarlaVia
{
    public static class Device7MDataExtensions
    {
        public static bool IsInstallationValuePasswordRequired(this Device7MData data)
        {
            double iv = data.Settings.InstallationValue;
            return iv == 2 || iv == 3;
        }
    }
}

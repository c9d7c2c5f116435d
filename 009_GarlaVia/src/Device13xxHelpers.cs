/*
 * Turns a raw device setting into localized text, choosing one of three format strings by the
 * value's range.
 */
namespace GarlaVia
{
    public static class Device13xxHelpers
    {
        public static string FormatT(IPlatform platform, int value)
        {
            // Negative values also land in this branch and are formatted as they are.
            if (value <= 59)
            {
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale1_fmt"), value);
            }
            else if (value <= 179)
            {
                // 60 gives 1 and 179 gives 120, so this scale counts again from one.
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale2_fmt"), value - 59);
            }
            else if (value <= 223)
            {
                // Each step adds 30 seconds: 180 gives 2 and 30, 181 gives 3 and 0, 223 gives 24
                // and 0.
                int minutes = ((value - 179) / 2) + 2;
                int seconds = (value - 1) % 2 * 30;
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale3_fmt"), minutes, seconds);
            }
            else
            {
                // Values above 223 yield empty text, not an error.
                return "";
            }
        }
    }
}

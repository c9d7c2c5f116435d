/*
 * Carries a PIN value as text together with a reset flag.
 */
namespace GarlaVia
{
    public class BlissPinSettings
    {
        public string PinValue { get; set; }
        public bool Reset { get; set; }
    }
}

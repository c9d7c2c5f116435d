namespace GarlaVia
{
    /// <summary>
    /// First-generation thermostat settings. Mode is one of "AUTO", "MANUAL", "MANUAL-SCHEDULE",
    /// "AUTOAWAY" or "OFF", and Season is "SUMMER" or "WINTER".
    /// </summary>
    public class BlissSettings
    {
        public string Mode { get; set; }
        public string Season { get; set; }
        public int ManualSetPoint { get; set; }
        public int ThermalDifferential { get; set; }
        public int AntiFreezeTemperature { get; set; }
        public string UpdateStep { get; set; }
        public bool AutoAwayEnabled { get; set; }
        public int AutoAwaySetPoint { get; set; }
        public BlissManualSchedule ManualSchedule { get; set; }
        public BlissAutomaticSchedule AutomaticSchedule { get; set; }
    }
}

namespace GarlaVia
{
    /// <summary>
    /// What BlissDataBuilder assembles from a first-generation device: its name, settings and
    /// readings.
    /// </summary>
    public class BlissData
    {
        public string Name { get; set; }
        public BlissSettings Settings { get; set; }
        public BlissValues Values { get; set; }
    }
}

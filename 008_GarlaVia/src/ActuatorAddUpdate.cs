namespace GarlaVia
{
    /// <summary>
    /// Progress report while an actuator is added through the hub: its status, address, data
    /// (an ActuatorData in JSON) and a percentage.
    /// </summary>
    public class ActuatorAddUpdate
    {
        public enum Status
        {
            Error,
            Canceled,
            Added,
            Configuring,
            Completed,
            InvalidSignature,
        }

        public Status CurrentStatus { get; set; }
        public string Address { get; set; }
        public string Data { get; set; }
        public int Percentage { get; set; }
    }
}

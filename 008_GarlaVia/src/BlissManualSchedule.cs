namespace GarlaVia
{
    /// <summary>
    /// A manual set point held from Start to Stop; both are local times written as
    /// "yyyy-MM-ddTHH:mm:ss".
    /// </summary>
    public class BlissManualSchedule
    {
        public bool IsOn { get; set; }
        public int? SetPoint { get; set; }
        public string Start { get; set; }
        public string Stop { get; set; }
    }
}

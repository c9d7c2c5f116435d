/*
 * Holds an on/off day-and-month range. Validate accepts it only when both months lie in 1–12 and
 * both days in 1–31.
 */
namespace GarlaVia
{
public class HolidayProgram
{
	public uint DayOn { get; set; }
	public uint DayOff { get; set; }
	public uint MonthOn { get; set; }
	public uint MonthOff { get; set; }
	    
    public bool Validate()
    {
        if (MonthOn < 1 || MonthOn > 12
            || MonthOff < 1 || MonthOff > 12)
            return false;
        if (DayOn < 1 || DayOn > 31
            || DayOff < 1 || DayOff > 31)
            return false;
        return true;
    }
}

}

/*
 * Holds a duration in tenths of a second plus the scale the device uses for it. It converts
 * between that value and the device's packed number, which is a major unit times 10 or 100 plus a
 * minor unit, or a single unit when the scale has only one.
 */
namespace GarlaVia
{
public class SmartTimerTime
{
    public int Value { get; set; }
    public SmartTimerScale Scale { get; set; }

    public SmartTimerTime(int value = 0, SmartTimerScale scale = SmartTimerScale.Decisecond)
    {
        Value = value;
        Scale = scale;
    }

    /// <summary>
    /// The default upper bound, 359964000 tenths, equals 9999 hours.
    /// </summary>
    public bool Validate(int min = 0, int max = 359964000)
    {
        return Value >= min && Value <= max;
    }

    public int ScaleToDevice()
    {
        int lsb, msb;
        int tmp = Value / 10;
        switch(Scale)
        {
            case SmartTimerScale.Decisecond:
                msb = tmp;
                lsb = Value % 10; 
                break;
            case SmartTimerScale.Second:
                msb = 0;
                lsb = tmp;
                break;
            // For example, 54000 tenths (90 minutes) packs to 90*100+0 = 9000 at MinuteSecond and
            // to 1*100+30 = 130 at HourMinute.
            case SmartTimerScale.MinuteSecond:
                msb = tmp / 60;
                lsb = tmp % 60;
                break;
            case SmartTimerScale.Minute:
                msb = 0;
                lsb = tmp / 60;
                break;
            case SmartTimerScale.HourMinute:
                msb = tmp / 3600;
                lsb = (tmp % 3600) / 60;
                break;
            case SmartTimerScale.Hour:
                msb = 0;
                lsb = tmp / 3600;
                break;
            default:
                return 0;
        }
        // Single-unit scales keep msb at 0 and truncate, so 15 tenths at Second scale gives 1.
        return msb * (Scale == SmartTimerScale.Decisecond ? 10 : 100) + lsb;
    }

    public void ScaleFromDevice(int value)
    {
        // Reverses ScaleToDevice: 130 at HourMinute splits into 1 and 30 and yields (3600+1800)*10
        // = 54000. An unknown scale leaves Value unchanged.
        int tmp = Scale == SmartTimerScale.Decisecond ? 10 : 100;
        int msb = value / tmp, lsb = value % tmp;
        switch (Scale)
        {
            case SmartTimerScale.Decisecond:
                Value = msb * 10 + lsb; 
                break;
            case SmartTimerScale.Second:
                Value = (value) * 10;
                break;
            case SmartTimerScale.MinuteSecond:
                Value = (msb * 60 + lsb) * 10;
                break;
            case SmartTimerScale.Minute:
                Value = (value * 60) * 10;
                break;
            case SmartTimerScale.HourMinute:
                Value = (msb * 3600 + lsb * 60) * 10;
                break;
            case SmartTimerScale.Hour:
                Value = (value * 3600) * 10;
                break;
        }
    }
}
}

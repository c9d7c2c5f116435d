/*
 * Describes a smart timer setting: a function, up to two times, a count mode and pause and reset
 * switches. TimesRequired maps each function to how many of T1 and T2 it uses. Validate checks
 * only those times, so an unused time may be null or out of range.
 */
namespace GarlaVia
{
public class SmartTimerCommand
{
    public SmartTimerFunction Function { get; set; }
    public SmartTimerTime T1 { get; set; }
    public SmartTimerTime T2 { get; set; }
    public SmartTimerCountMode CountMode { get; set; }
    public bool PauseEnabled { get; set; }
    public bool ResetEnabled { get; set; }

    /// <summary>
    /// Defaults to OFF with both times at zero tenths; OFF needs no times, so a new command
    /// validates.
    /// </summary>
    public SmartTimerCommand()
    {
        Function = SmartTimerFunction.OFF;
        T1 = new SmartTimerTime(0, SmartTimerScale.Decisecond);
        T2 = new SmartTimerTime(0, SmartTimerScale.Decisecond);
        CountMode = SmartTimerCountMode.Increasing;
        PauseEnabled = false;
        ResetEnabled = false;
    }

    public bool Validate()
    {
        int timesRequired = TimesRequired();
        bool req1 = timesRequired >= 1;
        bool req2 = timesRequired >= 2;
        // The null checks run before the range checks, so a missing required time returns false
        // rather than throwing. For example, GI needs two times, so a null T2 fails even when T1
        // is valid.
        if (req1 && T1 == null)
            return false;
        if (req2 && T2 == null)
            return false;
        return (!req1 || T1.Validate()) && (!req2 || T2.Validate());
    }

    public int TimesRequired()
    {
        switch(Function)
        {
            case SmartTimerFunction.OFF: return 0;
            case SmartTimerFunction.ON: return 0;
            case SmartTimerFunction.AI: return 1;
            case SmartTimerFunction.DI: return 1;
            case SmartTimerFunction.GI: return 2;
            case SmartTimerFunction.LI: return 2;
            case SmartTimerFunction.PI: return 2;
            case SmartTimerFunction.SW: return 1;
            case SmartTimerFunction.SP: return 1;
            case SmartTimerFunction.AE: return 1;
            case SmartTimerFunction.BE: return 1;
            case SmartTimerFunction.CE: return 2;
            case SmartTimerFunction.DE: return 1;
            case SmartTimerFunction.EE: return 1;
            case SmartTimerFunction.FE: return 1;
            case SmartTimerFunction.EEa: return 1;
            case SmartTimerFunction.EEb: return 1;
            case SmartTimerFunction.WD: return 1;
            case SmartTimerFunction.GE: return 2;
            case SmartTimerFunction.LE: return 2;
            case SmartTimerFunction.PE: return 2;
            case SmartTimerFunction.IT: return 1;
            case SmartTimerFunction.SS: return 0;
            case SmartTimerFunction.PS: return 0;
            case SmartTimerFunction.SHp: return 1;
            case SmartTimerFunction.AC: return 1;
            case SmartTimerFunction.DC: return 1;
            case SmartTimerFunction.GC: return 2;
            case SmartTimerFunction.LC: return 2;
            case SmartTimerFunction.PC: return 2;
        }
        // Function values outside the listed cases fall through to 0, so Validate accepts them
        // without checking T1 or T2.
        return 0;
    }
}
}

/*
 * Represents one entry of a timer program as a 4-byte record and converts it both ways. The
 * constructors turn clock, pulse, PWM, astro and astro-PWM events into steps, and GetData packs a
 * step into bytes. FromConfig unpacks bytes into a step, and the Get*Events methods turn a list of
 * steps back into events. Byte 0 carries a code for the step kind in its high nibble, and byte 2
 * carries the channel in bit 7 and the weekdays in the low bits. Bytes 1 and 3 depend on the kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
public class TimerStep
{
    public TimerStepType Type { get; set; }
    public Channel Channel { get; set; }
    public TimerStepDays Days { get; set; }
    public int Minutes { get; set; }
    public int Duration { get; set; }
    public int Pwm { get; set; }
    public int Offset { get; set; }

    public TimerStep()
    {

    }

    /// <summary>
    /// Astro steps keep an offset instead of a clock time, so Minutes stays 0; a null channel falls
    /// back to A.
    /// </summary>
    public TimerStep(AstroEvent ev)
    {
        Type = ev.Type == EventType.On ? TimerStepType.AstroOn : TimerStepType.AstroOff;
        Channel = ev.Channel ?? Channel.A;
        Days = SetDaysFlags(ev.WeekDays);
        Offset = ev.Offset;
    }

    public TimerStep(ClockEvent ev)
    {
        Type = ev.Type == EventType.On ? TimerStepType.On : TimerStepType.Off;
        Channel = ev.Channel ?? Channel.A;
        Days = SetDaysFlags(ev.WeekDays);
        // TotalMinutes is truncated, e.g. 07:30:45 gives 450.
        Minutes = (int)ev.Time.TotalMinutes;
    }

    public TimerStep(PulseEvent ev)
    {
        Type = TimerStepType.Pulse;
        Channel = ev.Channel ?? Channel.A;
        Days = SetDaysFlags(ev.WeekDays);
        Minutes = (int)ev.Time.TotalMinutes;
        Duration = ev.Duration;
    }

    public TimerStep(PwmEvent ev)
    {
        Type = TimerStepType.Pwm;
        // PWM events default to channel B, unlike the other kinds, which default to A.
        Channel = ev.Channel ?? Channel.B;
        Days = SetDaysFlags(ev.WeekDays);
        Minutes = (int)ev.Time.TotalMinutes;
        Pwm = ev.Pwm;
    }

    public TimerStep(AstroPwmEvent ev)
    {
        Type = ev.Type == EventType.On ? TimerStepType.AstroPwmOn : TimerStepType.AstroPwmOff;
        Channel = ev.Channel ?? Channel.A;
        Days = SetDaysFlags(ev.WeekDays);
        Pwm = ev.Pwm;
        Offset = ev.Offset;
    }

    public static IEnumerable<ClockEvent> GetClockEvents(IEnumerable<TimerStep> steps, bool ignoreChannel = false)
    {
        // Each Get*Events result is a deferred LINQ query, so it reads the steps again on every
        // enumeration. ignoreChannel yields events with a null channel.
        return from s in steps
               where s.Type == TimerStepType.On || s.Type == TimerStepType.Off
               select new ClockEvent
               {
                   Type = s.Type == TimerStepType.On ? EventType.On : EventType.Off,
                   Channel = ignoreChannel ? null : s.Channel,
                   Time = TimeSpan.FromMinutes(s.Minutes),
                   WeekDays = FromDaysFlags(s.Days)
               };
    }

    public static IEnumerable<PulseEvent> GetPulseEvents(IEnumerable<TimerStep> steps, bool ignoreChannel = false)
    {
        return from s in steps
               where s.Type == TimerStepType.Pulse
               select new PulseEvent
               {
                   Duration = s.Duration,
                   Channel = ignoreChannel ? null : s.Channel,
                   Time = TimeSpan.FromMinutes(s.Minutes),
                   WeekDays = FromDaysFlags(s.Days)
               };
    }

    public static IEnumerable<AstroEvent> GetAstroEvents(IEnumerable<TimerStep> steps, bool ignoreChannel = false)
    {
        return from s in steps
               where s.Type == TimerStepType.AstroOn || s.Type == TimerStepType.AstroOff
               select new AstroEvent
               {
                   Type = s.Type == TimerStepType.AstroOn ? EventType.On : EventType.Off,
                   Channel = ignoreChannel ? null : s.Channel,
                   Offset = s.Offset,
                   WeekDays = FromDaysFlags(s.Days)
               };
    }

    public static IEnumerable<AstroPwmEvent> GetAstroPwmEvents(IEnumerable<TimerStep> steps, bool ignoreChannel = false)
    {
        return from s in steps
               where s.Type == TimerStepType.AstroOn || s.Type == TimerStepType.AstroOff
               select new AstroPwmEvent
               {
                   Type = s.Type == TimerStepType.AstroOn ? EventType.On : EventType.Off,
                   Channel = ignoreChannel ? null : s.Channel,
                   Pwm = s.Pwm,
                   Offset = s.Offset,
                   WeekDays = FromDaysFlags(s.Days)
               };
    }

    public static IEnumerable<PwmEvent> GetPwmEvents(IEnumerable<TimerStep> steps, bool ignoreChannel = false)
    {
        return from s in steps
               where s.Type == TimerStepType.Pulse
               select new PwmEvent
               {
                   Channel = ignoreChannel ? null : s.Channel,
                   Pwm = s.Pwm,
                   Time = TimeSpan.FromMinutes(s.Minutes),
                   WeekDays = FromDaysFlags(s.Days)
               };
    }

    public byte[] GetData()
    {
        // t2 is the same for every kind: the channel in bit 7 and the weekday flags below it,
        // which FromConfig reads back with the 0x7F mask.
        byte t0 = 0,
            t1 = 0,
            t2 = (byte)(((byte)Channel << 7) | (byte)Days),
            t3 = 0;
        switch (Type)
        {
            case TimerStepType.On:
            case TimerStepType.Off:
                // Minutes fit in 12 bits, split across the low nibble of t0 and all of t1. For
                // example, 450 = 0x1C2 gives a low nibble of 1 and t1 = 0xC2.
                t0 = (byte)(((byte)Type << 4) | ((Minutes & 0xF00) >> 8));
                t1 = (byte)Minutes;
                break;
            case TimerStepType.AstroOn:
            case TimerStepType.AstroOff:
                // Astro steps carry no time. The offset is stored as one byte, so -15 becomes 241,
                // and FromConfig reads it back as -15 through ParseByte.
                t0 = (byte)(((byte)Type << 4) | 0x0F);
                t1 = 245; // 0xF5: signature for astro time
                t3 = (byte)Offset;
                break;
            case TimerStepType.Pulse:
                t0 = (byte)(((byte)Type << 4) | ((Minutes & 0xF00) >> 8));
                t1 = (byte)Minutes;
                // Durations up to 60 are stored as they are; longer ones are stored in whole units
                // of 60 plus 59. For example, 120 gives 61, 150 also gives 61, and FromConfig
                // reads 61 back as 120.
                t3 = (byte)(Duration <= 60 ? Duration : (Duration / 60 + 59));
                break;
            case TimerStepType.Pwm:
                // The PWM kind uses a fixed high nibble of 3 (48) rather than the Type value.
                t0 = (byte)(48 | ((Minutes & 0xF00) >> 8));
                t1 = (byte)Minutes;
                t3 = (byte)Pwm;
                break;
            case TimerStepType.AstroPwmOff:
            case TimerStepType.AstroPwmOn:
                // Astro-PWM uses high nibble 4 for on and 5 for off, and puts the PWM level in t1.
                t0 = (byte)((Type == TimerStepType.AstroPwmOn ? 4 : 5) << 4);
                t1 = (byte)Pwm;
                t3 = (byte)Offset;
                break;
        }
        return new byte[] { t0, t1, t2, t3 };
    }

    private static TimerStepDays SetDaysFlags(WeekDay[] weekDays)
    {
        TimerStepDays days = TimerStepDays.None;
        // Duplicate days merge through the OR, and values outside Monday to Sunday are skipped;
        // weekDays must not be null.
        foreach (var day in weekDays)
        {
            switch (day)
            {
                case WeekDay.Monday:
                    days |= TimerStepDays.Monday;
                    break;
                case WeekDay.Tuesday:
                    days |= TimerStepDays.Tuesday;
                    break;
                case WeekDay.Wednesday:
                    days |= TimerStepDays.Wednesday;
                    break;
                case WeekDay.Thursday:
                    days |= TimerStepDays.Thursday;
                    break;
                case WeekDay.Friday:
                    days |= TimerStepDays.Friday;
                    break;
                case WeekDay.Saturday:
                    days |= TimerStepDays.Saturday;
                    break;
                case WeekDay.Sunday:
                    days |= TimerStepDays.Sunday;
                    break;
            }
        }
        return days;
    }

    private static WeekDay[] FromDaysFlags(TimerStepDays daysFlags)
    {
        // Days come out in Monday-to-Sunday order, whatever order they were set in.
        List<WeekDay> weekDays = new List<WeekDay>();
        if ((daysFlags & TimerStepDays.Monday) != 0)
            weekDays.Add(WeekDay.Monday);
        if ((daysFlags & TimerStepDays.Tuesday) != 0)
            weekDays.Add(WeekDay.Tuesday);
        if ((daysFlags & TimerStepDays.Wednesday) != 0)
            weekDays.Add(WeekDay.Wednesday);
        if ((daysFlags & TimerStepDays.Thursday) != 0)
            weekDays.Add(WeekDay.Thursday);
        if ((daysFlags & TimerStepDays.Friday) != 0)
            weekDays.Add(WeekDay.Friday);
        if ((daysFlags & TimerStepDays.Saturday) != 0)
            weekDays.Add(WeekDay.Saturday);
        if ((daysFlags & TimerStepDays.Sunday) != 0)
            weekDays.Add(WeekDay.Sunday);
        return weekDays.ToArray();
    }

    public static TimerStep FromConfig(byte[] data, int offset)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        // Each step takes four bytes starting at offset.
        if (data.Length < offset + 4)
            throw new ArgumentException(nameof(data));
        TimerStep ts = new TimerStep();
        // Type comes from the high nibble of byte 0, the days from the low 7 bits of byte 2 and
        // the channel from its bit 7, mirroring GetData.
        ts.Type = (TimerStepType)((data[offset] & 0xF0) >> 4);
        ts.Days = (TimerStepDays)(data[offset + 2] & 0x7F);
        ts.Channel = (Channel)((data[offset + 2] & 0x80) >> 7);
        // Kinds without a case here come back with only Type, Days and Channel set.
        switch (ts.Type)
        {
            case TimerStepType.On:
            case TimerStepType.Off:
                ts.Minutes = ParseMinutes((byte)(data[offset] & 0x0F), data[offset + 1]);
                break;
            case TimerStepType.AstroOn:
            case TimerStepType.AstroOff:
                // Astro steps get Minutes -10 as a marker. Pwm holds byte 1, which is the 0xF5
                // signature for steps written by GetData.
                ts.Pwm = data[offset + 1];
                ts.Minutes = -10;
                ts.Offset = ParseByte(data[offset + 3]);
                break;
            case TimerStepType.Pulse:
                ts.Minutes = ParseMinutes((byte)(data[offset] & 0x0F), data[offset + 1]);
                // Unsigned: a long pulse is stored past 127.
                int d = data[offset + 3];
                ts.Pwm = d;
                ts.Duration = d <= 60 ? d : (d - 59) * 60;
                break;
        }
        return ts;
    }

    private static int ParseMinutes(byte b0, byte b1)
    {
        // The 4-bit high part is padded with 0xF0 when its bit 3 is set, so the 12-bit time keeps
        // its sign in the 16-bit value that BitUtils.GetInt16 reads with b1 as the other byte.
        byte[] tmp = { 0, (byte)((b0 & 0x08) != 0 ? 0xF0 | b0 : b0) };
        tmp[0] = b1;
        return BitUtils.GetInt16(tmp, 0, false);
    }

    private static int ParseByte(byte b0)
    {
        // The second byte is 0xFF when bit 7 of b0 is set, so an offset byte above 127 reads as
        // negative, e.g. 0xF1 gives -15.
        byte[] tmp = { 0, (byte)((b0 & 0x80) != 0 ? 0xFF : 0) };
        tmp[0] = b0;
        return BitUtils.GetInt16(tmp, 0, false);
    }
}
}

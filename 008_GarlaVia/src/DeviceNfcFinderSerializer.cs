/*
 * Builds the command buffer sent to a device. It holds a command byte, the common flags, an
 * optional PIN as minute and hour, then the device clock read with the data's sync offset.
 * Subclasses supply the offsets, the config size and the command choice.
 */
using Microsoft.Extensions.Logging;
using System;

namespace GarlaVia
{
public abstract class DeviceNfcFinderSerializer : DeviceNfcSerializer
{
    public abstract int InfoOffset { get; }
    public abstract int ReadOffset { get; }
    public abstract int WriteOffset { get; }
    public abstract int ConfigSize { get; }
    
    readonly int UpdateCalendarSize = 10;

    public abstract NfcCommand GetNfcCommand(DeviceNfc data);
    
    public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
    {   
        if(command == null)
            throw new ArgumentNullException(nameof(command));
        var dataNfc = data as DeviceNfcData;
        if (dataNfc == null)
            return new byte[ConfigSize];
        // UpdateCalendar gets exactly the ten bytes written below; other commands get ConfigSize
        // bytes, with the tail left zero.
        var buffer = new byte[command == NfcCommand.UpdateCalendar ? UpdateCalendarSize : ConfigSize];
        buffer[0] = (byte)command;
        buffer[1] = (byte)dataNfc.ComputeNfcFlags();
        buffer[2] = 0;
        buffer[3] = 0;
        int hour, minute;
        // A PIN counts only if it has four characters whose halves parse as integers, read as hour
        // then minute. For example, "0730" sets bit 0 of byte 1, minute 30 in byte 2 and hour 7 in
        // byte 3; any other PIN leaves both bytes zero.
        if(pin != null && pin.Length == 4 && int.TryParse(pin.Substring(0,2), out hour) && int.TryParse(pin.Substring(2,2), out minute))
        {
            buffer[1] |= 0x1;
            buffer[2] = (byte)minute;
            buffer[3] = (byte)hour;
        }
        // Time goes in hour, minute, second order, then the year modulo 100, the month and the
        // day.
        var date = DeviceUtilities.Now(dataNfc.SyncOffset);
        buffer[4] = (byte)date.Hour;
        buffer[5] = (byte)date.Minute;
        buffer[6] = (byte)date.Second;
        buffer[7] = (byte)(date.Year % 100);
        buffer[8] = (byte)date.Month;
        buffer[9] = (byte)date.Day;
        return buffer;
    }
}
}

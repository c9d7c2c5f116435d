/*
 * Parses the 32-byte info block read from a device into a name, product, revisions, flags and, for
 * some families, two channel times. DeviceNfcTag first derives the tag from the same bytes, and
 * that tag picks the layout. The nickname always comes from bytes 0–11, and every text field
 * passes through GetString.
 */
using System;
using System.Text;

namespace GarlaVia
{
public class DeviceNfcInfo
{
    public static readonly int InfoOffset = 0;
    public static readonly int InfoSize = 32;

    public string NickName { get; set; }
    public string ProductName { get; set; }
    public byte HardwareRevision { get; set; }
    public byte FirmwareRevision { get; set; }
    public byte LayoutRevision { get; set; }
    public byte Flags { get; set; }
    public short ChannelATime { get; set; }
    public short ChannelBTime { get; set; }
    public byte[] Info { get; set; }

    public DeviceNfcInfo(byte[] info)
    {
        // Longer blocks are accepted, but only the first 32 bytes are read.
        if (info == null || info.Length < InfoSize)
            throw new ArgumentNullException(nameof(info));
        this.Info = info;
        var tagValue = new DeviceNfcTag(info).Value;
        if (tagValue == "7051")
        {
            ProductName = GetString(info, 12, 12);
            HardwareRevision = info[24];
            FirmwareRevision = info[25];
            LayoutRevision = info[26];
            Flags = info[27];
        }
        else
        {
            // For 126x and 12Ax tags the product name moves to bytes 16–27 to make room for the
            // channel times at 12 and 14. Other tags keep it at 12–23, and both layouts read
            // revisions and flags from 28–31.
            if (DeviceInfo.Is126xFamilyTag(tagValue) || DeviceInfo.Is12AxFamilyTag(tagValue))
            {
                ProductName = GetString(info, 16, 12);
                ChannelATime = (short)BitUtils.GetInt16(info, 12, false);
                ChannelBTime = (short)BitUtils.GetInt16(info, 14, false);
            }
            else
            {
                ProductName = GetString(info, 12, 12);
            }
            HardwareRevision = info[28];
            FirmwareRevision = info[29];
            LayoutRevision = info[30];
            Flags = info[31];
        }
        NickName = GetString(info, 0, 12);
    }

    private static string GetString(byte[] data, int offset, int length)
    {
        var buf = new byte[length];
        // Zero bytes become spaces and bytes outside printable ASCII become '?', so each byte
        // yields one character. A 12-byte field therefore always gives 12 characters, e.g. "AB"
        // plus ten zeros becomes "AB" plus ten spaces.
        for (int i = 0; i < length; i++)
        {
            var c = data[offset + i];
            if (c == 0)
                buf[i] = (byte)' '; // it is Ok as we would like to remove tailing 0x0
            else if (c < 32 || c > 126)
                buf[i] = (byte)'?';
            else
                buf[i] = c;
        }
        return new string(Encoding.UTF8.GetChars(buf));
    }

    public override string ToString()
    {
        return $"[{ProductName} v{HardwareRevision}.{FirmwareRevision}/{LayoutRevision} A={ChannelATime} B={ChannelBTime} NAME={NickName}]";
    }
}

}

/*
 * Derives a device tag string from a 32-byte info block by testing markers in a fixed order: byte
 * 27, then byte 31, then ASCII text at byte 12, then an all-0xFF pattern. The first match wins.
 * With no match, or a block shorter than 32 bytes, Value stays null.
 */
using System;
using System.Linq;
using System.Text;

namespace GarlaVia
{
public class DeviceNfcTag
{
    public string Value { get; set; }

    [Obsolete("We should not create the tag from the info, since the info block is parsed according to the device tag (circular dependency)")]
    public DeviceNfcTag(DeviceNfcInfo infoData) : this(infoData.Info)
    {

    }

    public DeviceNfcTag(byte[] info)
    {
        if (info.Length < DeviceNfcInfo.InfoSize)
            return;
        // Byte 27 is tested before byte 31, so a block with 0x51 at byte 27 is "1251" whatever
        // byte 31 holds.
        if (info[27] == 0x51)
        {
            Value = "1251";
            return;
        }
        if (info[27] == 0x81)
        {
            Value = "1281";
            return;
        }
        if (info[31] == 0x61)
        {
            Value = "1261";
            return;
        }
        if (info[31] == 0x62)
        {
            Value = "1262";
            return;
        }
        if (info[31] == 0xA1)
        {
            Value = "12A1";
            return;
        }
        if (info[31] == 0xA2)
        {
            Value = "12A2";
            return;
        }
        if (info[31] == 0xA4)
        {
            Value = "12A4";
            return;
        }
        
        // Check ASCII signature if HW revision is RFU.
        if (Encoding.ASCII.GetString(info.Skip(12).Take(8).ToArray()).Equals("7051 NFC"))
        {
            Value = "7051";
            return;
        }
        if (Encoding.ASCII.GetString(info.Skip(12).Take(5).ToArray()).Equals("12.B2"))
        {
            Value = "12B2";
            return;
        }
        bool empty = true;
        // Only bytes 0 to 22 are checked, and every one of them must be 0xFF.
        for(int i = 0; i < 23; i++)
        {
            if (info[i] != 0xFF)
                empty = false;
        }
        if(empty)
        {
            Value = "8402";
        }
    }

    public static string[] AllTags()
    {
        return new[] { "1251", "1281", "1261", "1262", "12A1", "12A2", "12A4", "7051", "8402", "7051" };
    }

    public override string ToString()
    {
        return Value;
    }
}

}

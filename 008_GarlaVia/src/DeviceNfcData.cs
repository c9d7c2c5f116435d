/*
 * Holds the settings shared by NFC and BLE devices (PIN on or off, a clock offset in hours, a
 * legal-time zone) and maps the zone and PIN to and from NfcCommonFlags bits. ComputeNfcFlags and
 * FromNfcFlags reverse each other when one zone bit is set.
 */
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
/// <summary>
/// This class contains all the fields that are common to all device during NFC or BLE connection
/// </summary>
public class DeviceNfcData : DeviceNfc
{
    public bool IsPinEnabled { get; set; }
    public double? SyncOffset { get; set; }
    public TimezoneType Timezone { get; set; }
        
    public override bool IsValid(ILogger logger = null)
    {
        // A null offset always passes; otherwise it must lie within -11 to 11 hours inclusive, so
        // 11.5 fails.
        if(SyncOffset != null)
            if(SyncOffset < -11 || SyncOffset > 11)
                return false;
        return true;
    }

    public virtual NfcCommonFlags ComputeNfcFlags()
    {
        NfcCommonFlags flags = 0;
        switch(Timezone)
        {
            case TimezoneType.Australia: flags |= NfcCommonFlags.LegalTimeAustralia; break;
            case TimezoneType.Brazil: flags |= NfcCommonFlags.LegalTimeBrazil; break;
            case TimezoneType.Europe: flags |= NfcCommonFlags.LegalTimeEurope; break;
        }
        if (IsPinEnabled) flags |= NfcCommonFlags.PinEnabled;
        return flags;
    }
    
    public virtual void FromNfcFlags(NfcCommonFlags flags)
    {
        // Zone bits are tested Europe, Brazil, Australia in turn, so Europe wins when several are
        // set; no zone bit gives TimezoneType.None.
        if ((flags & NfcCommonFlags.LegalTimeEurope) != 0) Timezone = TimezoneType.Europe;
        else if ((flags & NfcCommonFlags.LegalTimeBrazil) != 0) Timezone = TimezoneType.Brazil;
        else if ((flags & NfcCommonFlags.LegalTimeAustralia) != 0) Timezone = TimezoneType.Australia;
        else Timezone = TimezoneType.None;
        if ((flags & NfcCommonFlags.PinEnabled) != 0) IsPinEnabled = true;
        else IsPinEnabled = false;
    }
}
}

/*
 * Gives device time: the local clock with no offset, else UTC shifted by the offset in hours, e.g.
 * 2 gives UTC+2.
 */
using System;
using System.Collections.Generic;

namespace GarlaVia
{
public static class DeviceUtilities
{
    public static DateTime Now(double? syncOffset)
    {
        return syncOffset == null ? DateTime.Now : DateTime.UtcNow.AddHours(syncOffset.GetValueOrDefault());
    }
}

}

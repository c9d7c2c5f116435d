/*
 * Extends the 13xx channel with one operation that sends a 12B2 slave key to the device.
 * Send12B2Key builds a 19-byte payload, encodes it as command 0x11 with the master key and checks
 * the encoded result with IsValidCommand. It then writes the command with the device's post-write
 * delay and reads back a status. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
  public class Device1321Channel : Device13xxChannel
  {
   
    public const Byte CommandAssociate12B2Key = 0x11;

    public Device1321Channel(
      IBluetoothService btService,
      ILogger logger)
      : base(btService, logger)
    {
    }

    public async Task<Boolean> Send12B2Key(
      IBluetoothDevice device,
      IKey masterKey,
      IKey slaveKey)
    {
      try
      {
        if(device == null)
        {
          throw new ArgumentNullException(nameof(device));
        }

        if(masterKey == null)
        {
          throw new ArgumentNullException(nameof(masterKey));
        }

        device.SetDefaultService(DorririaDeviceData.UuidDevice);

        var encoder = (BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey));

        var payload = new Byte[19];
        // The secret is copied from byte 0, then bytes 16 to 18 are set to 0x00, 0x00 and 0x01. A
        // secret longer than 19 bytes makes Array.Copy throw, and the catch turns that into false.
        Array.Copy(slaveKey.Secret, payload, slaveKey.Secret.Length);
        payload[16] = 0x00;
        payload[17] = 0x00;
        payload[18] = 0x01;

        var data = await encoder.EncodeCommand(CommandAssociate12B2Key, payload, 32);
        if(!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, data))
        {
          this.Logger.LogError("Data not valid: {Data}", String.Join(" ", data.Select(s => s.ToString("X2"))));
          return false;
        }

        // Only delayAfterWrite is used here; the other three values from the tuple are ignored.
        var (reatries, syncDelay, delayAfterWrite, commandDelay) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);

        var isWriteSuccessfull = await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, data, delayAfterWrite);
        if (!isWriteSuccessfull)
        {
          this.Logger.LogError($"Error writing association key with 12B2 on device {{Device}}", device.ScanDevice.Tag);
          return false;
        }

        var statusCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
        // A status of 0 counts as success; any other value is logged with its code and reported as
        // false.
        if (statusCode != 0)
        {
          this.Logger.LogError($"Error writing association key with 12B2 on device {{Device}}. Error code: {{Code}}.", device.ScanDevice.Tag, statusCode);
          return false;
        }



        return true;
      }
      catch(Exception ex2)
      {
        Logger.LogWarning(ex2, "Error while writing 12.B2 slave key. {DeviceAddress}={DeviceAddress}.", device.ScanDevice.Address);
        return false;
      }
    }
  }
}

/*
 * Drives the command and read protocol of a 12B2 device over Bluetooth LE, on top of the base
 * firmware channel. Each command method except ReadConfiguration selects the device service,
 * builds an encoder from a key and hands a byte payload to SendCommand. SendCommand reads the
 * 4-byte counter characteristic, encodes a header, splits the payload into 20-byte packets and
 * writes them one by one through WriteMessage. WriteMessage and WriteRequestHeaderMessage poll the
 * command characteristic after each write until the device reports success, pending or an error,
 * sharing one retry limit and delay. ReadConfiguration runs the flow the other way: it requests a
 * header, reads the payload in chunks, checks its CRC and deserializes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
  public class Device12B2Channel: BluetoothChannelBaseDorririaFirmware
  {
    // Service
    private readonly Device12B2Serializer serializer;
    /// <summary>
    /// Set as the device's default service before the counter and command characteristics are
    /// accessed.
    /// </summary>
    private readonly Guid UuidDevice = Guid.Parse("d973f2e0-b19e-11e2-9e96-0800200c9a66");
    /// <summary>
    /// Read by GetCounter before each header is encoded; the value must be exactly 4 bytes long.
    /// </summary>
    private readonly Guid UuidCounter = Guid.Parse("d973f2e7-b19e-11e2-9e96-0800200c9a66");
    /// <summary>
    /// Every command packet is written to this one characteristic, and every status reply and
    /// configuration chunk is read from it.
    /// </summary>
    private readonly Guid UuidCommand = Guid.Parse("d973f2e8-b19e-11e2-9e96-0800200c9a66");
    /// <summary>
    /// Poll limit shared by WriteMessage and WriteRequestHeaderMessage; with the 300 ms CheckDelay
    /// a single check can wait up to about 100 × 300 ms = 30 s, plus read time, before it throws.
    /// </summary>
    private readonly Int32 CheckMaxRetries = 100;
    private readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(300);


    public Device12B2Channel(IBluetoothService btService, ILogger logger)
      : base(btService, logger)
    {
      this.serializer = new Device12B2Serializer();
    }

    protected override byte AwakeBroadcastId => 15;


    /// <summary>
    /// Sends the time-sync payload built from the optional offset as a signed command, with the
    /// optional pin placed in the encoded header. ValidateDevice throws before anything is written
    /// if the device is null, not tagged 12B2, or not connected.
    /// </summary>
    public async Task SyncTime(IBluetoothDevice device, IKey masterKey, double? syncOffset = null, string pin = null)
    {
      this.ValidateDevice(device);
      device.SetDefaultService(this.UuidDevice);

      this.Logger.LogDebug("Synching time for device 12B2 {HwAddr}", device.ScanDevice.HwAddress);

      await this.SendCommand(
        device, 
        this.GetEncoder(device, masterKey), 
        Device12B2Serializer.SerializeSyncTime(syncOffset), 
        pin, 
        skipLastCheck: false,
        skipSignature: false);
    }


    /// <summary>
    /// Serializes the configuration and sends it as one signed command, so a payload longer than 20
    /// bytes goes out as several packets after the header.
    /// </summary>
    public async Task WriteConfiguration(IBluetoothDevice device, IKey masterKey, Device12B2Data data)
    {
      this.ValidateDevice(device);
      device.SetDefaultService(this.UuidDevice);

      var payload = this.serializer.Serialize(data, null, true);
      this.Logger.LogDebug("Synching time for device 12B2 {HwAddr}", device.ScanDevice.HwAddress);

      await this.SendCommand(
        device,
        this.GetEncoder(device, masterKey),
        payload,
        null,
        skipLastCheck: false,
        skipSignature: false);
    }


    /// <summary>
    /// Returns the decoded configuration, or null when any step fails, because every exception is
    /// caught and only logged at debug level, including a failed read and a CRC mismatch.
    /// </summary>
    public async Task<Device12B2Data> ReadConfiguration(
      IBluetoothDevice device,
      IKey masterKey)
    {
      this.ValidateDevice(device);

      try
      {
        var encoder = this.GetEncoder(device, masterKey);

        this.Logger.LogDebug("Requesting configuration to 12B2 {HwAddr}", device.ScanDevice.HwAddress);

        // Sends the 0xFA request under a signed header and waits for a reply whose bytes after the
        // first are not all zero; that reply is decoded as the header that gives the payload
        // length and CRC.
        var respHeader = await this.SendRequestHeaderCommand(device, encoder);
        var header = encoder.Decode12B2Header(respHeader);

        device.SetDefaultService(this.UuidDevice);

        // Writing 2 tells the device to start delivering payload bytes; the same byte is written
        // again after each chunk for as long as data remains.
        await device.WriteCharacteristic(this.UuidCommand, new byte[] { 2 }, false);

        this.Logger.LogDebug(
          "Reading configuration for 12B2 {HwAddr}: {PayloadLength} payload bytes",
          device.ScanDevice.HwAddress,
          header.PayloadLength);

        var payload = new byte[header.PayloadLength];
        var readBytes = 0;

        // Read configuration
        while(readBytes < header.PayloadLength)
        {
          var result = await device.ReadCharacteristic(this.UuidCommand);

          if(result.IsFailure)
          {
            throw new InvalidOperationException($"Error while reading data from 12B2 {device.ScanDevice.HwAddress}");
          }

          var bytesToRead = header.PayloadLength - readBytes;
          this.Logger.LogTrace(
            "Read {ReadBytes} bytes from {HwAddress}: {Data}",
            result.Data.Length, 
            device.ScanDevice.HwAddress, 
            ToHexString(result.Data));

          // A read may return more bytes than are still owed, so only the remainder is copied.
          // Example: with PayloadLength 45 and 20-byte reads, 20, 20 and then 5 bytes of the third
          // read are copied.
          var toCopy = result.Data.Take(Math.Min(bytesToRead, result.Data.Length)).ToArray();
          toCopy.CopyTo(payload, readBytes);
          readBytes += toCopy.Length;

          // Since the reading action is synchronous, so we notify the 
          // 12B2 we are ready for a new reading process.
          if(readBytes < header.PayloadLength)
          {
            this.Logger.LogTrace(
              "Notifying device 12B2 {HwAddr} to go ahead in configuration reading",
              device.ScanDevice.HwAddress);

            await device.WriteCharacteristic(this.UuidCommand, new byte[] { 2 }, false);
          }
        }

        // Verifying CRC
        var crc32 = Device12B2Encoder.Crc32(payload.ToArray());
        // The CRC32 of the assembled payload must equal the header's value; otherwise the
        // ArgumentException goes to the catch below and the method returns null.
        if(crc32 != header.Crc32)
        {
          throw new ArgumentException($"Checksum mismatch: got {crc32}, expected {header.Crc32}");
        }

        // Notify the device that we are done with the read process
        this.Logger.LogDebug(
          "Notifying device 12B2 {HwAddress} that read completed successfully", 
          device.ScanDevice.HwAddress);

        // 0xFF closes the read session, and it is sent only after the CRC has matched.
        await device.WriteCharacteristic(this.UuidCommand, new byte[] { 0xFF }, false);

        return this.serializer.Deserialize(payload, this.Logger);
      }
      catch(Exception ex)
      {
        this.Logger.LogDebug(ex, "Failed to read device configuration.");
        return null;
      }
    }


    /// <summary>
    /// The encoder is created with the new key, and the command 0x80 0x01 followed by the new
    /// secret is sent with skipSignature true, so Encode12B2Header is told to leave out the
    /// signature.
    /// </summary>
    public async Task SetMasterKey(IBluetoothDevice device, IKey masterKey)
    {
      this.ValidateDevice(device);
      device.SetDefaultService(this.UuidDevice);

      this.Logger.LogInformation("Setting master key to 12.B2 {HwAddress}", device.ScanDevice.HwAddress);
      var encoder = BleDeviceEncoder.CreateWithNewMasterKey<Device12B2Encoder>(device.ScanDevice.ToDevice(), masterKey);
      await this.SendCommand(
        device, 
        encoder, 
        new byte[] { 0x80, 0x01 }
          .Concat(masterKey.Secret)
          .ToArray(), 
        skipLastCheck: false, 
        skipSignature: true);
    }

    /// <summary>
    /// Signs with the previous master key and sends 0x80 0x02 followed by 16 zero bytes in place of
    /// a key. Only SetDefaultService runs on the device first; ValidateDevice is not called here.
    /// </summary>
    public async Task ResetMasterKey(IBluetoothDevice device, IKey prevMasterKey)
    {
      this.Logger.LogInformation("Resetting master key for 12.B2 {HwAddress}", device.ScanDevice.HwAddress);

      device.SetDefaultService(this.UuidDevice);

      var encoder = this.GetEncoder(device, prevMasterKey);

      await this.SendCommand(
        device,
        encoder,
        new byte[] { 0x80, 0x02 }
          .Concat(new byte[16])  // Empty out the first 16 bytes
          .ToArray(),
        skipLastCheck: false,
        skipSignature: false);
    }

    public async Task AddSlaveDevice(
      IBluetoothDevice device,
      IKey masterKey,
      IKey deviceKey,
      int index,
      string deviceAddress)
    {
      this.Logger.LogInformation(
        "Setting device key for 12.B2 {HwAddress}. DeviceAddress={DeviceAddress}, Index={Index}.",
        device.ScanDevice.HwAddress,
        deviceAddress,
        index);

      device.SetDefaultService(this.UuidDevice);

      var encoder = this.GetEncoder(device, masterKey);

      // Parses six colon-separated hex pairs into bytes. A malformed pair makes Convert.ToByte
      // throw, and fewer than six pairs make the indexing below throw.
      var mac = deviceAddress
        .Split(':')
        .Select(x => Convert.ToByte(x, 16))
        .ToArray();

      // Only the last four address bytes, mac[2] to mac[5], are sent, after the fixed prefix 0x61
      // 0x05.
      var payload = new byte[] { 0x61, 0x05, mac[2], mac[3], mac[4], mac[5] };

      // Layout: 0x83 0x01, the device key secret, one index byte and the 6-byte address block.
      // With a 16-byte secret this is 25 bytes, sent as a header plus packets of 20 and 5 bytes.
      // The (byte) cast keeps only the low 8 bits of index.
      var data = new byte[] { 0x83, 0x01 }
          .Concat(deviceKey.Secret)
          .Concat(new byte[] { (byte)index })
          .Concat(payload)
          .ToArray();

      this.Logger.LogTrace("Add command buffer: {Buffer}.", string.Join(", ", data.Select((s) => s.ToString("X2"))));

      await this.SendCommand(
        device,
        encoder,
        data,
        skipLastCheck: false,
        skipSignature: false);
    }

    public async Task RemoveSlaveDevice(
      IBluetoothDevice device,
      IKey masterKey,
      int index)
    {
      this.Logger.LogInformation(
        "Resetting device key for 12.B2 {HwAddress}. Index={Index}",
        device.ScanDevice.HwAddress,
        index);

      device.SetDefaultService(this.UuidDevice);

      var encoder = this.GetEncoder(device, masterKey);

      // Uses the same 25-byte layout as AddSlaveDevice but with sub-command 0x02 and the key and
      // address block zeroed, so only the index picks the entry.
      var data = new byte[] { 0x83, 0x02 }
       .Concat(new byte[16])
       .Concat(new byte[] { (byte)index })
       .Concat(new byte[6])
       .ToArray();

      this.Logger.LogTrace("Remove command buffer: {Buffer}.", string.Join(", ", data.Select((s) => s.ToString("X2"))));

      await this.SendCommand(
        device,
        encoder,
        data,
        skipLastCheck: false,
        skipSignature: false);
    }

    public async Task AddInputDevice(
      IBluetoothDevice device, 
      IKey masterKey, 
      IKey deviceKey,
      Device1YP2As12B2InputConfiguration configuration)
    {
      this.Logger.LogInformation(
        "Setting input key for 12.B2 {HwAddress}. Configuration={Configuration}.",
        device.ScanDevice.HwAddress,
        configuration);

      device.SetDefaultService(this.UuidDevice);
      // Validate runs before the encoder is built, so an invalid configuration throws before
      // anything is written.
      configuration.Validate();

      var encoder = this.GetEncoder(device, masterKey);


      // Layout: 0x82 0x01, the device key secret and the slot index, then for each of the two
      // buttons its channel, its function and its function time converted by BitUtils.ToBcdByte.
      var data = new byte[] { 0x82, 0x01 }
        .Concat(deviceKey.Secret)
        .Concat(new byte[] { (byte)configuration.Index })
        .Concat(new byte[] { (byte)configuration.Button1.Channel })
        .Concat(new byte[] { (byte)configuration.Button1.Function })
        .Concat(new byte[] { BitUtils.ToBcdByte(configuration.Button1.FunctionTime) })
        .Concat(new byte[] { (byte)configuration.Button2.Channel })
        .Concat(new byte[] { (byte)configuration.Button2.Function })
        .Concat(new byte[] { BitUtils.ToBcdByte(configuration.Button2.FunctionTime) })
        .ToArray();

      this.Logger.LogTrace("Add input command buffer: {Buffer}.", string.Join(", ", data.Select((s) => s.ToString("X2"))));

      await this.SendCommand(
        device,
        encoder,
        data,
        skipLastCheck: false,
        skipSignature: false);
    }

    public async Task ModifyInputDevice(
      IBluetoothDevice device,
      IKey masterKey,
      Device1YP2As12B2InputConfiguration configuration)
    {
      this.Logger.LogInformation(
        "Setting input key for 12.B2 {HwAddress}. Configuration={Configuration}.",
        device.ScanDevice.HwAddress,
        configuration);

      device.SetDefaultService(this.UuidDevice);
      configuration.Validate();

      var encoder = this.GetEncoder(device, masterKey);


      // Same layout as AddInputDevice, but with sub-command 0x03 and 16 zero bytes where the key
      // goes, so the button settings of a slot change without a key being sent.
      var data = new byte[] { 0x82, 0x03 }
        .Concat(new byte[16])
        .Concat(new byte[] { (byte)configuration.Index })
        .Concat(new byte[] { (byte)configuration.Button1.Channel })
        .Concat(new byte[] { (byte)configuration.Button1.Function })
        .Concat(new byte[] { BitUtils.ToBcdByte(configuration.Button1.FunctionTime) })
        .Concat(new byte[] { (byte)configuration.Button2.Channel })
        .Concat(new byte[] { (byte)configuration.Button2.Function })
        .Concat(new byte[] { BitUtils.ToBcdByte(configuration.Button2.FunctionTime) })
        .ToArray();

      this.Logger.LogTrace("Add input command buffer: {Buffer}.", string.Join(", ", data.Select((s) => s.ToString("X2"))));

      await this.SendCommand(
        device,
        encoder,
        data,
        skipLastCheck: false,
        skipSignature: false);
    }

    public async Task RemoveInputDevice(IBluetoothDevice device, IKey masterKey, int index)
    {
      this.Logger.LogInformation(
        "Resetting input key for 12.B2 {HwAddress}. Index={Index}",
        device.ScanDevice.HwAddress,
        index);

      device.SetDefaultService(this.UuidDevice);

      // The index must be 0 to 7. This method checks the range itself, while the add and modify
      // paths call configuration.Validate instead.
      if(index < 0 || index > 7)
      {
        throw new ApplicationException($"Index has to be between 0 and 7. Index={index}.");
      }

      var encoder = this.GetEncoder(device, masterKey);

      // 0x82 0x02, 16 zero key bytes, the index and six zero bytes for the two buttons' fields,
      // which matches the 25-byte add layout.
      var data = new byte[] { 0x82, 0x02 }
        .Concat(new byte[16])
        .Concat(new byte[] { (byte)index })
        .Concat(new byte[1])
        .Concat(new byte[1])
        .Concat(new byte[1])
        .Concat(new byte[1])
        .Concat(new byte[1])
        .Concat(new byte[1])
        .ToArray();


      this.Logger.LogTrace("Add input command buffer: {Buffer}.", string.Join(", ", data.Select((s) => s.ToString("X2"))));

      await this.SendCommand(
        device,
        encoder,
        data,
        skipLastCheck: false,
        skipSignature: false);
    }


    /// <summary>
    /// Reads a fresh counter, encodes the header over the payload, then writes the header followed
    /// by the payload in 20-byte packets, each through WriteMessage. It returns the check data of
    /// the last packet. skipLastCheck affects only that last packet, where the raw first read is
    /// returned instead of waiting for a status code.
    /// </summary>
    private async Task<byte[]> SendCommand(
      IBluetoothDevice device,
      Device12B2Encoder encoder,
      byte[] payload,
      string pin = null,
      bool skipLastCheck = false,
      bool skipSignature = false)
    {
      var counter = await this.GetCounter(device);

      // header packet
      var headerPacket = encoder.Encode12B2Header(
        payload,
        counter,
        Device12B2Source.AppBle,
        pin,
        skipSignature);

      var messages = new List<byte[]>();
      messages.Add(headerPacket);
      // Example: a 45-byte payload gives packets of 20, 20 and 5 bytes after the header, so four
      // writes in all.
      messages.AddRange(SplitPayload(payload, 20));

      byte[] res = null;
      var length = messages.Count();
      for(var i = 0; i < length; i++)
      {
        // Only the last packet must reach a success code; the packets before it may also stop at
        // pending.
        var lastPacket = i == (length - 1);
        res = await this.WriteMessage(
          device,
          messages.ElementAt(i),
          lastPacket,
          skipLastCheck && lastPacket);
      }

      return res;
    }

    /// <summary>
    /// Writes one packet of at most 20 bytes, then polls the command characteristic for a status
    /// code held in the first byte of the reply.
    /// </summary>
    private async Task<byte[]> WriteMessage(
      IBluetoothDevice device,
      byte[] data,
      Boolean isLastPacket = false,
      Boolean skipCheckVerification = false)
    {
      if(data == null) throw new ArgumentNullException(nameof(data));
      if(data.Length > 20) throw new ArgumentOutOfRangeException($"Can write up to 20 bytes (got {data.Length})");

      this.Logger.LogTrace(
        "Writing message to 12B2 {HwAddr}: {Msg}",
        device.ScanDevice.HwAddress,
        ToHexString(data));


      var result = await device.WriteCharacteristic(this.UuidCommand, data, false);
      if(result.IsFailure)
      {
        throw new InvalidOperationException("Error while writing to 12B2 " + device.ScanDevice.HwAddress + ": " + ToHexString(data));
      }

      byte[] writeCheck = null;
      var retries = 0;
      // Each pass reads the status. Success always ends the loop, and pending ends it only for
      // packets that are not the last. Error codes throw, and any other code waits CheckDelay
      // before the next read.
      while(retries < this.CheckMaxRetries)
      {
        // Let the device some time to process the command
        result = await device.ReadCharacteristic(this.UuidCommand);
        if(result.IsFailure)
        {
          throw new InvalidOperationException(
            $"Error while reading write check from 12B2 {device.ScanDevice.HwAddress}");
        }

        this.Logger.LogTrace(
          "Write check value read from 12B2 {HwAddr}: {Data}",
          device.ScanDevice.HwAddress,
          ToHexString(result.Data));

        // With skipCheckVerification the first read is returned as is, without decoding a status
        // code.
        if(skipCheckVerification)
        {
          this.Logger.LogTrace(
            "Skipping write check verification. Returning read result {Check}",
            ToHexString(result.Data));

          writeCheck = result.Data;
          break;
        }

        var code = (Device12B2Code)result.Data[0];
        this.Logger.LogDebug(
          "Checking write operation to 12B2 {HwAddr}: {Code}",
          device.ScanDevice.HwAddress,
          code.ToString());


        if(((!isLastPacket && code.IsPending()) || code.IsSuccess()))
        {
          this.Logger.LogTrace("Write check successfull: {Code}", code);
          writeCheck = result.Data;
          break;
        }
        else
        {
          if(code.IsError())
          {
            throw new ApplicationException($"Error while checking write from 12B2 {device.ScanDevice.HwAddress}: {code}");
          }
          else
          {
            await Task.Delay(this.CheckDelay);
          }
        }

        retries++;
      }

      // We still have pending, throw an error
      if(retries == this.CheckMaxRetries)
      {
        throw new OperationCanceledException($"Error while checking write from 12B2 {device.ScanDevice.HwAddress}: max retries reached");
      }

      return writeCheck;
    }

    /// <summary>
    /// The 0xFA command goes out under a signed, encoded header through WriteMessage as a packet
    /// that is not the last, so pending is accepted. WriteRequestHeaderMessage then fetches the
    /// header reply.
    /// </summary>
    private async Task<byte[]> SendRequestHeaderCommand(
      IBluetoothDevice device,
      Device12B2Encoder encoder,
      string pin = null)
    {
      // first we need to get the nonce
      var counter = await this.GetCounter(device);
      var payload = new Byte[] { 0xFA };

      // Then prepare the command

      byte[] data = encoder.Encode12B2Header(
        payload,
        counter,
        Device12B2Source.AppBle,
        pin,
        skipSignature: false);

      // Write command
      await this.WriteMessage(device, data);

      return await this.WriteRequestHeaderMessage(device);
    }

    /// <summary>
    /// Writes a bare 0xFA to the command characteristic and polls until a reply arrives whose bytes
    /// after the first are not all zero; that reply is returned as the header.
    /// </summary>
    private async Task<byte[]> WriteRequestHeaderMessage(IBluetoothDevice device)
    {
      if(device == null) throw new ArgumentNullException(nameof(device));

      var result = await device.WriteCharacteristic(this.UuidCommand, new byte[] { 0xFA }, false);
      if(result.IsFailure)
      {
        throw new InvalidOperationException($"Error while writing to 12B2 {device.ScanDevice.HwAddress}: {Device12B2Code.ConfigurationRequestCommand}");
      }

      var retries = 0;
      while(retries < this.CheckMaxRetries)
      {
        // Let the device some time to process the command
        result = await device.ReadCharacteristic(this.UuidCommand);
        if(result.IsFailure)
        {
          throw new InvalidOperationException(
            $"Error while reading write check from 12B2 {device.ScanDevice.HwAddress}");
        }

        this.Logger.LogTrace(
          "Write check value read from 12B2 {HwAddr}: {Data}",
          device.ScanDevice.HwAddress,
          ToHexString(result.Data));

        // An all-zero tail means the reply is only a status code in byte 0: pending keeps waiting,
        // an error throws, and any other code also waits and retries. A non-zero byte anywhere
        // after the first means header data.
        if(result.Data.Skip(1).All(a => a == 0))
        {
          var code = (Device12B2Code)result.Data[0];
          this.Logger.LogDebug(
            "Checking write operation to 12B2 {HwAddr}: {Code}",
            device.ScanDevice.HwAddress,
            code);


          if(code.IsPending())
            {
            this.Logger.LogTrace(
              "Write check pending: {Code}",
              code);
          }
          else
          {
            if(code.IsError())
            {
              throw new ApplicationException($"Error while checking write from 12B2 {device.ScanDevice.HwAddress}: {code}");
            }
          }
        }
        else
        {
          return result.Data;
        }

        // The delay runs after every status-only reply, so there are up to 100 reads 300 ms apart
        // before the exception below.
        await Task.Delay(this.CheckDelay);
        retries++;
      }

      // We still have pending, throw an error
      throw new OperationCanceledException($"Error while checking write from 12B2 {device.ScanDevice.HwAddress}: max retries reached");
    }

    /// <summary>
    /// Reads the counter that each header is encoded with; a value of any length other than 4 bytes
    /// throws instead of being passed to the encoder.
    /// </summary>
    private async Task<byte[]> GetCounter(IBluetoothDevice device)
    {
      const Int32 CounterLength = 4;
      var data = await device.ReadCharacteristic(this.UuidCounter);

      if(data.IsFailure) throw new InvalidOperationException("Error while reading counter from 12B2 " + device.ScanDevice.HwAddress);
      if(data.Data.Length != CounterLength) throw new ArgumentException("12B2 " + device.ScanDevice.HwAddress + " counter should be 4 bytes long: " + ToHexString(data.Data));
      this.Logger.LogDebug(
        "Got next counter for 12B2 {HwAddr}: {Counter}",
        device.ScanDevice.HwAddress,
        ToHexString(data.Data));

      return data.Data;
    }

    /// <summary>
    /// Rejects a device that is null, not tagged 12B2 or not connected, then selects the device
    /// service.
    /// </summary>
    private void ValidateDevice(IBluetoothDevice device)
    {
      if(device == null) throw new ArgumentNullException(nameof(device));
      if(device.ScanDevice.Tag != "12B2") throw new ArgumentException("Device " + device.ScanDevice.Address + " is not a 12B2 (but " + device.ScanDevice.Tag + ")");
      if(!device.IsConnected) throw new ArgumentException("Device " + device.ScanDevice.Address + " is not connected");

      device.SetDefaultService(this.UuidDevice);
    }

    private Device12B2Encoder GetEncoder(IBluetoothDevice device, IKey masterKey)
    {
      // The as cast yields null if the factory returns an encoder of another type, and that null
      // is handed to the caller.
      return BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey) as Device12B2Encoder;
    }

    private static String ToHexString(byte[] blob)
    {
      // Formats bytes for logs; for example the bytes 10 and 255 become "0x0A 0xFF".
      return String.Join(" ", blob.Select(x => "0x" + x.ToString("X2")));
    }

    private static IEnumerable<byte[]> SplitPayload(byte[] payload, Int32 size)
    {
      // Yields Length / size + 1 chunks by skipping i × size bytes each time; for 45 bytes and
      // size 20 that is 2 + 1 = 3 chunks of 20, 20 and 5 bytes.
      for(Int32 i = 0; i < (payload.Length / size) + 1; i++)
      {
        yield return payload.Skip(i * size).Take(size).ToArray();
      }
    }
  }
}

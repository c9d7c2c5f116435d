/*
 * Drives DeviceGatewayChannel and DeviceScanService against a fake radio and a fake gateway.
 * SendAwake on FakeBluetoothService records the address and, 50 ms later on a pool thread, raises
 * an advert for an optional stranger and then one for the gateway. Connect yields the FakeGateway
 * only for the gateway's own ScanDevice. FakeGateway keeps every write to the command
 * characteristic in Written, answers reads of that characteristic with CommandState, and serves
 * reads of other characteristics from Results. Tests decode Written to check the frame the channel
 * built, or queue result chunks to check how the channel reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarlaVia.Mobile.Tests
{
	/// <summary>
	/// A gateway at the other end of the BLE link: it hands out a counter, keeps what is written
	/// to the command characteristic, answers the command state and queued command results.
	/// </summary>
	class FakeGateway : IBluetoothDevice
	{
		/// <summary>
		/// The address here is upper case, while the first test awakes with a lower-case address
		/// and still gets this gateway. So the channel's address match does not depend on case.
		/// </summary>
		public ScanDevice ScanDevice { get; } = new ScanDevice { Tag = "GATEWAY", Address = "A1:B2:C3:D4:E5:F6", HwAddress = "00:11:22:33:44:55", FirmwareVersion = 24 };
		public bool IsConnected => true;
		public event EventHandler<DisconnectEventArgs> Disconnected;
		/// <summary>
		/// Writes are appended, so a command sent in several writes lands here as one contiguous
		/// frame that the tests can deserialize.
		/// </summary>
		public List<byte> Written { get; } = new List<byte>();
		/// <summary>
		/// The channel reports Success for the default of 4. The tests set 2 and 6 to reach
		/// WrongSignature and ErrorSubghz.
		/// </summary>
		public byte CommandState { get; set; } = 4;
		public Queue<byte[]> Results { get; } = new Queue<byte[]>();

		public void SetDefaultService(Guid service) { }

		public Task<BluetoothDeviceOperationResult> ReadCharacteristic(Guid characteristic, Guid? service = null, ushort offset = 0)
		{
			// The counter read gives fixed bytes. Any read of a characteristic other than the
			// counter or the command one dequeues the next chunk from Results, and Dequeue throws
			// InvalidOperationException if a test queued too few chunks.
			byte[] data = characteristic == GatewayData.UuidCounter ? new byte[] { 0, 0, 0, 7 }
				: characteristic == GatewayData.UuidCommands ? new[] { CommandState }
				: Results.Dequeue();
			return Task.FromResult(new BluetoothDeviceOperationResult(characteristic, BluetoothDeviceOperationStatus.Success, data));
		}

		public Task<BluetoothDeviceOperationResult> WriteCharacteristic(Guid characteristic, byte[] data, bool isStreamWrite, Guid? service = null)
		{
			// Writes to other characteristics succeed but are not recorded.
			if (characteristic == GatewayData.UuidCommands) Written.AddRange(data);
			return Task.FromResult(new BluetoothDeviceOperationResult(characteristic, BluetoothDeviceOperationStatus.Success));
		}

		public Task Disconnect() => Task.CompletedTask;
	}

	/// <summary>
	/// The phone's radio: an awake makes the gateway advertise a moment later; connecting to its
	/// advert gives the gateway.
	/// </summary>
	class FakeBluetoothService : IBluetoothService
	{
		public FakeGateway Gateway { get; } = new FakeGateway();
		public ScanDevice Stranger { get; set; }
		public string AwakenAddress { get; private set; }
		public event EventHandler<ScanResultEventArgs> ScanResultReceived;
		public event EventHandler<BluetoothServiceStateChangedEventArgs> StateChanged;
		/// <summary>
		/// True while any handler is attached. The scan tests use it to see that a finished or
		/// disposed scan has unsubscribed.
		/// </summary>
		public bool Listened => ScanResultReceived != null;

		public Task SendAwake(string deviceAddress, byte? broadcastId, byte duration, int intervalMs, int timeoutMs = -1, CancellationToken cancellationToken = default)
		{
			AwakenAddress = deviceAddress;
			// The adverts arrive on another thread after a delay, as they would from a radio,
			// rather than inside the SendAwake call. When a stranger is set, its advert comes
			// first, so a test can check what the channel does with a non-matching advert seen
			// before the gateway.
			return Task.Run(async () =>
			{
				await Task.Delay(50);
				if (Stranger != null) ScanResultReceived?.Invoke(this, new ScanResultEventArgs(null, Stranger));
				ScanResultReceived?.Invoke(this, new ScanResultEventArgs(null, Gateway.ScanDevice));
			});
		}

		/// <summary>
		/// This is a reference comparison: any other ScanDevice, even one with equal fields,
		/// connects to null.
		/// </summary>
		public Task<IBluetoothDevice> Connect(ScanDevice scanDevice) => Task.FromResult<IBluetoothDevice>(scanDevice == Gateway.ScanDevice ? Gateway : null);
		/// <summary>
		/// Nothing is ever reported as already connected, so the channel cannot reuse an existing
		/// connection here.
		/// </summary>
		public bool IsConnected(string deviceAddressOrHwAddress, out IBluetoothDevice device) { device = null; return false; }
		public bool IsEnabled() => true;
		public Task<bool> EnableBluetooth() => Task.FromResult(true);
		public bool EnableLeScan(BluetoothServiceLeScanMode mode) => true;
		public Task<bool> DisableLeScan(int delayMs = 200) => Task.FromResult(true);
		public Task<bool> SendAdvertise(byte[] payload, int ms) => Task.FromResult(true);
		public Task DisconnectAll() => Task.CompletedTask;
	}

	public class GatewayChannelTests
	{
		static readonly byte[] Secret = Enumerable.Range(100, 16).Select(x => (byte)x).ToArray();

		[Fact]
		public async Task ActuatorPairingCommandReachesTheGatewayAndReadsBack()
		{
			var bt = new FakeBluetoothService();
			var channel = new DeviceGatewayChannel(bt, NullLogger.Instance);
			// The awake goes to the address exactly as given, lower case included.
			var gateway = await channel.AwakeAndConnect("a1:b2:c3:d4:e5:f6", false, new CancellationTokenSource(5000).Token);
			Assert.Same(bt.Gateway, gateway);
			Assert.Equal("a1:b2:c3:d4:e5:f6", bt.AwakenAddress);
			var actuator = new Bliss2Address(Bliss2DeviceType.Actuator, 0x030201);
			var settings = new ActuatorSettings { Mode = ActuatorMode.Heating, BlissSerialNumber = "0A:0B:0C" };

			Assert.Equal(DeviceGatewayChannel.CommandResult.Success, await channel.SendPairActuator(gateway, Secret, actuator, settings));

			// The deserializer accounts for every written byte, so the channel wrote exactly one
			// frame and nothing after it.
			var command = new Bliss2CommandDeserializer().Deserialize(bt.Gateway.Written.ToArray());
			Assert.True(command.IsLengthCorrect);
			Assert.Equal(0, command.BytesNotParsed);
			Assert.Equal(actuator, command.Address);
			Assert.Equal(Bliss2CommandType.AddActuator, command.CommandCode);
			var sent = Assert.IsType<ActuatorSettings>(command.Command);
			Assert.Equal(ActuatorMode.Heating, sent.Mode);
			Assert.Equal("0A:0B:0C", sent.BlissSerialNumber);
		}

		[Fact]
		public async Task AwakeAndConnectSkipsAnUntaggedAdvertFromAnotherAddress()
		{
			// The stranger has neither the gateway's address nor any tag, and its advert arrives
			// before the gateway's.
			var bt = new FakeBluetoothService { Stranger = new ScanDevice { Address = "0F:0E:0D:0C:0B:0A", HwAddress = "66:77:88:99:AA:BB" } };
			var channel = new DeviceGatewayChannel(bt, NullLogger.Instance);

			var gateway = await channel.AwakeAndConnect("A1:B2:C3:D4:E5:F6", false, new CancellationTokenSource(5000).Token);

			Assert.Same(bt.Gateway, gateway);
		}

		/// <summary>
		/// A connect that gets no device, a find that finds and a scan that is disposed each stop
		/// listening to the radio (the first two just after their task ends).
		/// </summary>
		[Fact]
		public async Task ScansStopListeningWhenTheyEnd()
		{
			// This stranger carries the gateway's tag but a different address, and its advert
			// comes first. The call ends with null because the fake connects only the gateway's
			// ScanDevice.
			var bt = new FakeBluetoothService { Stranger = new ScanDevice { Tag = "GATEWAY", Address = "0F:0E:0D:0C:0B:0A", HwAddress = "66:77:88:99:AA:BB" } };
			Assert.Null(await new DeviceGatewayChannel(bt, NullLogger.Instance).AwakeAndConnect("A1:B2:C3:D4:E5:F6", false, CancellationToken.None, deviceTag: "GATEWAY"));
			// The handler may be removed just after the returned task completes, so the check
			// spins for up to 2 seconds instead of reading Listened at once.
			Assert.True(SpinWait.SpinUntil(() => !bt.Listened, 2000));

			var scans = new DeviceScanService(bt, NullLogger.Instance);
			// Find passes over the tagged stranger and returns the advert whose address matches.
			Assert.Same(bt.Gateway.ScanDevice, await scans.Find("A1:B2:C3:D4:E5:F6", "GATEWAY", CancellationToken.None));
			Assert.True(SpinWait.SpinUntil(() => !bt.Listened, 2000));
			// Disposing the scan has to detach the handler synchronously, because Listened is
			// checked without waiting.
			scans.Scan(_ => { }, "GATEWAY").Dispose();
			Assert.False(bt.Listened);
		}

		[Fact]
		public async Task CommandStatesMapToResults()
		{
			var channel = new DeviceGatewayChannel(new FakeBluetoothService(), NullLogger.Instance);
			var address = new Bliss2Address(Bliss2DeviceType.Thermostat, 1);
			// The 24 matches the FirmwareVersion the fake gateway advertises.
			var command = new Bliss2CommandSerializer(24).CreateSetNameCommand(address, "Kitchen");

			// The command is written before the state is read, so even a refused command leaves
			// its frame in Written, and the name decodes from that frame.
			var unsigned = new FakeGateway { CommandState = 2 };
			Assert.Equal(DeviceGatewayChannel.CommandResult.WrongSignature, await channel.SendCommand(unsigned, Secret, command));
			var name = new Bliss2CommandDeserializer().Deserialize(unsigned.Written.ToArray());
			Assert.Equal("Kitchen", name.Command);

			// A fresh gateway keeps this frame apart from the one written above.
			var subGhz = new FakeGateway { CommandState = 6 };
			Assert.Equal(DeviceGatewayChannel.CommandResult.ErrorSubghz, await channel.SendCommand(subGhz, Secret, command));
		}

		[Fact]
		public async Task ListDevicesReadsTheChunkedResult()
		{
			var gateway = new FakeGateway();
			// Length 10 (2 + 8 data bytes) split over two reads; type byte then address.
			gateway.Results.Enqueue(new byte[] { 0, 10, 0x80, 1, 2, 3 });
			gateway.Results.Enqueue(new byte[] { 0x81, 4, 5, 6 });

			var devices = await new DeviceGatewayChannel(new FakeBluetoothService(), NullLogger.Instance).SendListDevices(gateway, Secret);

			// Each address takes its three bytes low byte first, so 1, 2, 3 give 0x030201 and 4,
			// 5, 6 give 0x060504. The type bytes 0x80 and 0x81 come back as a thermostat and an
			// actuator.
			Assert.Equal(new[] { new Bliss2Address(Bliss2DeviceType.Thermostat, 0x030201), new Bliss2Address(Bliss2DeviceType.Actuator, 0x060504) }, devices);
		}

		[Fact]
		public void GeneratedSettingsCommandsDecodeBack()
		{
			var address = new Bliss2Address(Bliss2DeviceType.Thermostat, 0x030201);
			var settings = Bliss2SettingsExtensions.DefaultSettings();
			var current = Bliss2SettingsExtensions.DefaultSettings();
			current.Season = Bliss2Season.Summer;

			// GenerateCommands yields bare command bodies. Before decoding, each body gets a
			// four-byte prefix whose second byte is its length plus 2, and eight zero bytes after
			// it, so a 5-byte body gets a length byte of 7.
			var frames = new Bliss2CommandGenerator(address, settings, null, 24, 10, "Europe/Rome", "Hall", false, null)
				.GenerateCommands(DateTime.UtcNow, true, false)
				.Select(c => new Bliss2CommandDeserializer().Deserialize(new byte[] { 0, (byte)(c.Length + 2), 0, 1 }.Concat(c).Concat(new byte[8]).ToArray()))
				.ToList();

			Assert.Equal(Bliss2CommandType.ConfigurationTransaction, frames.First().CommandCode);
			Assert.Equal("END", frames.Last().Command);
			// The deserializer reads no block or power supply payload; every other command decodes.
			Assert.All(frames.Where(f => f.CommandCode != Bliss2CommandType.SetBlock && f.CommandCode != Bliss2CommandType.SetPowerSupply), f => Assert.NotEqual("PARSING-ERROR", f.Command));
			Assert.Equal(settings.UnitOfMeasure, frames.Single(f => f.CommandCode == Bliss2CommandType.SetUnitOfMeasure).Command);
			Assert.All(frames.Where(f => f.CommandCode == Bliss2CommandType.SetUnitOfMeasure || f.CommandCode == Bliss2CommandType.SetThermalDifference), f => Assert.Equal(0, f.BytesNotParsed));
			// The decoded schedule is compared through Equals on the settings' own schedule
			// object.
			var schedule = Assert.IsType<Bliss2AutomaticSchedule>(frames.Single(f => f.CommandCode == Bliss2CommandType.SetSchedule).Command);
			Assert.True(settings.AutomaticSchedule.Equals(schedule));

			// Only what differs is sent when the device state is known.
			var changed = new Bliss2CommandGenerator(address, settings, current, 24, 10, "Europe/Rome", null).GenerateCommands(DateTime.UtcNow, false, false);
			Assert.Equal((byte)Bliss2CommandType.SetSeason, Assert.Single(changed)[5]);
		}
	}
}

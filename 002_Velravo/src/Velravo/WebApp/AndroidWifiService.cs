/*
 * Scans for WiFi networks and joins a requested one by registering itself as a receiver for
 * scan-result and network-state broadcasts. StartScan checks fine-location permission; when it is
 * granted, the service enables WiFi, registers the receiver once and starts a scan. Pause and
 * Resume unregister and re-register the receiver while a scan is wanted. Connect stores a target
 * network, and each scan-results broadcast retries joining it until it appears. The network-state
 * broadcast completes the pending task once the device is on that SSID. Only one connect can be
 * pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Android.Util;

namespace Velravo.WebApp
{
	/// <summary>Service to manage WiFi operations.</summary>

	/// Note:
	///
	///    As of Android 10, it's not possible to write the network
	///    SSID into the WifiManager.  Instead, the app must use a
	///    WifiNetworkSpecifier.
	///
	///    This trick below seems to work (for now), and appears to
	///    come from:
	///    https://stackoverflow.com/a/55976908/16968
	///    https://stackoverflow.com/a/56132538/16968
	///

	public class AndroidWifiService : BroadcastReceiver
	{
		private readonly MainActivity activity;
		private readonly WifiManager wifiManager;

		/// <summary>
		/// A non-null filter marks the receiver as registered, so registering and unregistering
		/// each happen only once.
		/// </summary>
		private IntentFilter? wifiScanFilter;
		private NetworkInfo? networkInfo;
		private WifiInfo? wifiInfo;

		private string? connectSsid;
		private string? connectSecret;

		private bool executeScan;
		private bool writeSettingsPermissionGranted = false;
		/// <summary>
		/// This is set once a join has been started and is cleared only by CancelConnect, so scan
		/// broadcasts do not restart a join that is in progress.
		/// </summary>
		private bool isConnecting;

		private TaskCompletionSource<bool>? tcsConnect;

		/// <summary>
		/// This stays false until a network-state broadcast has arrived.
		/// </summary>
		public bool IsConnected => networkInfo?.IsConnected ?? false;

		public WifiScanResult? WifiConnection
		{
			get
			{
				if (wifiInfo is not null)
				{
					// Android reports a UTF-8 SSID in double quotes; trimming turns "\"Home\""
					// into "Home".
					string? ssid = wifiInfo.SSID?.Trim('"');

					return new WifiScanResult
					{
						Ssid = ssid,
						Name = ssid,
						Capabilities = null,
						Frequency = wifiInfo.Frequency,
						Rssi = wifiInfo.Rssi,
					};
				}

				return null;
			}
		}

		public event EventHandler<WifiScanEventArgs>? WifiScanUpdate;

		public AndroidWifiService(MainActivity activity)
		{
			if (activity is null) throw new ArgumentNullException(nameof(activity));

			this.activity = activity ?? throw new ArgumentNullException(nameof(activity));
			this.wifiManager = (WifiManager)activity.GetSystemService(Context.WifiService);
		}

		private void OnWifiScanUpdate(IEnumerable<ScanResult> results)
		{
			// Name prefers the operator friendly name and falls back to the unquoted SSID. ToArray
			// hands the handlers a fixed snapshot of the results.
			this.WifiScanUpdate?.Invoke(this, new WifiScanEventArgs
			{
				ScanResults = results.Select(x => new WifiScanResult
				{
					Ssid = x.Ssid?.Trim('"'),
					Name = x.OperatorFriendlyName?.ToString() ?? x.Ssid?.Trim('"'),
					Capabilities = x.Capabilities,
					Frequency = x.Frequency,
					Rssi = x.Level,
				}).ToArray()
			});
		}

		public void Pause() => PauseScan();

		private void PauseScan()
		{
			try
			{
				if (this.wifiScanFilter is not null)
				{
					this.wifiScanFilter = null;
					activity.UnregisterReceiver(this);
				}
			}
			catch (Exception ex)
			{
				Log.Debug("WEBAPP", "Exception while unregistering WiFi scanner:");
				Log.Debug("WEBAPP", ex.ToString());
			}
		}

		public void Resume()
		{
			// This resumes only if StartScan was called and StopScan has not been called since.
			if (this.executeScan) ResumeScan();
		}

		/// <summary>
		/// The scan starts only from the permission callback, so nothing is scanned while fine
		/// location is denied.
		/// </summary>
		private void ResumeScan()
		{
			// Test permissions to see if we can (still) eexcute the scan.
			activity.CheckPermission(Manifest.Permission.AccessFineLocation, AccessFineLocationPermissionGrantedCallback);
		}

		private void ResumeScanWithPermissionsGranted()
		{
			try
			{
				if (!this.wifiManager.IsWifiEnabled)
				{
					this.wifiManager.SetWifiEnabled(true);
				}

				if (this.wifiScanFilter == null)
				{
					this.wifiScanFilter = new IntentFilter();
					this.wifiScanFilter.AddAction(WifiManager.ScanResultsAvailableAction);
					this.wifiScanFilter.AddAction(WifiManager.NetworkStateChangedAction);

					activity.RegisterReceiver(this, this.wifiScanFilter);
				}

				// Each call requests a fresh scan, and its results arrive later through OnReceive.
				this.wifiManager.StartScan();
			}
			catch (Exception ex)
			{
				Log.Warn("WEBAPP", "Exception while starting WiFi scanner:");
				Log.Warn("WEBAPP", ex.ToString());
			}
		}

		private bool AccessFineLocationPermissionGrantedCallback(string permission, Permission grantResult)
		{
			if (permission == Manifest.Permission.AccessFineLocation)
			{
				if (grantResult == Permission.Granted)
				{
					ResumeScanWithPermissionsGranted();
				}

				// True means this callback handled the permission, whether or not it was granted;
				// any other permission returns false.
				return true;
			}

			return false;
		}

		public void StartScan()
		{
			this.executeScan = true;
			ResumeScan();
		}

		public void StopScan()
		{
			this.executeScan = false;
			PauseScan();
		}

		public Task<bool> Connect(string ssid, string? secret = null)
		{
			// A second call while a connect is pending throws. A successful connection or
			// CancelConnect frees the slot.
			if (this.tcsConnect is not null) throw new InvalidOperationException("Connect() called multiple times");

			this.tcsConnect = new TaskCompletionSource<bool>();

			this.connectSsid = ssid;
			this.connectSecret = secret;

			// ConnectWithAddNetwork does nothing unless this flag is set.
			this.writeSettingsPermissionGranted = true;
			Connect();

			// The task stays pending until the device connects to the SSID or CancelConnect
			// cancels it; there is no timeout.
			return this.tcsConnect.Task;
		}

		public Task CancelConnect()
		{
			this.connectSsid = null;
			this.connectSecret = null;
			this.isConnecting = false;

			// The field is cleared before cancelling, so a new Connect can start right away.
			var tcs = this.tcsConnect;
			this.tcsConnect = null;
			tcs?.TrySetCanceled();

			return Task.CompletedTask;
		}

		// Implementation of BroadcastReceiver
		public override void OnReceive(Context? context, Intent? intent)
		{
			if (intent!.Action == WifiManager.ScanResultsAvailableAction)
			{
				// A target that is not yet being joined is retried on every scan result, which
				// covers a network that was out of range at the first attempt.
				if (this.connectSsid is not null && !this.isConnecting)
				{
					Connect();
				}

				this.wifiInfo = wifiManager.ConnectionInfo;
				OnWifiScanUpdate(wifiManager.ScanResults);
			}

			if (intent.Action == WifiManager.NetworkStateChangedAction)
			{
				this.networkInfo = (NetworkInfo?)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo);

                if (IsSameSsid(wifiManager.ConnectionInfo?.SSID, this.connectSsid)
                    && this.tcsConnect is not null
                    && this.networkInfo.IsConnected)
                {
                    // The field is nulled before CancelConnect, so the cancel finds no task and
                    // the result stays true. CancelConnect then resets the target and the
                    // connecting flag.
                    this.tcsConnect?.TrySetResult(true);
                    this.tcsConnect = null;
                    CancelConnect();
                }
			}
		}

		private void Connect()
		{
			ConnectWithAddNetwork();
		}

		private void ConnectWithAddNetwork()
		{
			if (this.isConnecting || !this.writeSettingsPermissionGranted) return;

			// Quotes are stripped and added back, so both Home and "Home" become the SSID wrapped
			// in exactly one pair of quotes. A null secret leaves the key unset.
			var config = new WifiConfiguration
			{
				Ssid = $"\"{connectSsid?.Trim('"')}\"",
				PreSharedKey = connectSecret is null ? null : $"\"{connectSecret}\"",
			};

            try
            {
				// If the SSID is not in the last scan, the attempt stops here, and the next
				// scan-results broadcast tries again.
				if (wifiManager.ScanResults.FirstOrDefault(x => IsSameSsid(x.Ssid, connectSsid)) is null)
				{
					// Network with the requested SSID not known to the WifiManager.
					return;
				}

                // An already-saved network is reused. SingleOrDefault throws when two saved
                // entries match, and that exception lands in the catch below.
                int? networkId = wifiManager.ConfiguredNetworks
                    .Where(x => IsSameSsid(x.Ssid, connectSsid))
                    .SingleOrDefault()?.NetworkId;
                if (networkId is null)
                {
                    networkId = wifiManager.AddNetwork(config);
                }
                // AddNetwork returns a negative id on failure.
                if (networkId < 0) return;
                
                wifiManager.Disconnect();
                // Passing true asks Android to disable the other saved networks so that this one
                // is chosen.
                if (!wifiManager.EnableNetwork(networkId.Value, true)) return;
                wifiManager.Reconnect();
                this.isConnecting = true;
            }
            catch (Exception ex)
            {
                Log.Warn("WEBAPP", $"Exception while tryign to connect to {connectSsid}:");
                Log.Warn("WEBAPP", ex.ToString());
            }
		}

		/// <summary>
		/// Quotes are ignored on both sides, and two null SSIDs count as equal.
		/// </summary>
		private bool IsSameSsid(string? ssid1, string? ssid2)
			=> ssid1?.Trim('"') == ssid2?.Trim('"');

		/// <summary>Basic details about a listed WiFi network.</summary>
		/// <remarks>Fields named so JSON is appropriate for Finder.</remarks>
		public class WifiScanResult
		{
			/// <summary>The network's SSID.</summary>
			public string? Ssid { get; set; }

			/// <summary>
			/// The displayed name for the network (which can differ from the SSID)
			/// </summary>
			public string? Name { get; set; }

			/// <summary>
			/// The network configuration string.
			/// (Relevant to adding new networks.)
			/// </summary>
			public string? Capabilities { get; set; }

			/// <summary>The frequency of the AP's radio channel in MHz.</summary>
			public int Frequency { get; set; }

			/// <summary>Detected signal level in dBm.</summary>
			public int Rssi { get; set; }
		}

		/// <summary>
		/// Implements `IEqualityComparer&lt;WifiScanResult&gt;` to compare
		/// scan results based on SSID alone.
		/// </summary>
		public class WifiScanResultEqualityComparer : EqualityComparer<WifiScanResult>
		{
			public override bool Equals(WifiScanResult? scanResult1, WifiScanResult? scanResult2)
				=> scanResult1?.Ssid == scanResult2?.Ssid;

			/// <summary>
			/// A null SSID hashes like an empty one, so two results with null SSIDs, which Equals
			/// treats as equal, share a hash.
			/// </summary>
			public override int GetHashCode(WifiScanResult scanResult)
				=> (scanResult.Ssid ?? "").GetHashCode();
		}

		public class WifiScanEventArgs : EventArgs
		{
			public IReadOnlyList<WifiScanResult> ScanResults { get; set; }
		}
	}
}

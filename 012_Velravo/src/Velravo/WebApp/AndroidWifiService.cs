/*
 * Wraps WifiManager as a broadcast receiver for scanning and joining Wi‑Fi networks. StartScan
 * records that scanning is wanted and, once fine location permission is granted, switches Wi‑Fi
 * on, registers for scan-result and network-state broadcasts and starts a scan. Each scan-result
 * broadcast refreshes the current connection info and raises WifiScanUpdate with a snapshot of the
 * results. Connect stores the target SSID and secret and tries to join only when that SSID appears
 * in the latest scan, retrying on later scans. Its task completes when a network-state broadcast
 * reports a connection to that SSID, or is cancelled by CancelConnect. Pause and Resume tie the
 * receiver registration to the activity lifecycle, and executeScan tells Resume whether to
 * restart.
 */
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class AndroidWifiService : BroadcastReceiver
    {
        readonly MainActivity activity;
        readonly WifiManager wifiManager;

        /// <summary>
        /// Non-null exactly while this receiver is registered; PauseScan and
        /// ResumeScanWithPermissionsGranted use it as the registration flag.
        /// </summary>
        IntentFilter wifiScanFilter;
        /// <summary>
        /// Last value from a network-state broadcast; null until the first one arrives.
        /// </summary>
        NetworkInfo networkInfo;
        WifiInfo wifiInfo;
        /// <summary>
        /// Non-null while a join is wanted; each scan-result broadcast retries the join while it is
        /// set.
        /// </summary>
        string connectSsid;
        string connectSecret;
        bool executeScan;
        /// <summary>
        /// Set by the public Connect; the join attempt returns without doing anything while it is
        /// false.
        /// </summary>
        bool writeSettingsPermissionGranted;
        /// <summary>
        /// True once the join calls have been issued, so later scans do not repeat them;
        /// CancelConnect resets it.
        /// </summary>
        bool isConnecting;
        /// <summary>
        /// Non-null while a Connect call is pending; a second Connect before completion or cancel
        /// throws.
        /// </summary>
        TaskCompletionSource<bool> tcsConnect;

        public bool IsConnected
        {
            get
            {
                // False until a network-state broadcast has been received.
                return networkInfo?.IsConnected ?? false;
            }
        }

        public WifiScanResult WifiConnection
        {
            get
            {
                if (wifiInfo != null)
                {
                    // Android reports SSIDs wrapped in double quotes, so they are stripped here to
                    // give the bare name.
                    string ssid = wifiInfo.SSID?.Trim('"');
                    return new WifiScanResult
                    {
                        Ssid = ssid,
                        Name = ssid,
                        Capabilities = null,
                        Frequency = wifiInfo.Frequency,
                        Rssi = wifiInfo.Rssi
                    };
                }
                else
                {
                    return null;
                }
            }
        }

        public event EventHandler<WifiScanEventArgs> WifiScanUpdate;

        public AndroidWifiService(MainActivity activity)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
            this.activity = activity ?? throw new ArgumentNullException(nameof(activity));
            // Used for every scan, permission-free query and join below.
            wifiManager = (WifiManager)activity.GetSystemService(Context.WifiService);
        }

        void OnWifiScanUpdate(IEnumerable<ScanResult> results)
        {
            // Copied to a local so a handler removed between the check and the call cannot leave a
            // null delegate.
            var e = WifiScanUpdate;
            if (e != null)
            {
                var args = new WifiScanEventArgs
                {
                    ScanResults = results.Select(x => new WifiScanResult
                    {
                        Ssid = x.Ssid?.Trim('"'),
                        Name = x.OperatorFriendlyName?.ToString() ?? x.Ssid?.Trim('"'),
                        Capabilities = x.Capabilities,
                        Frequency = x.Frequency,
                        Rssi = x.Level
                    }).ToArray()
                }; ;

                e(this, args);
            }
        }

        public void Pause()
        {
            PauseScan();
        }

        void PauseScan()
        {
            try
            {
                // Unregisters only when registered; the filter is cleared first, so the service
                // counts as unregistered even if UnregisterReceiver throws.
                if (wifiScanFilter != null)
                {
                    wifiScanFilter = null;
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
            if (executeScan)
            {
                ResumeScan();
            }
        }

        void ResumeScan()
        {
            // The scan itself starts only from the permission callback; if permission is denied,
            // no scan starts.
            activity.CheckPermission(Android.Manifest.Permission.AccessFineLocation, AccessFineLocationPermissionGrantedCallback);
        }

        void ResumeScanWithPermissionsGranted()
        {
            try
            {
                if (!wifiManager.IsWifiEnabled)
                {
                    // Scanning needs Wi‑Fi on, so it is switched on first if needed.
                    wifiManager.SetWifiEnabled(true);
                }

                // Registers only once, so repeated StartScan or Resume calls just trigger another
                // scan.
                if (wifiScanFilter == null)
                {
                    wifiScanFilter = new IntentFilter();
                    wifiScanFilter.AddAction(WifiManager.ScanResultsAvailableAction);
                    wifiScanFilter.AddAction(WifiManager.NetworkStateChangedAction);
                    activity.RegisterReceiver(this, wifiScanFilter);
                }

                wifiManager.StartScan();
            }
            catch (Exception ex)
            {
                Log.Warn("WEBAPP", "Exception while starting WiFi scanner:");
                Log.Warn("WEBAPP", ex.ToString());
            }
        }

        bool AccessFineLocationPermissionGrantedCallback(string permission, Android.Content.PM.Permission grantResult)
        {
            if (permission == Android.Manifest.Permission.AccessFineLocation)
            {
                if (grantResult == Android.Content.PM.Permission.Granted)
                {
                    ResumeScanWithPermissionsGranted();
                }
                // True for the fine-location permission whether it was granted or not; false for
                // any other permission.
                return true;
            }
            return false;
        }

        public void StartScan()
        {
            // Remembered so that Resume restarts scanning after a Pause.
            executeScan = true;
            ResumeScan();
        }

        public void StopScan()
        {
            executeScan = false;
            PauseScan();
        }

        public Task<bool> Connect(string ssid, string secret = null)
        {
            if (tcsConnect != null)
            {
                throw new InvalidOperationException("Connect() called multiple times");
            }

            tcsConnect = new TaskCompletionSource<bool>();
            connectSsid = ssid;
            connectSecret = secret;
            writeSettingsPermissionGranted = true;
            // The first attempt is made at once; if the SSID has not been seen yet, it is retried
            // when scan results arrive.
            Connect();
            return tcsConnect.Task;
        }

        public Task CancelConnect()
        {
            connectSsid = null;
            connectSecret = null;
            isConnecting = false;
            // The field is cleared before cancelling, so code continuing from the cancelled task
            // can call Connect again without hitting the multiple-call check.
            var tcs = tcsConnect;
            tcsConnect = null;
            tcs?.TrySetCanceled();
            return Task.CompletedTask;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == WifiManager.ScanResultsAvailableAction)
            {
                // Retries on every scan while a target is set and no join has been issued yet.
                if (connectSsid != null && !isConnecting)
                {
                    Connect();
                }

                // Refreshed before the event is raised, so handlers reading WifiConnection see the
                // current connection.
                wifiInfo = wifiManager.ConnectionInfo;
                OnWifiScanUpdate(wifiManager.ScanResults);
            }

            if (intent.Action == WifiManager.NetworkStateChangedAction)
            {
                networkInfo = (NetworkInfo)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo);

                // Completes only for the target network, with quotes ignored on both sides, and
                // only while a Connect call is pending.
                if (IsSameSsid(wifiManager.ConnectionInfo?.SSID, connectSsid) && tcsConnect != null)
                {
                    if (networkInfo.IsConnected)
                    {
                        tcsConnect?.TrySetResult(true);
                        // Cleared before CancelConnect so its cancel does not touch the completed
                        // task; CancelConnect then clears the target and isConnecting.
                        tcsConnect = null;
                        CancelConnect();
                    }
                }
            }
        }

        void Connect()
        {
            ConnectWithAddNetwork();
        }

        void ConnectWithAddNetwork()
        {
            if (isConnecting || !writeSettingsPermissionGranted)
            {
                return;
            }

            var config = new WifiConfiguration
            {
                Ssid = "\"" + connectSsid?.Trim('"') + "\"",
                PreSharedKey = connectSecret != null ? "\"" + connectSecret + "\"" : null
            };

            try
            {
                if (wifiManager.ScanResults.FirstOrDefault(x => IsSameSsid(x.Ssid, connectSsid)) == null)
                {
                    return; // Was not seen, wait for retry when scan results arrive
                }

                // Reuses an existing saved network with the same SSID; if more than one matches,
                // SingleOrDefault throws and the catch below logs it.
                int? networkId = wifiManager.ConfiguredNetworks.Where(x => IsSameSsid(x.Ssid, connectSsid)).SingleOrDefault()?.NetworkId;

                if (networkId == null)
                {
                    networkId = wifiManager.AddNetwork(config);
                    if (networkId == -1)
                    {
                        return; // Was rejected, wait for retry when scan results arrive
                    }
                }

                // Disconnects, enables this network while disabling the others (the true
                // argument), then reconnects, so the device moves to the target.
                wifiManager.Disconnect();
                wifiManager.EnableNetwork(networkId.Value, true);
                wifiManager.Reconnect();
                // Set only after all join calls succeed; if one throws, the next scan-result
                // broadcast tries again.
                isConnecting = true;
            }
            catch (Exception ex)
            {
                Android.Util.Log.Warn("WEBAPP", "Exception while tryign to connect to " + connectSsid + ":");
                Android.Util.Log.Warn("WEBAPP", ex.ToString());
            }
        }

        bool IsSameSsid(string ssid1, string ssid2)
        {
            // Quotes are ignored, and two nulls count as the same SSID.
            return ssid1?.Trim('"') == ssid2?.Trim('"');
        }

        public class WifiScanResult
        {
            public string Ssid { get; set; }
            public string Name { get; set; }
            public string Capabilities { get; set; }
            public int Frequency { get; set; }
            public int Rssi { get; set; }
        }

        /// <summary>
        /// Two results are equal when their SSIDs match, so entries for the same network from
        /// different access points collapse to one, for example with Distinct.
        /// </summary>
        public class WifiScanResultEqualityComparer : System.Collections.Generic.EqualityComparer<WifiScanResult>
        {
            public override bool Equals(WifiScanResult scanResult1, WifiScanResult scanResult2)
            {
                return scanResult1?.Ssid == scanResult2?.Ssid;
            }

            public override int GetHashCode(WifiScanResult scanResult)
            {
                // A null SSID hashes like an empty string.
                return (scanResult.Ssid ?? "").GetHashCode();
            }
        }

        public class WifiScanEventArgs : EventArgs
        {
            public IReadOnlyList<WifiScanResult> ScanResults { get; set; }
        }
    }
}

// Stands in for Android.Net and Android.Net.Wifi of Mono.Android: URIs, and a Wi-Fi with no networks in
// range until a run gives them (the runner's line `wifi <file>`). The file lists the networks in range,
// as a scan reports them:
//   [ { "ssid": "Home", "capabilities": "[WPA2-PSK-CCMP][ESS]", "frequency": 2412, "level": -48 } ]
// A scan reports them (ScanResults and the SCAN_RESULTS broadcast); joining one of them connects to it
// (ConnectionInfo and the STATE_CHANGE broadcast).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Net
{
    /// <summary>scheme:[//authority]path[?query][#fragment]; the parts are answered decoded, as Android does.</summary>
    public sealed class Uri : Java.Lang.Object, IParcelable
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
            var rest = text;
            var hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                Fragment = Decode(rest.Substring(hash + 1), false);
                rest = rest.Substring(0, hash);
            }
            var question = rest.IndexOf('?');
            if (question >= 0)
            {
                EncodedQuery = rest.Substring(question + 1);
                rest = rest.Substring(0, question);
            }
            var colon = rest.IndexOf(':');
            if (colon > 0 && rest.Substring(0, colon).All(c => char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '.'))
            {
                Scheme = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            if (rest.StartsWith("//"))
            {
                var slash = rest.IndexOf('/', 2);
                var authority = slash >= 0 ? rest.Substring(2, slash - 2) : rest.Substring(2);
                rest = slash >= 0 ? rest.Substring(slash) : "";
                var at = authority.LastIndexOf('@');
                var hostPort = at >= 0 ? authority.Substring(at + 1) : authority;
                var portColon = hostPort.LastIndexOf(':');
                if (portColon >= 0 && int.TryParse(hostPort.Substring(portColon + 1), out var port))
                {
                    Port = port;
                    hostPort = hostPort.Substring(0, portColon);
                }
                Host = hostPort;
            }
            Path = Decode(rest, false);
        }

        public string Scheme { get; }
        public string Host { get; }
        public int Port { get; } = -1;
        public string Path { get; }
        public string EncodedQuery { get; }
        public string Query => EncodedQuery == null ? null : Decode(EncodedQuery, false);
        public string Fragment { get; }

        /// <summary>
        /// A null string throws ArgumentNullException here, where Android throws
        /// NullPointerException.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));


        /// <summary>The first value of the parameter, decoded ('+' is a space); null when it is missing.</summary>
        public string GetQueryParameter(string key)
        {
            if (EncodedQuery == null) return null;
            foreach (var pair in EncodedQuery.Split('&'))
            {
                var eq = pair.IndexOf('=');
                var name = eq >= 0 ? pair.Substring(0, eq) : pair;
                if (Decode(name, true) == key)
                    return eq >= 0 ? Decode(pair.Substring(eq + 1), true) : "";
            }
            return null;
        }

        private static string Decode(string s, bool plusIsSpace)
        {
            if (plusIsSpace) s = s.Replace('+', ' ');
            var bytes = new List<byte>();
            var result = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                    continue;
                }
                if (bytes.Count > 0)
                {
                    result.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                    bytes.Clear();
                }
                result.Append(s[i]);
            }
            if (bytes.Count > 0)
                result.Append(Encoding.UTF8.GetString(bytes.ToArray()));
            return result.ToString();
        }

        private static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

        public override string ToString() => text;
    }

    public class NetworkInfo : Java.Lang.Object, IParcelable
    {
        public bool IsConnected { get; internal set; }
    }
}

namespace Android.Net.Wifi
{
    public class ScanResult : Java.Lang.Object, IParcelable
    {
        public string Ssid { get; set; }
        public string OperatorFriendlyName { get; set; }
        public string Capabilities { get; set; }
        public int Frequency { get; set; }
        public int Level { get; set; }
    }

    public class WifiInfo : Java.Lang.Object, IParcelable
    {
        public string SSID { get; set; }
        public int Frequency { get; set; }
        public int Rssi { get; set; }
        public int NetworkId { get; set; } = -1;
    }

    public class WifiConfiguration : Java.Lang.Object, IParcelable
    {
        public string Ssid { get; set; }
        public string PreSharedKey { get; set; }
        public int NetworkId { get; set; } = -1;
    }

    /// <summary>
    /// A Wi-Fi radio: a scan reports the networks in ScanResults (none unless a run puts some there);
    /// joining a configured network in range connects to it and sends the network-state broadcast.
    /// </summary>
    public class WifiManager : Java.Lang.Object
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";
        public const string NetworkStateChangedAction = "android.net.wifi.STATE_CHANGE";
        public const string ExtraNetworkInfo = "networkInfo";

        private readonly List<WifiConfiguration> configured = new List<WifiConfiguration>();

        public bool IsWifiEnabled { get; private set; } = true;
        public IList<ScanResult> ScanResults { get; } = new List<ScanResult>();
        public WifiInfo ConnectionInfo { get; private set; }
        public IList<WifiConfiguration> ConfiguredNetworks => configured.ToList();

        public bool SetWifiEnabled(bool enabled)
        {
            // Only the flag changes, so scans and joins still work while it is off, and no Wi-Fi
            // state broadcast is sent as Android sends one.
            IsWifiEnabled = enabled;
            return true;
        }

        public bool StartScan()
        {
            // The results broadcast goes out at once with whatever ScanResults already holds,
            // where Android scans first and broadcasts later.
            Application.Context.SendBroadcast(new Intent(ScanResultsAvailableAction));
            return true;
        }

        /// <summary>The networks in the file come in range, in place of those before: a scan completes with them.</summary>
        public void InRange(string file)
        {
            var networks = JsonSerializer.Deserialize<List<ScanResult>>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            ScanResults.Clear();
            foreach (var network in networks)
                ScanResults.Add(network);
            StartScan();
        }

        public int AddNetwork(WifiConfiguration config)
        {
            config.NetworkId = configured.Count;
            configured.Add(config);
            return config.NetworkId;
        }

        public bool Disconnect()
        {
            // The connection is dropped without a network-state broadcast, unlike Android.
            ConnectionInfo = null;
            return true;
        }

        public bool EnableNetwork(int netId, bool attemptConnect)
        {
            var config = configured.FirstOrDefault(x => x.NetworkId == netId);
            if (config == null) return false;
            // The pre-shared key is never checked, so a configured network in range connects
            // whatever key was given.
            var scan = ScanResults.FirstOrDefault(x => x.Ssid?.Trim('"') == config.Ssid?.Trim('"'));
            if (attemptConnect && scan != null)
            {
                ConnectionInfo = new WifiInfo { SSID = config.Ssid, NetworkId = netId, Frequency = scan.Frequency, Rssi = scan.Level };
                Application.Context.SendBroadcast(new Intent(NetworkStateChangedAction).PutExtra(ExtraNetworkInfo, new NetworkInfo { IsConnected = true }));
            }
            return true;
        }

        /// <summary>
        /// This does nothing beyond answering true, where Android reconnects to the current
        /// network.
        /// </summary>
        public bool Reconnect() => true;
    }
}

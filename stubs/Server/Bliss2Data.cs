// Stand-in for the Bliss2 backend's data: what each user holds, loaded at start from devices.json
// (setting Server:DevicesFile) and kept in memory; nothing is written back to the file.
//
// devices.json is an object keyed by user email; each user holds
//   "devices": the devices in the shape the hub hands them out (004's SyncDevice: role, handle,
//              serialNumber, name, pin, settings, measures, history, schedules, houseHandle,
//              lastUpdate, hardwareMode, tz, tag, gatewayHandle, channel, status, secret,
//              syncVersion, isDeleted). role, tz, gatewayHandle, lastUpdate, hardwareMode, secret
//              and history are kept by the server alone: the app never uploads them. Any other
//              field of a device in the file (e.g. what a gateway behind the hub answers) is kept
//              as it is in Extra, for the hub's other parts to read.
//   "houses", "shares": JSON arrays, which travel as JSON text.
// settings, measures, history and schedules travel as JSON text too; in the file they may be
// written as JSON or as text. A user missing from the file holds nothing.
//
// Each user has a server sync version: every change raises it (Changed()), and a changed device
// takes the new version as its syncVersion, changed houses or shares as HousesVersion or
// SharesVersion; the hub hands a client what changed since the version it has. Lock the account
// while reading or changing it.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

static class Bliss2Data
{
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static Dictionary<string, Bliss2Account> accounts = new Dictionary<string, Bliss2Account>(StringComparer.OrdinalIgnoreCase);

    // Program.cs hands on its access-token lookup (null for an unknown or expired token).
    public static Func<string, User> TokenUser;

    public static void Load(string path)
    {
        var loaded = JsonSerializer.Deserialize<Dictionary<string, Bliss2Account>>(File.ReadAllText(path), Json);
        foreach (var (email, account) in loaded)
        {
            account.SyncVersion = account.HousesVersion = account.SharesVersion = Math.Max(1, account.Devices.Select(x => x.SyncVersion).DefaultIfEmpty().Max());
            foreach (var device in account.Devices.Where(x => x.SyncVersion == 0))
            {
                device.SyncVersion = account.SyncVersion;
            }
            accounts[email] = account;
        }
    }

    // The user's account; one is made, empty, for a user the file does not name.
    public static Bliss2Account Of(User user)
    {
        lock (accounts)
        {
            if (!accounts.TryGetValue(user.Email, out var account))
            {
                accounts[user.Email] = account = new Bliss2Account();
            }
            return account;
        }
    }

    // The signed-in user of a request or a hub connection: the Bearer header, or the access_token
    // query that SignalR sends on websockets.
    public static User UserOf(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header.Substring(7).Trim() : http.Request.Query["access_token"].ToString();
        return string.IsNullOrEmpty(token) ? null : TokenUser(token);
    }

    // The endpoint of a form the signed-in user posts (else 401), answered under the lock of the
    // user's account.
    public static async Task FormOf(HttpContext http, Func<IFormCollection, Bliss2Account, IResult> answer)
    {
        var user = UserOf(http);
        if (user == null)
        {
            await Results.Unauthorized().ExecuteAsync(http);
            return;
        }
        var form = await http.Request.ReadFormAsync();
        var account = Of(user);
        IResult result;
        lock (account)
        {
            result = answer(form, account);
        }
        await result.ExecuteAsync(http);
    }
}

class Bliss2Account
{
    public List<HeldDevice> Devices { get; set; } = new List<HeldDevice>();
    [JsonConverter(typeof(JsonText))]
    public string Houses { get; set; } = "[]";
    [JsonConverter(typeof(JsonText))]
    public string Shares { get; set; } = "[]";
    [JsonIgnore]
    public long SyncVersion { get; set; } = 1;
    // The sync versions at which houses and shares last changed.
    [JsonIgnore]
    public long HousesVersion { get; set; } = 1;
    [JsonIgnore]
    public long SharesVersion { get; set; } = 1;

    // Raises the server sync version and returns the new one.
    public long Changed()
    {
        return ++SyncVersion;
    }
}

class HeldDevice
{
    public string Role { get; set; }
    public string Handle { get; set; }
    public string SerialNumber { get; set; }
    public string Name { get; set; }
    public string Pin { get; set; }
    [JsonConverter(typeof(JsonText))]
    public string Settings { get; set; }
    [JsonConverter(typeof(JsonText))]
    public string Measures { get; set; }
    [JsonConverter(typeof(JsonText))]
    public string History { get; set; }
    [JsonConverter(typeof(JsonText))]
    public string Schedules { get; set; }
    public string HouseHandle { get; set; }
    public string LastUpdate { get; set; }
    public string HardwareMode { get; set; }
    public string Tz { get; set; }
    public string Tag { get; set; }
    public string GatewayHandle { get; set; }
    public string Channel { get; set; }
    public string Status { get; set; }
    public string Secret { get; set; }
    public long SyncVersion { get; set; }
    public bool IsDeleted { get; set; }

    // Fields of the file that the hub hands to no app, kept for the hub's other parts.
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

// A JSON value held as its text: read from a string as it is, or from any other JSON value as its
// raw text; written as a string.
class JsonText : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return reader.GetString();
        }
        using var document = JsonDocument.ParseValue(ref reader);
        return JsonSerializer.Serialize(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}

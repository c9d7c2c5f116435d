// Stand-in for the Bliss2 sync hub (ASP.NET Core SignalR at /_hub/sync), which the app's SyncClient
// (001) and ApiService (004) call. It answers from what Bliss2Data holds for the signed-in user:
// - InitRequest(InitMessage): the client names itself; kept for the connection.
// - SyncRequest(SyncMessage): an upload ("ALL", 004's SyncPayload) is merged into the user's records,
//   field by field: what the app sends replaces what is held, the rest stays. The caller gets a
//   "SyncRequest" with its own clientOperationId: SYNC with the user's records changed since its
//   clientSyncVersion (all of them for a new client; an upload's records always), else DONE. A
//   record the app changed meanwhile is thus not overwritten by one it did not ask for.
// - SyncForecast(): {status, devicesCount} of the user's devices.
// The user comes from the Bearer token (the access_token query on websockets); a request without a
// valid one gets 401. Other parts of the hub live in SyncHub.*.cs.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Velravo.Sync;

partial class SyncHub : Hub
{
    public static void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/_hub/sync") && Bliss2Data.UserOf(context) == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapHub<SyncHub>("/_hub/sync");
    }

    // The connection's user, found when it connected.
    protected User CurrentUser => (User)Context.Items["user"];

    protected Bliss2Account Account => Bliss2Data.Of(CurrentUser);

    public override async Task OnConnectedAsync()
    {
        var user = Bliss2Data.UserOf(Context.GetHttpContext());
        Context.Items["user"] = user ?? throw new HubException("Unauthorized");
        await base.OnConnectedAsync();
    }

    public void InitRequest(InitMessage message)
    {
        Context.Items["client"] = message;
    }

    public async Task SyncRequest(SyncMessage message)
    {
        var account = Account;
        string payload = null;
        long version;
        lock (account)
        {
            if (!string.IsNullOrEmpty(message.ClientPayload))
            {
                Merge(account, JsonSerializer.Deserialize<Bliss2Payload>(message.ClientPayload, Bliss2Data.Json));
            }
            version = account.SyncVersion;
            if (message.ClientSyncVersion < version)
            {
                var since = message.ClientSyncVersion;
                payload = JsonSerializer.Serialize(new Bliss2Payload
                {
                    Devices = account.Devices.Where(x => x.SyncVersion > since).ToList(),
                    Houses = account.HousesVersion > since ? account.Houses : null,
                    Shares = account.SharesVersion > since ? account.Shares : null,
                }, Bliss2Data.Json);
            }
        }

        var reply = new SyncMessage
        {
            ClientId = message.ClientId,
            ClientOperationId = message.ClientOperationId,
            ClientOperationKey = message.ClientOperationKey,
            ClientSyncVersion = message.ClientSyncVersion,
            ServerSyncVersion = version,
            ServerPayload = payload,
            Stamp = DateTime.UtcNow.ToString("o"),
            Status = payload != null ? "SYNC" : "DONE",
        };
        await Clients.Caller.SendAsync("SyncRequest", reply);
    }

    public object SyncForecast()
    {
        var account = Account;
        lock (account)
        {
            return new { status = "RECEIVED", devicesCount = account.Devices.Count(x => !x.IsDeleted) };
        }
    }

    // What the app uploads replaces what is held, field by field; role, tz, gatewayHandle,
    // lastUpdate, hardwareMode, secret and history are never uploaded and stay. A device the server
    // does not hold is kept as the user's own. Every uploaded record takes the new sync version.
    static void Merge(Bliss2Account account, Bliss2Payload upload)
    {
        var version = account.Changed();
        foreach (var sent in upload.Devices ?? new List<HeldDevice>())
        {
            var held = account.Devices.FirstOrDefault(x => x.Handle == sent.Handle);
            if (held == null)
            {
                account.Devices.Add(held = new HeldDevice { Handle = sent.Handle, Role = "OWNER" });
            }
            held.SerialNumber = sent.SerialNumber ?? held.SerialNumber;
            held.Name = sent.Name ?? held.Name;
            held.Pin = sent.Pin ?? held.Pin;
            held.Settings = sent.Settings ?? held.Settings;
            held.Measures = sent.Measures ?? held.Measures;
            held.Schedules = sent.Schedules ?? held.Schedules;
            held.HouseHandle = sent.HouseHandle ?? held.HouseHandle;
            held.Tag = sent.Tag ?? held.Tag;
            held.Channel = sent.Channel ?? held.Channel;
            held.Status = sent.Status ?? held.Status;
            held.IsDeleted = sent.IsDeleted;
            held.SyncVersion = version;
        }
        if (upload.Houses != null)
        {
            account.Houses = upload.Houses;
            account.HousesVersion = version;
        }
        if (upload.Shares != null)
        {
            account.Shares = upload.Shares;
            account.SharesVersion = version;
        }
    }
}

// 004's SyncPayload as the hub reads and writes it.
class Bliss2Payload
{
    public List<HeldDevice> Devices { get; set; }
    public string Houses { get; set; }
    public string Shares { get; set; }
}

// The sync hub's history and gateway firmware streams (see SyncHub.cs), answered from what
// Bliss2Data holds for the signed-in user's device, by its handle; a device the user does not hold
// gets an empty stream.
// - GetDailyHistoryV2(handle, from, to), GetMonthlyHistoryV2(handle, from, to): the device's
//   "history" in devices.json, {"dailies": [...], "monthlies": [...]}, laid out as 004's
//   SyncDailyHistoryV2 and SyncMonthlyHistoryV2 (without appDeviceHandle, which the hub adds): the
//   days from..to, and the months of from..to.
// - UpdateGatewayFirmware(handle, downloadUrl): a connected gateway behind the hub (SyncHub.Gateway.cs)
//   keeps the address as its "downloadUrl" and reports, in order, the updates its "firmwareUpdate"
//   lists (008's GatewayUpdate {state, percentage, timestamp}; state 0 Pending, 1 Updating,
//   2 Rebooting, 3 Connected); a gateway not connected reports none.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

partial class SyncHub
{
    public ChannelReader<JsonObject> GetDailyHistoryV2(Guid appDeviceHandle, DateTime from, DateTime to)
    {
        return Stream(History(appDeviceHandle, "dailies").Where(x =>
        {
            var day = x["day"].GetValue<DateTime>().Date;
            return day >= from.Date && day <= to.Date;
        }));
    }

    public ChannelReader<JsonObject> GetMonthlyHistoryV2(Guid appDeviceHandle, DateTime from, DateTime to)
    {
        return Stream(History(appDeviceHandle, "monthlies").Where(x =>
        {
            var month = new DateTime(x["year"].GetValue<int>(), x["month"].GetValue<int>(), 1);
            return month >= new DateTime(from.Year, from.Month, 1) && month <= to;
        }));
    }

    public async IAsyncEnumerable<JsonElement> UpdateGatewayFirmware(Guid gatewayHandle, string downloadUrl, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var gateway = ConnectedGateway(gatewayHandle);
        var updates = new List<JsonElement>();
        if (gateway != null)
        {
            lock (Account)
            {
                gateway.Extra["downloadUrl"] = JsonSerializer.SerializeToElement(downloadUrl);
                if (gateway.Extra.TryGetValue("firmwareUpdate", out var states) && states.ValueKind == JsonValueKind.Array)
                {
                    updates = states.EnumerateArray().ToList();
                }
            }
        }
        foreach (var update in updates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return update;
        }
        await Task.CompletedTask;
    }

    // The user's device with the handle, when it is not deleted. Lock the account around it.
    HeldDevice Held(Guid handle)
    {
        return Account.Devices.FirstOrDefault(x => !x.IsDeleted && Guid.TryParse(x.Handle, out var h) && h == handle);
    }

    static ChannelReader<T> Stream<T>(IEnumerable<T> items)
    {
        var channel = Channel.CreateUnbounded<T>();
        foreach (var item in items)
        {
            channel.Writer.TryWrite(item);
        }
        channel.Writer.Complete();
        return channel.Reader;
    }

    // The entries of one list of the device's history, each with the device's handle.
    List<JsonObject> History(Guid appDeviceHandle, string list)
    {
        var account = Account;
        string history;
        lock (account)
        {
            history = Held(appDeviceHandle)?.History;
        }
        var entries = history == null ? null : JsonNode.Parse(history)?[list]?.AsArray();
        return entries == null ? new List<JsonObject>() : entries.Select(x =>
        {
            var entry = x.DeepClone().AsObject();
            entry["appDeviceHandle"] = appDeviceHandle.ToString();
            return entry;
        }).ToList();
    }
}
